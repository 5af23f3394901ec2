namespace StingrayDbMasking.Models;

/// <summary>One SQL statement of a script and what it does.</summary>
public sealed record ScriptStatement(string Sql, string Description);
