namespace PelreZo.DatabaseTool.Services;

using PelreZo.DatabaseTool.Models;

/// <summary>
/// Restores a SQLite backup into a selected destination database.
/// </summary>
internal sealed class DatabaseRestoreService
{
    /// <summary>
    /// One migration service per restore service, reused for every restore call made through this
    /// instance.
    /// </summary>
    private readonly DatabaseMigrationService _migrationService = new();

    /// <summary>
    /// Restores data from a SQLite backup file to the specified destination.
    /// </summary>
    /// <param name="restoreFilePath">Absolute or relative path to a SQLite .db file.</param>
    /// <param name="destination">Target connection details.</param>
    /// <param name="reportProgress">Progress callback.</param>
    /// <param name="confirmReplace">Confirmation callback used when destination already contains data.</param>
    /// <returns>The restore result.</returns>
    public async Task<RestoreResult> RestoreAsync(string restoreFilePath, ConnectionInfo destination,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmReplace)
    {
        if (string.IsNullOrWhiteSpace(restoreFilePath))
            return RestoreResult.Failure(LocalizationService.Tr("Errors.RestoreFileRequired"));

        // Resolving to a full path makes the existence check and the SQLite connection string use
        // the same location, and gives the error message an absolute path.
        string sourceFile = Path.GetFullPath(restoreFilePath);
        if (File.Exists(sourceFile) == false)
            return RestoreResult.Failure(LocalizationService.Tr("Errors.BackupFileNotFound", sourceFile));

        string? destinationValidationError = ValidateDestination(destination);
        if (destinationValidationError != null)
            return RestoreResult.Failure(destinationValidationError);

        // Runs before the backup is opened, so a destination that cannot be made compatible fails
        // without reading the backup.
        string? destinationCompatibilityError = await EnsureDestinationCompatibilityAsync(destination, reportProgress);
        if (destinationCompatibilityError != null)
            return RestoreResult.Failure(destinationCompatibilityError);

        var source = new ConnectionInfo
        {
            DbType = "Sqlite",
            SqlitePath = sourceFile
        };

        // Progress 0 to 5 covers validation; the migration phase is mapped onto 6 to 100 below.
        await reportProgress(LocalizationService.Tr("Progress.ValidatingBackupFile"), 3);

        // An empty or unreadable backup is rejected here, before the destination is touched or the
        // user is asked to confirm replacing data.
        bool backupHasData = await SqliteBackupHasDataAsync(sourceFile);
        if (backupHasData == false)
            return RestoreResult.Failure(LocalizationService.Tr("Errors.BackupFileContainsNoData"));

        MigrationResult result = await _migrationService.MigrateAsync(source, destination, async (step, pct) =>
        {
            // Maps migration progress onto 6..100, e.g. inner 50 gives 6 + round(94 * 0.5) = 53,
            // and inner 0 still reports 6.
            await reportProgress(step, ScalePercent(pct, 6, 100));
        }, confirmReplace);

        if (result.IsSuccess == false)
            return RestoreResult.Failure(LocalizationService.Tr("Errors.RestoreFailedWithMessage", result.Message));

        return RestoreResult.Success(LocalizationService.Tr("Messages.RestoreCompletedSuccessfully"));
    }

    /// <summary>
    /// Scales inner phase percentage into an outer percentage range.
    /// </summary>
    /// <param name="inner">Inner progress percent in range 0..100.</param>
    /// <param name="outerStart">Start percent in outer range.</param>
    /// <param name="outerEnd">End percent in outer range.</param>
    /// <returns>Scaled percent value.</returns>
    private static int ScalePercent(int inner, int outerStart, int outerEnd)
        => outerStart + (int)Math.Round((outerEnd - outerStart) * (inner / 100.0));

