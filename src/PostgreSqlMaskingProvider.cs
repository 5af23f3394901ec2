/*
 * Drives masking on a PostgreSQL server through security labels from the anon extension. Schema
 * and role discovery read catalog views and fold existing column labels into the returned column
 * metadata. The script builders turn a MaskingPlan into ordered label statements. Previews run a
 * limited SELECT inside a transaction that is always rolled back. Label and DefaultValue turn a
 * rule's mask function into label text, and Q quotes every identifier spliced into SQL.
 */
using System.Data.Common;
using System.Globalization;
using Npgsql;
using StingrayDbMasking.Models;
using StingrayDbMasking.Providers;

namespace StingrayDbMasking.PostgreSql;

/// <summary>
/// PostgreSQL masking via the <a href="https://postgresql-anonymizer.readthedocs.io/">PostgreSQL
/// Anonymizer</a> extension (<c>anon</c>). When <c>anon.transparent_dynamic_masking</c> is on,
/// SELECTs from a role carrying the <c>MASKED</c> security label return anonymized data.
/// </summary>
public sealed class PostgreSqlMaskingProvider : MaskingProviderBase
{
    public override DatabaseProviderType Type => DatabaseProviderType.PostgreSql;
    public override string DisplayName => "PostgreSQL";
    public override string MaskingTechnology => "PostgreSQL Anonymizer (anon) dynamic masking";

    public override string Requirements =>
        "PostgreSQL 13+ with the PostgreSQL Anonymizer 2.x extension installed on the server " +
        "(shared_preload_libraries = 'anon'). The connection must be able to CREATE EXTENSION, " +
        "ALTER DATABASE and set security labels (database owner or superuser). " +
        "Superusers are never masked.";

    public override bool SupportsTransactionalScripts => true;
    public override bool SupportsImpersonatedPreview => true;

