/*
 * Tests DatabaseInitializationService.CreateDatabaseAsync on each engine and on invalid input, and
 * tests its private SQL statement splitter through reflection. Target maps an engine name to a
 * ConnectionInfo, and the copy tests use it too. The schema test runs the service three times on
 * one database: once while it has no tables, once with a row and a refused prompt, and once with
 * an accepted prompt.
 */
using System.Reflection;
using PelreZo.DatabaseTool.Models;
using PelreZo.DatabaseTool.Services;

namespace PelreZo.Tests;

public class CreateDatabaseTests
{
    /// <summary>
    /// Expected tables in alphabetical order, which is the order Db.TablesAsync returns them.
    /// </summary>
    private static readonly string[] SchemaTables = ["AuditLog", "DbObject", "LibraryFile", "RevisionedObject"];

    public CreateDatabaseTests() => LocalizationService.Initialize("en");

    /// <summary>
    /// Any engine name other than Sqlite or MySql falls through to PostgreSQL. SQLite targets are
    /// files in the test temp folder.
    /// </summary>
    public static ConnectionInfo Target(string engine, string name) => engine switch
    {
        "Sqlite" => TestSetup.Sqlite(TestSetup.TempFile(name + ".sqlite")),
        "MySql" => TestSetup.MySql(name),
        _ => TestSetup.Postgres(name)
    };

    [Theory]
    [InlineData("Sqlite")]
    [InlineData("MySql")]
    [InlineData("Postgres")]
    public async Task CreatesSchemaThenAsksBeforeRecreating(string engine)
    {
        var target = Target(engine, "pz_create_" + engine.ToLowerInvariant());
        await Db.DropAsync(target);
        // The database exists without tables: it is used as it is, with no prompt. (A missing one
        // is created in the copy tests.)
        if (engine == "Sqlite")
            File.WriteAllBytes(target.SqlitePath, []);
        else
            await using (var admin = await Db.OpenAsync(target, engine == "MySql" ? "mysql" : "postgres"))
                await Db.ExecAsync(admin, $"CREATE DATABASE {Db.Quote(target, target.Database)}");
        var service = new DatabaseInitializationService();
        var prompts = new List<string>();

        // The confirm callback throws, so this step fails if the service asks anything on a
        // database without tables.
        var created = await service.CreateDatabaseAsync(target, (_, _) => Task.CompletedTask, _ => throw new Exception("not asked on a database without tables"));
        Assert.True(created.IsSuccess, created.Message);
        Assert.Equal(SchemaTables, await Db.TablesAsync(target));

        await using (var connection = await Db.OpenAsync(target))
            await Db.ExecAsync(connection, $"INSERT INTO {Db.Quote(target, "AuditLog")} ({Db.Quote(target, "Uid")}, {Db.Quote(target, "OperatorName")}, {Db.Quote(target, "LogDate")}, {Db.Quote(target, "Action")}) VALUES (@p0, @p1, @p2, @p3)",
                "a1", "admin", new DateTime(2024, 5, 6, 7, 8, 9), 1);

        // With data present the service prompts, and answering false leaves the one inserted row
        // in place.
        var cancelled = await service.CreateDatabaseAsync(target, (_, _) => Task.CompletedTask, m => { prompts.Add(m); return Task.FromResult(false); });
        Assert.False(cancelled.IsSuccess);
        Assert.Equal("Creating the database was cancelled.", cancelled.Message);
        // COUNT(*) comes back as a different integer type on each engine, so it is converted to
        // long before comparing.
        Assert.Equal(1L, Convert.ToInt64(await CountAuditLog(target)));

        var recreated = await service.CreateDatabaseAsync(target, (_, _) => Task.CompletedTask, m => { prompts.Add(m); return Task.FromResult(true); });
        Assert.True(recreated.IsSuccess, recreated.Message);
        Assert.Equal(SchemaTables, await Db.TablesAsync(target));
        // Accepting recreates the schema empty. Two prompts in total means one for each run made
        // on a database with data.
        Assert.Equal(0L, Convert.ToInt64(await CountAuditLog(target)));
        Assert.Equal(2, prompts.Count);
    }

    [Fact]
    public async Task RefusesWrongInput()
    {
        var service = new DatabaseInitializationService();
        var progress = new List<string>();
        Task Report(string step, int _) { progress.Add(step); return Task.CompletedTask; }

        var emptyPath = await service.CreateDatabaseAsync(TestSetup.Sqlite(""), Report, _ => Task.FromResult(true));
        Assert.Equal("A SQLite database file path is required.", emptyPath.Message);

        // The space in the name breaks the allowed character rule.
        var spaced = await service.CreateDatabaseAsync(TestSetup.MySql("pel rezo"), Report, _ => Task.FromResult(true));
        Assert.Equal("The database name may only contain letters, digits, underscores and hyphens.", spaced.Message);
        // Refused before anything is reported or touched.
        Assert.Empty(progress);

        var unreachableMySql = TestSetup.MySql("pz_unreachable");
        // Port 1 makes the server unreachable here. Each server engine reports the connect failure
        // with its own message prefix.
        unreachableMySql.Port = 1;
        var mySql = await service.CreateDatabaseAsync(unreachableMySql, Report, _ => Task.FromResult(true));
        Assert.False(mySql.IsSuccess);
        Assert.StartsWith("Unable to connect to the MySQL server:", mySql.Message);

        var unreachablePostgres = TestSetup.Postgres("pz_unreachable");
        unreachablePostgres.Port = 1;
        var postgres = await service.CreateDatabaseAsync(unreachablePostgres, Report, _ => Task.FromResult(true));
        Assert.StartsWith("Unable to connect to the PostgreSQL server:", postgres.Message);
    }

    [Fact]
    public void StatementSplitterKeepsQuotesCommentsAndDollarBodiesTogether()
    {
        // SplitSqlStatements is private and static, so it is called through reflection. If the
        // method is renamed, the lookup returns null and the test fails at this line.
        var split = typeof(DatabaseInitializationService).GetMethod("SplitSqlStatements", BindingFlags.NonPublic | BindingFlags.Static)!;
        List<string> Split(string sql) => (List<string>)split.Invoke(null, [sql])!;

        // Semicolons inside quotes, including a doubled quote, do not split, and the trailing
        // semicolon adds no empty statement.
        Assert.Equal(["SELECT 'a;b'", "SELECT 'it''s; fine'"], Split("SELECT 'a;b'; SELECT 'it''s; fine';"));
        // Comments stay with the statement that follows them, and semicolons inside comments are
        // ignored.
        Assert.Equal(["-- note; here\nSELECT 1", "/* x; y */ SELECT 2"], Split("-- note; here\nSELECT 1;\n/* x; y */ SELECT 2"));
        var body = "CREATE FUNCTION f() RETURNS int AS $body$ BEGIN RETURN 1; END; $body$ LANGUAGE plpgsql";
        // Semicolons inside $body$ quoting are kept, the empty statement from ;; is dropped, and
        // $1 is not taken as the start of a dollar quote.
        Assert.Equal([body, "SELECT $1"], Split(body + ";;\nSELECT $1;"));
    }

    private static async Task<object?> CountAuditLog(ConnectionInfo target)
    {
        await using var connection = await Db.OpenAsync(target);
        return (await Db.QueryAsync(connection, $"SELECT COUNT(*) FROM {Db.Quote(target, "AuditLog")}"))[0][0];
    }
}
