namespace StingrayDbMasking.Models;

/// <summary>The database engine a provider masks.</summary>
public enum DatabaseProviderType
{
    PostgreSql
}
