namespace StingrayDbMasking.Models;

/// <summary>A masking function and its arguments; which ones apply depends on <see cref="Type"/>.</summary>
public sealed class MaskFunction
{
    public MaskFunctionType Type { get; init; }
    public int Prefix { get; init; }
    public int Suffix { get; init; }
    /// <summary>The padding of a partial mask, or the value that replaces the data.</summary>
    public string Padding { get; init; } = "";
    public double RandomStart { get; init; }
    public double RandomEnd { get; init; }

    public override string ToString() => Type.ToString();
}
