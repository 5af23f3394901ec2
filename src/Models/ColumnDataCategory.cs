namespace StingrayDbMasking.Models;

/// <summary>The broad kind of a column's data type, which picks its default mask.</summary>
public enum ColumnDataCategory
{
    Text,
    Numeric,
    Boolean,
    DateTime,
    Other
}
