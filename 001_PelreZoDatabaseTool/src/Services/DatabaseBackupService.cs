/*
 * Writes a database out to a standalone SQLite file, first turning the target into an absolute
 * path ending in .sqlite. A SQLite source is copied file to file, while any other type is pushed
 * through the migration service into a newly created SQLite file. Both routes then run VACUUM on
 * the result, measure the file and return a localized BackupResult carrying the formatted size.
 * Progress reaches the caller's callback as a localized step text plus a percentage that ends at
 * 100 on success.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PelreZo.DatabaseTool.Models;
using Microsoft.Data.Sqlite;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Handles exporting the selected database to a local SQLite backup file.
/// </summary>
internal sealed class DatabaseBackupService
{
    /// <summary>
    /// Only the non-SQLite route uses this instance, which performs the data transfer into the new
    /// file.
    /// </summary>
    private readonly DatabaseMigrationService _migrationService = new();

    /// <summary>
    /// Backs up the selected source database into a local SQLite file.
    /// </summary>
    public async Task<BackupResult> BackupAsync(ConnectionInfo source, string backupFilePath,
        Func<string, int, Task> reportProgress)
    {
        // Empty or whitespace-only paths fail here, before any extension or path handling runs.
        if (string.IsNullOrWhiteSpace(backupFilePath))
            return BackupResult.Failure(LocalizationService.Tr("Errors.BackupPathRequired"));

        // Path.ChangeExtension replaces an existing extension or appends one, so "backup.db" and
        // "backup" both become "backup.sqlite", while ".SQLITE" is kept because the check ignores
        // case.
        if (backupFilePath.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) == false)
            backupFilePath = Path.ChangeExtension(backupFilePath, ".sqlite");

        // An absolute path lets the SQLite branch compare source and target, so a relative name
        // cannot hide that both point at the same file.
        backupFilePath = Path.GetFullPath(backupFilePath);

        // The type match ignores case, and every other value, null included, falls through to the
        // migration route.
        if (string.Equals(source.DbType, "Sqlite", StringComparison.OrdinalIgnoreCase))
            return await BackupSqliteAsync(source, backupFilePath, reportProgress);

        return await BackupViaMigrationAsync(source, backupFilePath, reportProgress);
    }

    /// <summary>
    /// Backs up a SQLite database by copying the file directly to preserve all data.
    /// </summary>
    private static async Task<BackupResult> BackupSqliteAsync(ConnectionInfo source, string backupFilePath,
        Func<string, int, Task> reportProgress)
    {
        string sourcePath = Path.GetFullPath(source.SqlitePath ?? string.Empty);
        if (File.Exists(sourcePath) == false)
            return BackupResult.Failure(LocalizationService.Tr("Errors.SourceSqliteFileNotFound", sourcePath));
        // File.Copy cannot copy a file onto itself, so identical full paths are refused before
        // copying, with case ignored in the match.
        if (string.Equals(sourcePath, backupFilePath, StringComparison.OrdinalIgnoreCase))
            return BackupResult.Failure(LocalizationService.Tr("Errors.SourceAndBackupSamePath"));

        await reportProgress(LocalizationService.Tr("Progress.CopyingSqliteDatabaseFile"), 10);

        string? destinationFolder = Path.GetDirectoryName(backupFilePath);
        if (string.IsNullOrWhiteSpace(destinationFolder) == false)
            Directory.CreateDirectory(destinationFolder);

        File.Copy(sourcePath, backupFilePath, true);

        await reportProgress(LocalizationService.Tr("Progress.CompactingBackupWithVacuum"), 70);
        string backupConnectionString = $"Data Source={backupFilePath};";
        await using var backupConnection = new SqliteConnection(backupConnectionString);
        await backupConnection.OpenAsync();
        await using var vacuumCmd = backupConnection.CreateCommand();
        vacuumCmd.CommandText = "VACUUM;";
        // A timeout of 0 lets VACUUM run without a time limit, since rebuilding a large file can
        // take long.
        vacuumCmd.CommandTimeout = 0;
        await vacuumCmd.ExecuteNonQueryAsync();

        // The size is read after VACUUM, so the reported figure is that of the compacted file.
        long fileSize = new FileInfo(backupFilePath).Length;
        string formattedSize = FormatBytes(fileSize);

        await reportProgress(LocalizationService.Tr("Messages.BackupCompleteSize", formattedSize), 100);
        return BackupResult.Success(LocalizationService.Tr("Messages.SqliteBackupCompleteFileSize", formattedSize));
    }

    /// <summary>
    /// Backs up a non-SQLite database by migrating it to a local SQLite file.
    /// </summary>
    private async Task<BackupResult> BackupViaMigrationAsync(ConnectionInfo source, string backupFilePath,
        Func<string, int, Task> reportProgress)
    {
        await reportProgress(LocalizationService.Tr("Progress.PreparingBackupDestination"), 2);

        string? backupFolder = Path.GetDirectoryName(backupFilePath);
        if (string.IsNullOrWhiteSpace(backupFolder) == false)
            Directory.CreateDirectory(backupFolder);

        // Deleting an old file makes the migration write into a new file rather than one holding
        // earlier content.
        if (File.Exists(backupFilePath))
        {
            await reportProgress(LocalizationService.Tr("Progress.RemovingPreviousBackupFile"), 4);
            File.Delete(backupFilePath);
        }

        ConnectionInfo destination = new ConnectionInfo
        {
            DbType = "Sqlite",
            SqlitePath = backupFilePath
        };

        await reportProgress(LocalizationService.Tr("Progress.CopyingDataToBackupFile"), 6);
        // Migration progress from 0 to 100 is mapped onto 6 to 90 of the overall bar, so 50
        // becomes 6 + round(84 × 0.5) = 48. The confirm callback always answers true, so any
        // prompt the migration raises is accepted without asking the user.
        MigrationResult migrationResult = await _migrationService.MigrateAsync(source, destination,
            async (step, pct) => await reportProgress(step, ScalePercent(pct, 6, 90)),
            _ => Task.FromResult(true));

        // On failure the migration's message is wrapped in a localized error and the VACUUM step
        // is skipped.
        if (migrationResult.IsSuccess == false)
            return BackupResult.Failure(LocalizationService.Tr("Errors.BackupFailedWithMessage", migrationResult.Message));

        // VACUUM to reclaim/compact free space in the newly created SQLite file
        await reportProgress(LocalizationService.Tr("Progress.CompactingBackupWithVacuum"), 92);
        string backupConnectionString = $"Data Source={backupFilePath};";
        await using var backupConnection = new SqliteConnection(backupConnectionString);
        await backupConnection.OpenAsync();
        await using var vacuumCmd = backupConnection.CreateCommand();
        vacuumCmd.CommandText = "VACUUM;";
        vacuumCmd.CommandTimeout = 0;
        await vacuumCmd.ExecuteNonQueryAsync();

        long fileSize = new FileInfo(backupFilePath).Length;
        string formattedSize = FormatBytes(fileSize);

        await reportProgress(LocalizationService.Tr("Messages.BackupCompleteSize", formattedSize), 100);
        return BackupResult.Success(LocalizationService.Tr("Messages.BackupCompleteSqliteFile", Path.GetFileName(backupFilePath), formattedSize));
    }

    /// <summary>
    /// Scales an inner percentage (0-100) into an outer range.
    /// </summary>
    private static int ScalePercent(int inner, int outerStart, int outerEnd) =>
        outerStart + (int)Math.Round((outerEnd - outerStart) * (inner / 100.0));

    /// <summary>
    /// Formats a byte count into a human-readable string.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // For example, 1,572,864 bytes prints as "1.5 MB".
        if (bytes >= 1024 * 1024 * 1024)
            return $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
        if (bytes >= 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        // The thresholds step by 1024, so 1023 stays in bytes while 1024 moves up to KB.
        if (bytes >= 1024)
            return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }
}
