/*
 * Runs the database migration service end to end against SQLite, MySQL and PostgreSQL test
 * databases and compares the destination with the source. Each test seeds a source through Seed
 * and prepares or drops the destination through Db. It then calls CopyAsync, checks the result
 * message and reads both sides back as normalized text. The cases cover several engine pairs,
 * PostgreSQL arrays, timestamptz under a non-UTC zone, overwrite confirmation, refused input and
 * rows over the MySQL packet limit.
 */
using System.Globalization;
using MySqlConnector;
using Npgsql;
using PelreZo.DatabaseTool.Models;
using PelreZo.DatabaseTool.Services;

namespace PelreZo.Tests;

public class CopyDataTests
{
    /// <summary>
    /// The expected messages are English texts, so each test instance sets the language before it
    /// runs.
    /// </summary>
    public CopyDataTests() => LocalizationService.Initialize("en");

    /// <summary>
    /// Wraps MigrateAsync. The progress callback records step texts when a list is given and
    /// ignores its second argument. The confirm callback gives every question the same fixed
    /// answer.
    /// </summary>
    private static Task<MigrationResult> CopyAsync(ConnectionInfo source, ConnectionInfo destination, bool confirm = true, List<string>? progress = null)
        => new DatabaseMigrationService().MigrateAsync(source, destination,
            (step, _) => { progress?.Add(step); return Task.CompletedTask; },
            _ => Task.FromResult(confirm));

    /// <summary>
    /// One pair for each migrator path: generic INSERT into SQLite, COPY into PostgreSQL from
    /// another engine and from PostgreSQL, multi-row INSERT into MariaDB. The destination is
    /// missing and gets created.
    /// </summary>
    [Theory]
    [InlineData("MySql", "Sqlite")]
    [InlineData("Sqlite", "Postgres")]
    [InlineData("Postgres", "Postgres")]
    [InlineData("Postgres", "MySql")]
    public async Task CopiesEveryRowIntoNewDestination(string sourceEngine, string destinationEngine)
    {
        var source = CreateDatabaseTests.Target(sourceEngine, "pz_copy_src");
        var destination = CreateDatabaseTests.Target(destinationEngine, "pz_copy_dst");
        await Seed.CreateFilledAsync(source);
        await Db.DropAsync(destination);

        var result = await CopyAsync(source, destination);

        Assert.True(result.IsSuccess, result.Message);
        // Six is the whole seed: two DbObject rows, one RevisionedObject, two LibraryFile and one
        // AuditLog.
        Assert.Equal("Copy completed, 6 rows copied.", result.Message);
        Assert.Equal(await Seed.ReadAllAsync(source), await Seed.ReadAllAsync(destination));
    }

    /// <summary>
    /// Array columns on the PostgreSQL to PostgreSQL path, with quotes, backslashes, NULL elements
    /// and two dimensions.
    /// </summary>
    [Fact]
    public async Task CopiesPostgresArrayColumns()
    {
        var source = TestSetup.Postgres("pz_array_src");
        var destination = TestSetup.Postgres("pz_array_dst");
        await Seed.CreateFilledAsync(source);
        // Both sides get the schema first, so the same array columns can be added to the AuditLog
        // table on each before copying.
        await Seed.CreateEmptyAsync(destination);
        foreach (var database in new[] { source, destination })
            await using (var connection = await Db.OpenAsync(database))
                await Db.ExecAsync(connection, "ALTER TABLE \"AuditLog\" ADD COLUMN \"Labels\" text[], ADD COLUMN \"Grid\" int[]");
        await using (var connection = await Db.OpenAsync(source))
            await Db.ExecAsync(connection, "UPDATE \"AuditLog\" SET \"Labels\" = @p0, \"Grid\" = @p1",
                new[] { "a", "say \"hi\", \\N\tend", null, "{x}" }, new[,] { { 1, 2 }, { 3, 4 } });

        var result = await CopyAsync(source, destination);

        Assert.True(result.IsSuccess, result.Message);
        const string arrays = "SELECT \"Labels\"::text, \"Grid\"::text FROM \"AuditLog\"";
        await using var sourceConnection = await Db.OpenAsync(source);
        await using var destinationConnection = await Db.OpenAsync(destination);
        // Comparing the ::text forms checks element quoting, NULL elements and dimensions in one
        // step.
        Assert.Equal(await Db.QueryAsync(sourceConnection, arrays), await Db.QueryAsync(destinationConnection, arrays));
    }

