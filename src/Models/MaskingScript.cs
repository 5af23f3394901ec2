namespace StingrayDbMasking.Models;

/// <summary>The SQL that applies or removes a profile, with what the user should know.</summary>
public sealed class MaskingScript
{
    public DatabaseProviderType Provider { get; init; }
    public string BatchSeparator { get; init; } = "";
    public List<ScriptStatement> Statements { get; } = [];
    public List<string> Warnings { get; } = [];
}
