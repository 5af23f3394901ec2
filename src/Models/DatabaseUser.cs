namespace StingrayDbMasking.Models;

/// <summary>A database role that a profile may mask.</summary>
public sealed class DatabaseUser
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool AlwaysSeesRealData { get; init; }
    public bool IsConnectionUser { get; init; }
    public string? Notes { get; init; }
}