    public override DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);

    public override async Task<DatabaseSchema> GetSchemaAsync(DbConnection connection, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);
        // Collects existing anon column labels keyed as "schema.table.column", the same key format
        // the column query below uses for ExistingMask. The condition objsubid > 0 keeps only
        // column-level labels, because a label on the table itself has objsubid 0. ToDictionary
        // throws if a key repeats.
        var labels = (await QueryAsync(connection,
            """
            SELECT n.nspname, c.relname, a.attname, sl.label
            FROM pg_seclabel sl
            JOIN pg_class c ON sl.classoid = 'pg_class'::regclass AND sl.objoid = c.oid
            JOIN pg_namespace n ON n.oid = c.relnamespace
            JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum = sl.objsubid
            WHERE sl.provider = 'anon' AND sl.objsubid > 0
            """,
            r => (Key: $"{GetString(r, 0)}.{GetString(r, 1)}.{GetString(r, 2)}", Label: GetString(r, 3)),
            ct))
            .ToDictionary(x => x.Key, x => x.Label);

        // For USER-DEFINED and ARRAY types, data_type holds only that generic word, so udt_name
        // supplies the real type name (an int4 array reports _int4). Views and the system and
        // extension schemas are excluded. Columns generated ALWAYS are marked not maskable.
        var columns = await QueryAsync(connection,
            """
            SELECT c.table_schema, c.table_name, c.column_name,
                   CASE WHEN c.data_type IN ('USER-DEFINED', 'ARRAY') THEN c.udt_name ELSE c.data_type END,
                   c.character_maximum_length, c.is_nullable, c.ordinal_position, c.is_generated
            FROM information_schema.columns c
            JOIN information_schema.tables t ON t.table_schema = c.table_schema AND t.table_name = c.table_name
            WHERE t.table_type = 'BASE TABLE'
              AND c.table_schema NOT IN ('pg_catalog', 'information_schema', 'anon', 'mask', 'pg_toast')
              AND c.table_schema NOT LIKE 'pg_temp%'
            ORDER BY c.table_schema, c.table_name, c.ordinal_position
            """,
            r => new
            {
                Schema = GetString(r, 0)!,
                Table = GetString(r, 1)!,
                Column = new ColumnInfo
                {
                    Name = GetString(r, 2)!,
                    DataType = GetString(r, 3)!,
                    Category = Categorize(GetString(r, 3)!),
                    MaxLength = GetInt(r, 4),
                    IsNullable = GetString(r, 5) == "YES",
                    Ordinal = GetInt(r, 6) ?? 0,
                    IsMaskable = GetString(r, 7) != "ALWAYS",
                    NotMaskableReason = GetString(r, 7) == "ALWAYS" ? "generated column" : null,
                    ExistingMask = labels.GetValueOrDefault($"{GetString(r, 0)}.{GetString(r, 1)}.{GetString(r, 2)}")
                }
            },
            ct);

        // The SQL ORDER BY already sorts rows by schema, table and ordinal, and GroupBy keeps
        // first-appearance order, so the tables and their columns come out in that order.
        var tables = columns
            .GroupBy(x => (x.Schema, x.Table))
            .Select(g => new TableInfo { Schema = g.Key.Schema, Name = g.Key.Table, Columns = g.Select(x => x.Column).ToList() })
            .ToList();

        return new DatabaseSchema { Provider = Type, DatabaseName = connection.Database, ServerVersion = connection.ServerVersion, Tables = tables };
    }

    public override async Task<IReadOnlyList<DatabaseUser>> GetUsersAsync(DbConnection connection, CancellationToken ct = default)
    {
        // The backslash makes the underscore literal in LIKE; otherwise it would match any
        // character. The scalar subquery yields NULL for a role without an anon label, so Notes
        // falls through to null. For a superuser, Notes shows the superuser text even when a label
        // exists.
        return await QueryAsync(connection,
            """
            SELECT r.rolname, r.rolsuper, r.rolcanlogin,
                   (SELECT l.label FROM pg_shseclabel l
                     WHERE l.objoid = r.oid AND l.classoid = 'pg_authid'::regclass AND l.provider = 'anon'),
                   r.rolname = current_user
            FROM pg_roles r
            WHERE r.rolname NOT LIKE 'pg\_%'
            ORDER BY r.rolname
            """,
            r => new DatabaseUser
            {
                Name = GetString(r, 0)!,
                Type = GetBool(r, 2) ? "LOGIN ROLE" : "ROLE",
                AlwaysSeesRealData = GetBool(r, 1),
                IsConnectionUser = GetBool(r, 4),
                Notes = GetBool(r, 1) ? "superuser: never masked" : GetString(r, 3) is { } label ? "label: " + label : null
            },
            ct);
    }

    public override MaskingScript BuildApplyScript(MaskingPlan plan)
    {
        var script = new MaskingScript { Provider = Type, BatchSeparator = "" };
        // Each valid rule is deconstructed into the rule, its column and its mask function, and
        // anything ValidRules reports is collected in script.Warnings.
        var rules = ValidRules(plan, script.Warnings).ToList();

        // The extension must be created before any SECURITY LABEL FOR anon statement, because
        // those statements name anon as the label provider.
        script.Statements.Add(new ScriptStatement("CREATE EXTENSION IF NOT EXISTS anon CASCADE;", "Enable PostgreSQL Anonymizer"));
        script.Statements.Add(new ScriptStatement($"ALTER DATABASE {Q(plan.Schema.DatabaseName)} SET anon.transparent_dynamic_masking TO true;",
            "Turn on transparent dynamic masking (new sessions)"));

        foreach (var (rule, column, fn) in rules)
        {
            // The whole label expression is wrapped by SqlString, so the dollar-quoted parts
            // inside Label end up within a single SQL string literal.
            script.Statements.Add(new ScriptStatement(
                $"SECURITY LABEL FOR anon ON COLUMN {Q(rule.Schema)}.{Q(rule.Table)}.{Q(rule.Column)} IS {SqlString(Label(rule.Column, column, fn))};",
                $"Mask {rule.Key} with {fn}"));
        }

        // ToDictionary throws if two users share a name. The ordinal comparer matches names
        // exactly, because quoted role names are case-sensitive.
        var usersByName = plan.AllUsers.ToDictionary(u => u.Name, StringComparer.Ordinal);
        foreach (var user in plan.MaskedUsers)
        {
            // A superuser still gets the MASKED label. The warning only records that the database
            // ignores the label for that role.
            if (usersByName.TryGetValue(user, out var u) && u.AlwaysSeesRealData)
                script.Warnings.Add($"Role '{user}' is a superuser and will still see real data.");

            script.Statements.Add(new ScriptStatement($"SECURITY LABEL FOR anon ON ROLE {Q(user)} IS 'MASKED';",
                $"{user} sees masked data"));
        }

        // In AllExceptExempt scope, exempt roles have their label cleared to NULL, so they see
        // real data even if they were labelled before.
        if (plan.Profile.Scope == MaskingScope.AllExceptExempt)
        {
            foreach (var user in plan.ExemptUsers)
                script.Statements.Add(new ScriptStatement($"SECURITY LABEL FOR anon ON ROLE {Q(user)} IS NULL;", $"{user} sees real data"));
            script.Warnings.Add("Roles created after this script runs are NOT masked until they are labelled MASKED (re-apply the profile).");
        }

        script.Warnings.Add("Masking takes effect for new sessions; existing connections keep the previous behaviour until they reconnect.");
        return script;
    }

    public override MaskingScript BuildRemoveScript(MaskingPlan plan)
    {
        var script = new MaskingScript { Provider = Type, BatchSeparator = "" };

        // Rules whose column is no longer in the schema are skipped, so the script never labels a
        // column that does not exist.
        foreach (var rule in plan.Profile.Rules)
        {
            if (plan.Schema.FindColumn(rule.Schema, rule.Table, rule.Column) is null) continue;
            script.Statements.Add(new ScriptStatement(
                $"SECURITY LABEL FOR anon ON COLUMN {Q(rule.Schema)}.{Q(rule.Table)}.{Q(rule.Column)} IS NULL;",
                $"Remove mask from {rule.Key}"));
        }

        // Only role labels of masked users are cleared here. Exempt roles already carry no label
        // after apply, so they need no statement.
        foreach (var user in plan.MaskedUsers)
        {
            script.Statements.Add(new ScriptStatement($"SECURITY LABEL FOR anon ON ROLE {Q(user)} IS NULL;", $"{user} no longer masked"));
        }

        script.Warnings.Add("The anon extension and the anon.transparent_dynamic_masking setting are left in place for other profiles.");
        return script;
    }

    public override async Task<DataPreview> PreviewDataAsync(DbConnection connection, MaskingPlan plan, TableInfo table, string? asUser, int maxRows, CancellationToken ct = default)
    {
        await EnsureOpenAsync(connection, ct);
        // The transaction scopes SET LOCAL ROLE. The rollback below restores the connection's own
        // role and undoes any effect of the preview.
        await using var tx = await connection.BeginTransactionAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // The row limit is clamped to the range 1 to 1000: a maxRows of 0 becomes 1, and 5000
        // becomes 1000.
        var select = $"SELECT * FROM {Q(table.Schema)}.{Q(table.Name)} LIMIT {Math.Clamp(maxRows, 1, 1000)};";
        // When asUser is given, the role switch and the SELECT are sent in one command, so the
        // SELECT runs as that role and returns its masked view.
        cmd.CommandText = string.IsNullOrEmpty(asUser) ? select : $"SET LOCAL ROLE {Q(asUser)}; {select}";
        var preview = await ReadPreviewAsync(cmd, asUser, ct);
        await tx.RollbackAsync(ct);
        return preview;
    }

    /// <summary>Builds the masking label expression for a rule.</summary>
    internal static string Label(string columnName, ColumnInfo column, MaskFunction fn)
    {
        // The column name is quoted the same way as other identifiers, so names with capitals or
        // spaces resolve correctly inside the mask function call.
        var col = Q(columnName);
        // Padding and Value text are dollar-quoted, so single quotes in them need no escaping. For
        // Number, the range is widened outward to whole numbers: a start of 1.5 and an end of 9.2
        // become random_int_between(1,10). Function types not listed here fall back to a constant
        // literal that suits the column's category.
        return fn.Type switch
        {
            MaskFunctionType.Email => $"MASKED WITH FUNCTION anon.partial_email({col})",
            MaskFunctionType.PartialMask => $"MASKED WITH FUNCTION anon.partial({col},{fn.Prefix},$${fn.Padding}$$,{fn.Suffix})",
            MaskFunctionType.Number => string.Create(CultureInfo.InvariantCulture,
                $"MASKED WITH FUNCTION anon.random_int_between({(long)Math.Floor(fn.RandomStart)},{(long)Math.Ceiling(fn.RandomEnd)})"),
            MaskFunctionType.Value => $"MASKED WITH VALUE $${fn.Padding}$$",
            _ => "MASKED WITH VALUE " + DefaultValue(column)
        };
    }

    /// <summary>A literal of the column's type used for the default mask.</summary>
    private static string DefaultValue(ColumnInfo column) => column.Category switch
    {
        ColumnDataCategory.Text => "$$XXXX$$",
        ColumnDataCategory.Numeric => "0",
        ColumnDataCategory.Boolean => "false",
        ColumnDataCategory.DateTime => column.DataType.StartsWith("time ", StringComparison.OrdinalIgnoreCase) || column.DataType == "time"
            ? $"$$00:00:00$$::{column.DataType}"
            : $"$$1900-01-01$$::{column.DataType}",
        _ => "NULL"
    };

    /// <summary>
    /// Embedded double quotes are doubled and the whole name is wrapped in quotes, so a"b becomes
    /// "a""b".
    /// </summary>
    public static string Q(string identifier) => '"' + identifier.Replace("\"", "\"\"") + '"';
}
