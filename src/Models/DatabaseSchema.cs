namespace StingrayDbMasking.Models;

/// <summary>The tables of a database, as read by a provider.</summary>
public sealed class DatabaseSchema
{
    public DatabaseProviderType Provider { get; init; }
    public string DatabaseName { get; init; } = "";
    public string ServerVersion { get; init; } = "";
    public List<TableInfo> Tables { get; init; } = [];

    /// <summary>The column, or null; names match exactly, as quoted names are case-sensitive.</summary>
    public ColumnInfo? FindColumn(string schema, string table, string column) =>
        Tables.FirstOrDefault(t => t.Schema == schema && t.Name == table)?.Columns.FirstOrDefault(c => c.Name == column);
}
