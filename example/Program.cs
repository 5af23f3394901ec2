// Runs the provider's jobs: dotnet run --project example -- "<connection string>" example/profile.json
using System.Text.Json;
using System.Text.Json.Serialization;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.PostgreSql;

// Single() throws unless the builder holds exactly one provider after AddPostgreSql.
var provider = new StingrayDbMaskingBuilder().AddPostgreSql().Providers.Single();
Console.WriteLine($"{provider.DisplayName}: {provider.MaskingTechnology}");

// args[0] is the connection string and args[1] the profile path; if either argument is missing, an
// IndexOutOfRangeException is thrown. await using disposes the connection when the top-level
// program ends.
await using var connection = provider.CreateConnection(args[0]);
var schema = await provider.GetSchemaAsync(connection);
foreach (var table in schema.Tables)
{
    Console.WriteLine($"\nTable {table.Schema}.{table.Name}");
    foreach (var c in table.Columns) Console.WriteLine($"  {c.Name}: {c.DataType} ({c.Category}) {c.NotMaskableReason} {c.ExistingMask}");
}

var users = await provider.GetUsersAsync(connection);
Console.WriteLine("\nRoles");
foreach (var u in users) Console.WriteLine($"  {u.Name}: {u.Type} {u.Notes}");

// JsonStringEnumConverter lets the profile name enum values as text, such as "AllExceptExempt" for
// Scope or "PartialMask" for a function's Type.
var profile = JsonSerializer.Deserialize<MaskingProfile>(File.ReadAllText(args[1]),
    new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } })!;
var plan = new MaskingPlan { Schema = schema, Profile = profile, AllUsers = users };
// Neither build call is given the connection; here the statements and warnings are only printed,
// not executed.
foreach (var (title, script) in new[] { ("Apply", provider.BuildApplyScript(plan)), ("Remove", provider.BuildRemoveScript(plan)) })
{
    Console.WriteLine($"\n{title} script");
    foreach (var s in script.Statements) Console.WriteLine($"  -- {s.Description}\n  {s.Sql}");
    foreach (var w in script.Warnings) Console.WriteLine($"  warning: {w}");
}

// Only tables that at least one rule names are previewed, matched on exact schema and table names.
foreach (var table in schema.Tables.Where(t => profile.Rules.Any(r => r.Schema == t.Schema && r.Table == t.Name)))
{
    // Prepend(null) adds a first pass as the connection's own user, so with masked users [a, b]
    // each table is previewed three times: null, a, b.
    foreach (var user in plan.MaskedUsers.Prepend(null))
    {
        var preview = await provider.PreviewDataAsync(connection, plan, table, user, 5);
        Console.WriteLine($"\nPreview of {table.Schema}.{table.Name} as {user ?? "the connection's user"}");
        Console.WriteLine("  " + string.Join(" | ", preview.Columns));
        // SQL NULL arrives as null in a row and is printed as the word NULL.
        foreach (var row in preview.Rows) Console.WriteLine("  " + string.Join(" | ", row.Select(v => v ?? "NULL")));
    }
}
