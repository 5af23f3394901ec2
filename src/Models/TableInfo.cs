namespace StingrayDbMasking.Models;

/// <summary>A table and its columns in ordinal order.</summary>
public sealed class TableInfo
{
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public List<ColumnInfo> Columns { get; init; } = [];
}
