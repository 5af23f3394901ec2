using System.Data;
using System.Data.Common;
using StingrayDbMasking.Models;

namespace StingrayDbMasking.Providers;

/// <summary>A database engine's masking, and the helpers its providers share.</summary>
public abstract class MaskingProviderBase
{
    public abstract DatabaseProviderType Type { get; }
    public abstract string DisplayName { get; }
    public abstract string MaskingTechnology { get; }
    public abstract string Requirements { get; }
    public abstract bool SupportsTransactionalScripts { get; }
    public abstract bool SupportsImpersonatedPreview { get; }

    public abstract DbConnection CreateConnection(string connectionString);
    public abstract Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default);
    public abstract MaskingScript BuildApplyScript(MaskingPlan plan);
    public abstract MaskingScript BuildRemoveScript(MaskingPlan plan);

    /// <summary>The table's rows as asUser sees them, or as the connection's user when null.</summary>
    public abstract Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser, int maxRows, CancellationToken ct = default);

    /// <summary>Opens the connection unless it is open.</summary>
    protected static async Task EnsureOpenAsync(DbConnection connection, CancellationToken ct)
    {
        if (connection.State != ConnectionState.Open) await connection.OpenAsync(ct);
    }

    /// <summary>Opens the connection, runs the query and maps each row.</summary>
    protected static async Task<List<T>> QueryAsync<T>(DbConnection connection, string sql, Func<DbDataReader, T> map, CancellationToken ct)
    {
        await EnsureOpenAsync(connection, ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct)) rows.Add(map(reader));
        return rows;
    }

    protected static string? GetString(DbDataReader r, int ordinal) => r.IsDBNull(ordinal) ? null : r.GetString(ordinal);

    protected static int? GetInt(DbDataReader r, int ordinal) => r.IsDBNull(ordinal) ? null : Convert.ToInt32(r.GetValue(ordinal));

    protected static bool GetBool(DbDataReader r, int ordinal) => !r.IsDBNull(ordinal) && r.GetBoolean(ordinal);

    /// <summary>The category of an information_schema type name; arrays (such as _text) are Other.</summary>
    protected static ColumnDataCategory Categorize(string dataType) => dataType switch
    {
        "character varying" or "character" or "text" => ColumnDataCategory.Text,
        "smallint" or "integer" or "bigint" or "numeric" or "real" or "double precision" => ColumnDataCategory.Numeric,
        "boolean" => ColumnDataCategory.Boolean,
        "date" => ColumnDataCategory.DateTime,
        _ when dataType.StartsWith("time") => ColumnDataCategory.DateTime,
        _ => ColumnDataCategory.Other
    };

    /// <summary>A single-quoted SQL literal, embedded quotes doubled.</summary>
    protected static string SqlString(string value) => "'" + value.Replace("'", "''") + "'";

    /// <summary>The rules whose column exists and is maskable; the others add a warning and are skipped.</summary>
    protected static IEnumerable<(MaskingRule Rule, ColumnInfo Column, MaskFunction Function)> ValidRules(MaskingPlan plan, List<string> warnings)
    {
        foreach (var rule in plan.Profile.Rules)
        {
            var column = plan.Schema.FindColumn(rule.Schema, rule.Table, rule.Column);
            if (column is null)
                warnings.Add($"Rule {rule.Key} skipped: no such column.");
            else if (!column.IsMaskable)
                warnings.Add($"Rule {rule.Key} skipped: {column.NotMaskableReason}.");
            else
                yield return (rule, column, rule.Function);
        }
    }

    /// <summary>Runs the command and reads its rows into a preview.</summary>
    protected static async Task<DataPreview> ReadPreviewAsync(DbCommand cmd, string? asUser, CancellationToken ct)
    {
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        var preview = new DataPreview { AsUser = asUser, Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList() };
        while (await reader.ReadAsync(ct))
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            preview.Rows.Add(row);
        }
        return preview;
    }
}
