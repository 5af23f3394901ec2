namespace StingrayDbMasking.Models;

/// <summary>How a rule masks its column; Default masks with a literal of the column's type.</summary>
public enum MaskFunctionType
{
    Default,
    Email,
    PartialMask,
    Number,
    Value
}