    /// <summary>
    /// A timestamptz destination column gets the instant of the source value on a machine and a
    /// server that are not on UTC: a text with an offset is converted, a value without a zone is
    /// taken as UTC.
    /// </summary>
    [Theory]
    [InlineData("Sqlite", "2024-02-29T13:45:10+02:00", "2024-02-29 11:45:10")]
    [InlineData("MySql", "2024-02-29 13:45:10", "2024-02-29 13:45:10")]
    public async Task TimestampWithTimeZoneColumnKeepsTheInstant(string sourceEngine, string logDate, string expectedUtc)
    {
        var source = CreateDatabaseTests.Target(sourceEngine, "pz_tz_src");
        var destination = TestSetup.Postgres("pz_tz_dst");
        await Seed.CreateEmptyAsync(source);
        await Seed.InsertAsync(source, "AuditLog", "tz-a1", "admin", logDate, 1);
        await Seed.CreateEmptyAsync(destination);
        // The destination column becomes timestamptz and the database's default timezone becomes
        // Tokyo, so a wrong conversion would change the stored instant.
        await using (var connection = await Db.OpenAsync(destination))
            await Db.ExecAsync(connection, "ALTER TABLE \"AuditLog\" ALTER COLUMN \"LogDate\" TYPE timestamptz; ALTER DATABASE pz_tz_dst SET timezone TO 'Asia/Tokyo'");
        // Pooled connections are cleared so that new sessions pick up the changed database
        // timezone setting.
        NpgsqlConnection.ClearAllPools();

        // The process zone is set through TZ and the cached zone data is cleared so the local zone
        // is read again. The finally block restores both even if the copy throws.
        var machineZone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var result = await CopyAsync(source, destination);
            Assert.True(result.IsSuccess, result.Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", machineZone);
            TimeZoneInfo.ClearCachedData();
        }

        await using var check = await Db.OpenAsync(destination);
        var stored = (DateTime)(await Db.QueryAsync(check, "SELECT \"LogDate\" FROM \"AuditLog\""))[0][0]!;
        // Worked case: the SQLite text 13:45:10+02:00 is 11:45:10 UTC. The MySQL value has no
        // zone, so it must stay 13:45:10 as UTC and not be read as Tokyo time.
        Assert.Equal(expectedUtc, stored.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    [Fact]
    public async Task DestinationWithDataIsOverwrittenOnlyWhenConfirmed()
    {
        var source = CreateDatabaseTests.Target("Sqlite", "pz_overwrite_src");
        var destination = TestSetup.MySql("pz_overwrite_dst");
        await Seed.CreateFilledAsync(source);
        // A table that is empty in the source is emptied in the destination too.
        await using (var connection = await Db.OpenAsync(source))
            await Db.ExecAsync(connection, "DELETE FROM \"AuditLog\"");
        // The destination gets the same tables filled under the old marker, so its rows differ
        // from the source rows by Uid.
        await Seed.CreateFilledAsync(destination, marker: "old");
        var before = await Seed.ReadAllAsync(destination);

        // When confirmation is refused the destination must be left unchanged, row for row.
        var aborted = await CopyAsync(source, destination, confirm: false);
        Assert.Equal("The copy was cancelled.", aborted.Message);
        Assert.Equal(before, await Seed.ReadAllAsync(destination));

        var overwritten = await CopyAsync(source, destination, confirm: true);
        Assert.True(overwritten.IsSuccess, overwritten.Message);
        // After confirming, the old rows are gone and the destination equals the source.
        Assert.Equal(await Seed.ReadAllAsync(source), await Seed.ReadAllAsync(destination));
    }

    [Fact]
    public async Task RefusesSameDatabaseAndEmptySource()
    {
        var source = CreateDatabaseTests.Target("Sqlite", "pz_refuse_src");
        await Seed.CreateFilledAsync(source);
        // A second ConnectionInfo on the same file path is treated as the same database.
        var same = await CopyAsync(source, TestSetup.Sqlite(source.SqlitePath));
        Assert.Equal("The source and the destination are the same database.", same.Message);

        var empty = TestSetup.Sqlite(TestSetup.TempFile("pz_refuse_empty.sqlite"));
        await Seed.CreateEmptyAsync(empty);
        var destination = TestSetup.Sqlite(TestSetup.TempFile("pz_refuse_dst.sqlite"));
        var noRows = await CopyAsync(empty, destination);
        Assert.Equal("The source database has no data to copy.", noRows.Message);
        // The empty source is refused before the destination file is created.
        Assert.False(File.Exists(destination.SqlitePath));
    }

    [Fact]
    public async Task RowOverPacketLimitIsSkippedAndLogged()
    {
        var source = CreateDatabaseTests.Target("Sqlite", "pz_packet_src");
        var destination = TestSetup.MySql("pz_packet_dst");
        await Seed.CreateFilledAsync(source);
        var date = new DateTime(2024, 1, 1);
        // A 40,000-character Data value is larger than the 16,384-byte packet limit set below, so
        // this row is the one expected to be skipped.
        await Seed.InsertAsync(source, "DbObject", "src-huge", "Huge", "Blob", date, date, new string('x', 40_000));
        await Db.DropAsync(destination);

        // The admin connection uses the mysql system database, because the destination was just
        // dropped and max_allowed_packet is a global setting.
        await using var admin = await Db.OpenAsync(destination, "mysql");
        var original = (await Db.QueryAsync(admin, "SELECT @@GLOBAL.max_allowed_packet"))[0][0];
        await Db.ExecAsync(admin, "SET GLOBAL max_allowed_packet = 16384");
        // Pools are cleared so the copy opens new sessions that see the lowered limit. The finally
        // block restores the value read earlier and clears again, because the setting is
        // server-wide.
        MySqlConnection.ClearAllPools();
        var progress = new List<string>();
        try
        {
            var result = await CopyAsync(source, destination, progress: progress);
            Assert.True(result.IsSuccess, result.Message);
            // The skipped row is not counted, so the total is the six seeded rows.
            Assert.Equal("Copy completed, 6 rows copied.", result.Message);
        }
        finally
        {
            await Db.ExecAsync(admin, "SET GLOBAL max_allowed_packet = @p0", original);
            MySqlConnection.ClearAllPools();
        }

        Assert.Equal((await Seed.ReadAllAsync(source)).Where(r => !r.Contains("src-huge")), await Seed.ReadAllAsync(destination));
        var logLine = Assert.Single(progress, p => p.StartsWith("Skipped 1 oversized row(s). Log: "));
        // The log path is the rest of the progress text after the fixed prefix.
        var log = File.ReadAllLines(logLine["Skipped 1 oversized row(s). Log: ".Length..]);
        Assert.Equal("Timestamp,Table,Reason,RowPreview", log[0]);
        Assert.Contains("\"DbObject\"", log[1]);
        Assert.Contains("src-huge", log[1]);
        // The log is CSV: a header, one line per skipped row with the quoted table name and a
        // preview holding the Uid, then totals where Source = Copied + Skipped (6 + 1 = 7).
        Assert.Equal("Totals,Copied=6,Skipped=1,Source=7", log[2]);
    }
}
