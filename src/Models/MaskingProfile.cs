namespace StingrayDbMasking.Models;

/// <summary>The rules to apply and the roles they apply to.</summary>
public sealed class MaskingProfile
{
    public MaskingScope Scope { get; init; }
    public List<MaskingRule> Rules { get; init; } = [];
    /// <summary>The masked roles for SelectedUsers, the exempt ones for AllExceptExempt.</summary>
    public List<string> Users { get; init; } = [];
}