    /// <summary>
    /// Validates destination connection fields based on selected database type.
    /// </summary>
    /// <param name="destination">Target connection definition.</param>
    /// <returns>Error message if invalid, otherwise null.</returns>
    private static string? ValidateDestination(ConnectionInfo destination)
    {
        if (string.IsNullOrWhiteSpace(destination.DbType))
            return LocalizationService.Tr("Errors.DestinationDbTypeRequired");

        // SQLite destinations need only a file path; server, port, credentials and database name
        // are checked only for other types.
        if (string.Equals(destination.DbType, "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(destination.SqlitePath))
                return LocalizationService.Tr("Errors.DestinationSqlitePathRequired");

            return null;
        }

        if (string.IsNullOrWhiteSpace(destination.Server))
            return LocalizationService.Tr("Errors.DestinationServerRequired");

        if (destination.Port <= 0)
            return LocalizationService.Tr("Errors.DestinationPortRequired");

        if (string.IsNullOrWhiteSpace(destination.Database))
            return LocalizationService.Tr("Errors.DestinationDatabaseNameRequired");

        if (string.IsNullOrWhiteSpace(destination.Username))
            return LocalizationService.Tr("Errors.DestinationUsernameRequired");

        // An empty password is rejected for every server destination.
        if (string.IsNullOrWhiteSpace(destination.Password))
            return LocalizationService.Tr("Errors.DestinationPasswordRequired");

        return null;
    }

    /// <summary>
    /// Checks whether the SQLite backup file contains any table rows.
    /// </summary>
    /// <param name="sqlitePath">Path to SQLite file.</param>
    /// <returns>True if at least one non-system table contains at least one row.</returns>
    private static async Task<bool> SqliteBackupHasDataAsync(string sqlitePath)
    {
        try
        {
            var tableNames = new List<string>();

            // Read-only mode keeps the check from creating or changing the backup file.
            await using Microsoft.Data.Sqlite.SqliteConnection connection = new($"Data Source={sqlitePath};Mode=ReadOnly;");
            await connection.OpenAsync();

            await using Microsoft.Data.Sqlite.SqliteCommand tablesCmd = connection.CreateCommand();
            // Tables named with the sqlite_ prefix are internal bookkeeping tables and are left
            // out, so they never count as data.
            tablesCmd.CommandText = @"
                    SELECT name
                    FROM sqlite_master
                    WHERE type = 'table'
                      AND name NOT LIKE 'sqlite_%';";

            await using (Microsoft.Data.Sqlite.SqliteDataReader reader = await tablesCmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    tableNames.Add(reader.GetString(0));
            }

            if (tableNames.Count == 0)
                return false;

            foreach (string tableName in tableNames)
            {
                // Doubling embedded quotes lets any table name be used as a quoted identifier.
                string escaped = tableName.Replace("\"", "\"\"");
                await using Microsoft.Data.Sqlite.SqliteCommand countCmd = connection.CreateCommand();
                // LIMIT 1 stops at the first row, so a large table costs no more to check than a
                // small one.
                countCmd.CommandText = $"SELECT 1 FROM \"{escaped}\" LIMIT 1;";
                object? value = await countCmd.ExecuteScalarAsync();
                // Stops at the first table with a row; tables that are empty return null from the
                // scalar call.
                if (value != null && value != DBNull.Value)
                    return true;
            }

            return false;
        }
        catch
        {
            // If the file is not a readable SQLite database, it is not valid for restore.
            return false;
        }
    }

    /// <summary>
    /// Applies destination-specific compatibility extensions if a handler exists.
    /// </summary>
    /// <param name="destination">Target connection definition.</param>
    /// <param name="reportProgress">Progress callback used by compatibility handlers.</param>
    /// <returns>Error message when compatibility cannot be ensured.</returns>
    private static Task<string?> EnsureDestinationCompatibilityAsync(ConnectionInfo destination, Func<string, int, Task> reportProgress)
    {
        IRestoreDestinationCompatibilityHandler? handler = DatabaseMigratorRegistry.RestoreCompatibilityHandlers
            .FirstOrDefault(x => x.CanHandleRestoreDestination(destination));

        // With no matching handler the destination counts as compatible and no error is returned.
        return handler?.EnsureRestoreCompatibilityAsync(destination, reportProgress) ?? Task.FromResult<string?>(null);
    }

}
