namespace StingrayDbMasking.Models;

/// <summary>The SQL that applies or removes a profile, with what the user should know.</summary>
public sealed class MaskingScript
{
    public DatabaseProviderType Provider { get; init; }
    /// <summary>Printed between statements; empty where none is needed.</summary>
    public string BatchSeparator { get; init; } = "";
    public List<ScriptStatement> Statements { get; } = [];
    public List<string> Warnings { get; } = [];
}
