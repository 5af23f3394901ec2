namespace StingrayDbMasking.Models;

/// <summary>Rows of a table as a role sees them; null stands for SQL NULL.</summary>
public sealed class DataPreview
{
    public string? AsUser { get; init; }
    public List<string> Columns { get; init; } = [];
    public List<object?[]> Rows { get; } = [];
}
