/*
 * Integration tests for backup and restore: a MySQL database backed up into a SQLite file, a
 * SQLite backup restored into a MySQL database whose text column has to be widened first, and the
 * messages for a blank path, a missing file and an empty backup.
 */
using PelreZo.DatabaseTool.Services;

namespace PelreZo.Tests;

public class BackupRestoreTests
{
    /// <summary>
    /// The language is set to English because the tests compare the exact message texts.
    /// </summary>
    public BackupRestoreTests() => LocalizationService.Initialize("en");

    [Fact]
    public async Task BacksUpServerDatabaseIntoSqliteFile()
    {
        var source = TestSetup.MySql("pz_backup_src");
        await Seed.CreateFilledAsync(source);
        var path = TestSetup.TempFile("pz-backup");
        // Removes a file left by an earlier run; the backup is expected at the given path plus
        // ".sqlite".
        File.Delete(path + ".sqlite");

        // The progress callback ignores every step.
        var result = await new DatabaseBackupService().BackupAsync(source, path, (_, _) => Task.CompletedTask);

        Assert.True(result.IsSuccess, result.Message);
        Assert.StartsWith("Backup complete: pz-backup.sqlite (", result.Message);
        // The backup must hold exactly the rows read back from the source.
        Assert.Equal(await Seed.ReadAllAsync(source), await Seed.ReadAllAsync(TestSetup.Sqlite(path + ".sqlite")));
    }

    [Fact]
    public async Task RestoresIntoMySqlAfterFixingTextColumns()
    {
        var backup = TestSetup.Sqlite(TestSetup.TempFile("pz-restore.sqlite"));
        await Seed.CreateFilledAsync(backup);
        var destination = TestSetup.MySql("pz_restore_dst");
        await Seed.CreateEmptyAsync(destination);
        await using (var connection = await Db.OpenAsync(destination))
            await Db.ExecAsync(connection, "ALTER TABLE `DbObject` MODIFY COLUMN `Data` VARCHAR(2000) NOT NULL");
        var progress = new List<string>();

        // Progress steps are collected so the compatibility step can be checked, and the last
        // callback answers true to whatever it is asked.
        var result = await new DatabaseRestoreService().RestoreAsync(backup.SqlitePath, destination,
            (step, _) => { progress.Add(step); return Task.CompletedTask; }, _ => Task.FromResult(true));

        Assert.True(result.IsSuccess, result.Message);
        Assert.Contains("Adjusting the MySQL destination schema for the restore...", progress);
        await using (var connection = await Db.OpenAsync(destination))
        {
            var type = await Db.QueryAsync(connection,
                "SELECT data_type, is_nullable FROM information_schema.columns WHERE table_schema = database() AND table_name = @p0 AND column_name = @p1",
                "DbObject", "Data");
            // The compatibility step is expected to have changed the column to longtext while
            // keeping it NOT NULL.
            Assert.Equal(["longtext", "NO"], type[0]);
        }
        Assert.Equal(await Seed.ReadAllAsync(backup), await Seed.ReadAllAsync(destination));
    }

    [Fact]
    public async Task RefusesEmptyPathMissingFileAndEmptyBackup()
    {
        // A path made only of whitespace is refused before anything else happens.
        var noPath = await new DatabaseBackupService().BackupAsync(TestSetup.MySql("pz_backup_src"), " ", (_, _) => Task.CompletedTask);
        Assert.Equal("A backup file path is required.", noPath.Message);

        var restore = new DatabaseRestoreService();
        var destination = TestSetup.Sqlite(TestSetup.TempFile("pz-restore-refused.sqlite"));
        var missing = TestSetup.TempFile("pz-missing.sqlite");
        var notFound = await restore.RestoreAsync(missing, destination, (_, _) => Task.CompletedTask, _ => Task.FromResult(true));
        Assert.Equal($"Backup file not found: {missing}", notFound.Message);

        var empty = TestSetup.Sqlite(TestSetup.TempFile("pz-empty-backup.sqlite"));
        await Seed.CreateEmptyAsync(empty);
        // A backup whose tables are all empty is refused, and the destination SQLite file must not
        // be created.
        var noData = await restore.RestoreAsync(empty.SqlitePath, destination, (_, _) => Task.CompletedTask, _ => Task.FromResult(true));
        Assert.Equal("The backup file contains no data.", noData.Message);
        Assert.False(File.Exists(destination.SqlitePath));
    }
}
