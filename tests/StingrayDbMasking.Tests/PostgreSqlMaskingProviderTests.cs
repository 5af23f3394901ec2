/*
 * Runs the PostgreSQL provider against a live server. Every test first rebuilds a fixed fixture
 * through OpenAsync: schema st with table people, roles st_reader and st_masked, and anon labels
 * on bio and st_masked. PlanAsync reads the schema and roles back through the provider and wraps
 * them with a profile. Rule builds a rule on st.people whose function carries every argument, so
 * each mask type can take the ones it uses. The tests compare the generated apply and remove SQL
 * and the warnings as exact text, and read preview rows as another role.
 */
using Npgsql;
using StingrayDbMasking.Configuration;
using StingrayDbMasking.Models;
using StingrayDbMasking.PostgreSql;
using static StingrayDbMasking.Models.MaskFunctionType;

namespace StingrayDbMasking.Tests;

/// <summary>The provider's jobs on the server that .ci/run starts.</summary>
public class PostgreSqlMaskingProviderTests
{
    // Without anon installed, its labels are written into the catalogs directly.
    private const string Setup = """
        DROP SCHEMA IF EXISTS st CASCADE; DROP ROLE IF EXISTS st_reader, st_masked;
        CREATE ROLE st_reader LOGIN; CREATE ROLE st_masked; CREATE SCHEMA st;
        CREATE TABLE st.people (name varchar(40) NOT NULL, bio text, age int, salary numeric, active boolean,
            born date, wakes time, tags text[], shout text GENERATED ALWAYS AS (upper(name)) STORED);
        INSERT INTO st.people (name) VALUES ('Ann'), ('Bob'), ('Cy');
        GRANT USAGE ON SCHEMA st TO st_reader; GRANT SELECT ON st.people TO st_reader;
        SET allow_system_table_mods = on;
        INSERT INTO pg_seclabel VALUES ('st.people'::regclass, 'pg_class'::regclass, 2, 'anon', 'MASKED WITH VALUE NULL');
        INSERT INTO pg_shseclabel VALUES ('st_masked'::regrole, 'pg_authid'::regclass, 'anon', 'MASKED');
        """;

    private readonly PostgreSqlMaskingProvider provider = (PostgreSqlMaskingProvider)new StingrayDbMaskingBuilder().AddPostgreSql().Providers.Single();

    private async Task<NpgsqlConnection> OpenAsync()
    {
        // The STINGRAY_TEST_DB environment variable, when set, replaces the built-in local
        // connection string.
        var connection = (NpgsqlConnection)provider.CreateConnection(Environment.GetEnvironmentVariable("STINGRAY_TEST_DB")
            ?? "Host=localhost;Username=postgres;Password=postgres;Database=stingray_test");
        await connection.OpenAsync();
        // Setup drops and recreates the schema and roles, so each test starts from the same three
        // rows and labels. Writing pg_seclabel and pg_shseclabel needs allow_system_table_mods,
        // which requires a superuser; GetUsersReadsRoles expects the connection user to be one.
        await new NpgsqlCommand(Setup, connection).ExecuteNonQueryAsync();
        return connection;
    }

    /// <summary>
    /// AllUsers is whatever the server returns, so later tests derive role counts from it rather
    /// than fixing them.
    /// </summary>
    private async Task<MaskingPlan> PlanAsync(NpgsqlConnection connection, MaskingScope scope, string[] users, params MaskingRule[] rules) => new()
    {
        Schema = await provider.GetSchemaAsync(connection),
        AllUsers = await provider.GetUsersAsync(connection),
        Profile = new() { Scope = scope, Users = [.. users], Rules = [.. rules] }
    };

    /// <summary>
    /// Every rule gets Prefix 1, Suffix 2, a padding containing a quote that must come out doubled,
    /// and the range 1.5 to 9.2, which the apply test expects as random_int_between(1,10).
    /// </summary>
    private static MaskingRule Rule(string column, MaskFunctionType type = Default) => new()
    {
        Schema = "st", Table = "people", Column = column,
        Function = new() { Type = type, Prefix = 1, Suffix = 2, Padding = "x'y", RandomStart = 1.5, RandomEnd = 9.2 }
    };

