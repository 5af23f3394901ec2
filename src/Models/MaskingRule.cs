/*
 * Names one column by schema, table and column plus the function masking it; Key joins the three
 * with dots.
 */
namespace StingrayDbMasking.Models;

/// <summary>Masks one column with one function.</summary>
public sealed class MaskingRule
{
    public string Schema { get; init; } = "";
    public string Table { get; init; } = "";
    public string Column { get; init; } = "";
    public MaskFunction Function { get; init; } = new();

    /// <summary>"schema.table.column".</summary>
    public string Key => $"{Schema}.{Table}.{Column}";
}
