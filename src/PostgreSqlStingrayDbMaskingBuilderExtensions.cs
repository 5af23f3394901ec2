using StingrayDbMasking.Configuration;

namespace StingrayDbMasking.PostgreSql;

/// <summary>
/// Extension methods that register the PostgreSQL provider with the StingrayDbMasking builder.
/// </summary>
public static class PostgreSqlStingrayDbMaskingBuilderExtensions
{
    /// <summary>Registers the PostgreSQL provider (<c>anon</c> extension based masking).</summary>
    public static StingrayDbMaskingBuilder AddPostgreSql(this StingrayDbMaskingBuilder builder)
        => builder.AddProvider<PostgreSqlMaskingProvider>();
}