    [Fact]
    public void AddPostgreSqlRegistersTheProvider() =>
        Assert.IsType<PostgreSqlMaskingProvider>(Assert.Single(new StingrayDbMaskingBuilder().AddPostgreSql().Providers));

    [Fact]
    public async Task GetSchemaReadsColumnsCategoriesAndLabels()
    {
        await using var connection = await OpenAsync();
        // The predicate picks the only st table; tables in other schemas may also be returned.
        var columns = Assert.Single((await provider.GetSchemaAsync(connection)).Tables, t => t.Schema == "st").Columns;

        // Ordinals are 1-based and follow declaration order.
        Assert.Equal("1.name 2.bio 3.age 4.salary 5.active 6.born 7.wakes 8.tags 9.shout", string.Join(" ", columns.Select(c => $"{c.Ordinal}.{c.Name}")));
        // The text[] array is Other, and the generated shout column is still Text.
        Assert.Equal("Text Text Numeric Numeric Boolean DateTime DateTime Other Text", string.Join(" ", columns.Select(c => c.Category)));
        // The varchar(40) NOT NULL column gives MaxLength 40 and IsNullable false.
        Assert.Equal((40, false, true, null), (columns[0].MaxLength, columns[0].IsNullable, columns[0].IsMaskable, columns[0].ExistingMask));
        // ExistingMask for bio is the label that Setup inserted.
        Assert.Equal((null, true, "MASKED WITH VALUE NULL"), (columns[1].MaxLength, columns[1].IsNullable, columns[1].ExistingMask));
        // This reason reappears in the apply test's skip warning.
        Assert.Equal((false, "generated column"), (columns[8].IsMaskable, columns[8].NotMaskableReason));
    }

    [Fact]
    public async Task GetUsersReadsRoles()
    {
        await using var connection = await OpenAsync();
        var users = (await provider.GetUsersAsync(connection)).ToDictionary(u => u.Name, u => (u.Type, u.AlwaysSeesRealData, u.IsConnectionUser, u.Notes));

        Assert.DoesNotContain(users.Keys, n => n.StartsWith("pg_"));
        // The connection user is a superuser, so it always sees real data.
        Assert.Equal(("LOGIN ROLE", true, true, "superuser: never masked"), users[connection.UserName!]);
        Assert.Equal(("LOGIN ROLE", false, false, null), users["st_reader"]);
        // st_masked has no LOGIN, so its Type is ROLE, and its Notes show the label from Setup.
        Assert.Equal(("ROLE", false, false, "label: MASKED"), users["st_masked"]);
    }

    [Fact]
    public async Task ApplyScriptLabelsValidRulesAndMaskedRolesAndWarnsOfTheRest()
    {
        await using var connection = await OpenAsync();
        // SelectedUsers keeps all three names as masked, including new"role, which does not exist,
        // and the superuser connection user.
        var plan = await PlanAsync(connection, MaskingScope.SelectedUsers, ["st_masked", "new\"role", connection.UserName!],
            Rule("name"), Rule("bio", Email), Rule("bio", PartialMask), Rule("bio", Value), Rule("age", Number), Rule("salary"),
            Rule("active"), Rule("born"), Rule("wakes"), Rule("tags"), Rule("missing"), Rule("shout"));

        var script = provider.BuildApplyScript(plan);

        // Stripping this shared prefix leaves only the column and label in each expected line.
        // Defaults follow the category: Text gives XXXX, Numeric 0, Boolean false, date and time
        // typed literals, and Other NULL.
        const string on = "SECURITY LABEL FOR anon ON COLUMN \"st\".\"people\".";
        Assert.Equal($$"""
            CREATE EXTENSION IF NOT EXISTS anon CASCADE;
            ALTER DATABASE "{{connection.Database}}" SET anon.transparent_dynamic_masking TO true;
            "name" IS 'MASKED WITH VALUE $$XXXX$$';
            "bio" IS 'MASKED WITH FUNCTION anon.partial_email("bio")';
            "bio" IS 'MASKED WITH FUNCTION anon.partial("bio",1,$$x''y$$,2)';
            "bio" IS 'MASKED WITH VALUE $$x''y$$';
            "age" IS 'MASKED WITH FUNCTION anon.random_int_between(1,10)';
            "salary" IS 'MASKED WITH VALUE 0';
            "active" IS 'MASKED WITH VALUE false';
            "born" IS 'MASKED WITH VALUE $$1900-01-01$$::date';
            "wakes" IS 'MASKED WITH VALUE $$00:00:00$$::time without time zone';
            "tags" IS 'MASKED WITH VALUE NULL';
            SECURITY LABEL FOR anon ON ROLE "st_masked" IS 'MASKED';
            SECURITY LABEL FOR anon ON ROLE "new""role" IS 'MASKED';
            SECURITY LABEL FOR anon ON ROLE "{{connection.UserName}}" IS 'MASKED';
            """, string.Join("\n", script.Statements.Select(s => s.Sql.Replace(on, ""))));
        // Index 3 is the first bio rule: 0 is the extension, 1 the database setting and 2 name.
        Assert.Equal("Mask st.people.bio with Email", script.Statements[3].Description);
        // SkipLast(1) leaves the final warning unchecked. The two skip warnings follow rule order,
        // and the superuser in the masked list adds one more.
        Assert.Equal([
            "Rule st.people.missing skipped: no such column.",
            "Rule st.people.shout skipped: generated column.",
            $"Role '{connection.UserName}' is a superuser and will still see real data."
        ], script.Warnings.SkipLast(1));
    }

