namespace StingrayDbMasking.Models;

/// <summary>A column of a table, as read from the database.</summary>
public sealed class ColumnInfo
{
    public string Name { get; init; } = "";
    public string DataType { get; init; } = "";
    public ColumnDataCategory Category { get; init; }
    public int? MaxLength { get; init; }
    public bool IsNullable { get; init; }
    public int Ordinal { get; init; }
    public bool IsMaskable { get; init; }
    public string? NotMaskableReason { get; init; }
    public string? ExistingMask { get; init; }
}
