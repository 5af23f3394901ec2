namespace StingrayDbMasking.Models;

/// <summary>Which roles a profile masks: the ones it names, or all but the ones it names.</summary>
public enum MaskingScope
{
    SelectedUsers,
    AllExceptExempt
}