    [Fact]
    public async Task ApplyScriptForAllExceptExemptMasksEveryOtherRole()
    {
        await using var connection = await OpenAsync();
        var plan = await PlanAsync(connection, MaskingScope.AllExceptExempt, ["st_reader"]);

        var roles = provider.BuildApplyScript(plan).Statements.Select(s => s.Sql).Where(s => s.Contains("ON ROLE")).ToList();

        // Every role except the exempt st_reader gets MASKED, so that count plus one equals
        // AllUsers.Count.
        Assert.Equal(plan.AllUsers.Count, roles.Count(s => s.EndsWith("'MASKED';")) + 1);
        // The exempt role's label is cleared with IS NULL, as the last role statement.
        Assert.Equal("SECURITY LABEL FOR anon ON ROLE \"st_reader\" IS NULL;", roles[^1]);
    }

    [Fact]
    public async Task RemoveScriptClearsExistingColumnsAndMaskedRoles()
    {
        await using var connection = await OpenAsync();
        // The rule for missing produces no statement. Columns are cleared first, then roles.
        var plan = await PlanAsync(connection, MaskingScope.SelectedUsers, ["st_masked"], Rule("bio"), Rule("missing"));

        Assert.Equal("""
            SECURITY LABEL FOR anon ON COLUMN "st"."people"."bio" IS NULL;
            SECURITY LABEL FOR anon ON ROLE "st_masked" IS NULL;
            """, string.Join("\n", provider.BuildRemoveScript(plan).Statements.Select(s => s.Sql)));
    }

    [Fact]
    public async Task PreviewReadsRowsAsARoleInARolledBackTransaction()
    {
        await using var connection = await OpenAsync();
        // With SelectedUsers and no names, the plan masks no role.
        var plan = await PlanAsync(connection, MaskingScope.SelectedUsers, []);
        var table = plan.Schema.Tables.Single(t => t.Schema == "st");

        // maxRows 0 is expected to return exactly one row, not none.
        var one = await provider.PreviewDataAsync(connection, plan, table, null, 0);
        // 5000 exceeds the three inserted rows, so all three come back.
        var all = await provider.PreviewDataAsync(connection, plan, table, "st_reader", 5000);

        Assert.Equal(table.Columns.Select(c => c.Name), one.Columns);
        Assert.Single(one.Rows);
        Assert.Equal(("st_reader", 3), (all.AsUser, all.Rows.Count));
        // Only name was inserted, so every other column is null and the generated shout reads ANN.
        Assert.Equal(["Ann", null, null, null, null, null, null, null, "ANN"], all.Rows[0]);
        // current_user must be the login role again, so the switch to st_reader must not persist
        // on the connection.
        Assert.Equal(connection.UserName, await new NpgsqlCommand("SELECT current_user", connection).ExecuteScalarAsync());
    }
}
