/*
 * Copies the rows of a fixed set of tables from a source database to a destination database, where
 * each side can be SQLite, MySQL, PostgreSQL or SQL Server. MigrateAsync checks both connections
 * first. It then reads the required tables and columns from an embedded creation script and checks
 * them against the real schemas. Next it creates the destination or clears it after confirmation,
 * and copies each table in script order through a registered table migrator. Progress goes out
 * through a callback as a message and a percentage, and any skipped rows are gathered into a
 * CSV-style log file. The static helpers open connections, quote identifiers, read catalog
 * metadata and fit PostgreSQL values, and some of them are internal for use by the migrators.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using PelreZo.DatabaseTool.Helpers;
using PelreZo.DatabaseTool.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Each public call builds its connections from the ConnectionInfo it is given and disposes them
/// before returning, so an instance keeps no connection state between calls.
/// </summary>
internal sealed class DatabaseMigrationService
{
    /// <summary>
    /// Used only when the destination database does not exist yet, to create it before any rows are
    /// copied.
    /// </summary>
    private readonly DatabaseInitializationService _databaseInitializationService = new();

    /// <summary>
    /// These three limits are not read here; they are handed to the chosen table migrator through
    /// TableMigrationContext for each table.
    /// </summary>
    private const int CommitBatchSize = 2000;
    private const int BulkBatchSize = 10000;
    private const int MySqlMaxInsertParameters = 2000;

    /// <summary>
    /// Runs every check before writing anything, and returns a Failure result on the first problem
    /// it finds. Destination rows are deleted only after confirmReplace returns true. The progress
    /// values rise from 2 to 30 while preparing, from 30 to 95 while copying, then 99 if rows were
    /// skipped and 100 at the end. On success the message carries the number of rows actually
    /// copied, which is not the number of source rows.
    /// </summary>
    public async Task<MigrationResult> MigrateAsync(
        ConnectionInfo source,
        ConnectionInfo destination,
        Func<string, int, Task> reportProgress,
        Func<string, Task<bool>> confirmReplace)
    {
        var sourceValidationError = ValidateConnection(source, "source");
        if (sourceValidationError != null)
            return MigrationResult.Failure(sourceValidationError);

        var destinationValidationError = ValidateConnection(destination, "destination");
        if (destinationValidationError != null)
            return MigrationResult.Failure(destinationValidationError);

        // Stops a copy from a database onto itself, which would delete the source rows once
        // replacement was confirmed.
        if (AreSameConnection(source, destination))
            return MigrationResult.Failure(LocalizationService.Tr("Errors.SourceAndDestinationSameDatabase"));

        await reportProgress(LocalizationService.Tr("Progress.LoadingRequiredSchema"), 2);
        var dbType = ParseDbType(source.DbType);
        // The required list comes from the source type's script only, and the destination is
        // checked against the same table and column names.
        var requiredSchema = ParseRequiredSchema(dbType);
        if (requiredSchema.Count == 0)
            return MigrationResult.Failure(LocalizationService.Tr("Errors.UnableToParseRequiredTables"));

        await reportProgress(LocalizationService.Tr("Progress.ValidatingSourceDatabase"), 6);
        if (!await DatabaseExistsAsync(source))
            return MigrationResult.Failure(LocalizationService.Tr("Errors.SourceDatabaseDoesNotExist"));

        var sourceSchemaError = await ValidateSchemaAsync(source, requiredSchema, "Source");
        if (!sourceSchemaError.IsSuccess)
            return sourceSchemaError;

        await reportProgress(LocalizationService.Tr("Progress.CheckingSourceData"), 10);
        var requiredTables = requiredSchema.Select(x => x.TableName).ToList();
        if (!await DatabaseHasAnyDataAsync(source, requiredTables))
            return MigrationResult.Failure(LocalizationService.Tr("Errors.SourceDatabaseHasNoDataToCopy"));

        await reportProgress(LocalizationService.Tr("Progress.PreparingDestinationDatabase"), 14);
        bool destinationExists;
        try
        {
            // Any exception, such as a failed connection to the server, counts as "does not
            // exist", so the code then tries to create the database.
            destinationExists = await DatabaseExistsAsync(destination);
        }
        catch
        {
            destinationExists = false;
        }

        bool deleteDestinationDataBeforeCopy = false;

        if (!destinationExists)
        {
            await reportProgress(LocalizationService.Tr("Progress.DestinationMissingCreatingDatabase"), 18);
            // The callback passed as the last argument answers false to anything the creation step
            // asks.
            var createResult = await _databaseInitializationService.CreateDatabaseAsync(
                destination,
                reportProgress,
                _ => Task.FromResult(false));

            if (!createResult.IsSuccess)
            {
                return MigrationResult.Failure(LocalizationService.Tr("Errors.FailedToCreateDestinationDatabase", createResult.Message));
            }
        }
        else
        {
            // An existing destination must already have every required table and column, because
            // it is not created or altered here.
            var destinationSchemaError = await ValidateSchemaAsync(destination, requiredSchema, "Destination");
            if (!destinationSchemaError.IsSuccess)
            return destinationSchemaError;

            await reportProgress(LocalizationService.Tr("Progress.CheckingDestinationData"), 22);
            if (await DatabaseHasAnyDataAsync(destination, requiredTables))
            {
                // If the user declines, the method returns before any destination row is touched.
                var confirmed = await confirmReplace(LocalizationService.Tr("Messages.DestinationContainsDataReplacePrompt"));
                if (!confirmed)
                    return MigrationResult.Failure(LocalizationService.Tr("Errors.CopyCancelled"));

                deleteDestinationDataBeforeCopy = true;
            }
        }

        await reportProgress(LocalizationService.Tr("Progress.CalculatingCopySize"), 26);
        // The total is counted once, before copying, and is only the basis for the percentage;
        // rows added to the source during the copy are not in it.
        var totalRows = await CountTotalRowsAsync(source, requiredTables);
        if (totalRows <= 0)
            return MigrationResult.Failure(LocalizationService.Tr("Errors.SourceDatabaseNoRowsInRequiredTables"));

        await reportProgress(LocalizationService.Tr("Progress.StartingCopyRows", totalRows), 30);
        long processedRows = 0;
        long copiedRows = 0;
        long skippedRows = 0;
        // The header names the four CSV fields, and each line from onRowSkipped is appended
        // exactly as the migrator formats it.
        var skippedRowsLog = new StringBuilder();
        skippedRowsLog.AppendLine("Timestamp,Table,Reason,RowPreview");
        // Tables are cleared and filled one at a time in the order the script creates them. Each
        // table is deleted right before it is copied, not all of them up front.
        for (int i = 0; i < requiredSchema.Count; i++)
        {
            var table = requiredSchema[i].TableName;
            var tableRows = await CountRowsAsync(source, table);
            // Empty source tables are skipped, unless replacement was confirmed: then their
            // destination rows are still cleared below, so the destination mirrors the source.
            if (tableRows == 0 && !deleteDestinationDataBeforeCopy)
                continue;

            await reportProgress(LocalizationService.Tr("Progress.CopyingTableRows", table, tableRows), ToPercent(30, 95, processedRows, totalRows));
            if (deleteDestinationDataBeforeCopy)
            {
                await DeleteAllRowsAsync(destination, table);
                await reportProgress(LocalizationService.Tr("Progress.ClearedDestinationTable", table), ToPercent(30, 95, processedRows, totalRows));
            }

            // The progress callback adds each reported batch to the running count that is shared
            // across tables, so the percentage keeps rising over the whole copy and does not
            // restart for each table.
            var copied = await CopyTableAsync(source, destination, table, async rowDelta =>
            {
                processedRows += rowDelta;
                await reportProgress(LocalizationService.Tr("Progress.CopyingTableProcessed", table, processedRows, totalRows), ToPercent(30, 95, processedRows, totalRows));
            }, onRowSkipped: skipped =>
            {
                skippedRows++;
                skippedRowsLog.AppendLine(skipped);
            });
            copiedRows += copied;
            // Adds the rows that were counted in the source but not returned as copied. For
            // example, 500 counted and 498 copied adds 2, which keeps later percentages in step
            // with totalRows.
            processedRows += Math.Max(0, tableRows - copied);
        }

        if (skippedRows > 0)
        {
            // write a log of skipped rows to logs folder
            skippedRowsLog.AppendLine($"Totals,Copied={copiedRows},Skipped={skippedRows},Source={totalRows}");
            // The returned text is either the file path or a failure message, and it is shown to
            // the user either way.
            var logPath = WriteSkippedRowsLog(skippedRowsLog);
            await reportProgress($"Skipped {skippedRows:N0} oversized row(s). Log: {logPath}", 99);
        }

        await reportProgress(LocalizationService.Tr("Progress.CopyCompletedSuccessfully"), 100);

        return MigrationResult.Success(LocalizationService.Tr("Messages.CopyCompletedRowsProcessed", copiedRows));
    }

    /// <summary>
    /// Maps done/total onto the range start..end. For example, start 30, end 95, 500 of 2000 done
    /// gives a ratio of 0.25 and 65 × 0.25 = 16.25, which rounds to 16, so the result is 46. The
    /// ratio is clamped to 0..1, so overshooting never goes past end. When total is zero or less
    /// the result is end.
    /// </summary>
    private static int ToPercent(int start, int end, long done, long total)
    {
        if (total <= 0)
            return end;

        var ratio = Math.Clamp(done / (double)total, 0d, 1d);
        return start + (int)Math.Round((end - start) * ratio);
    }

    /// <summary>
    /// Returns the first missing field as a localized message, or null when the connection is
    /// complete. Any role other than "source" (case ignored) gets the destination messages.
    /// </summary>
    private static string? ValidateConnection(ConnectionInfo info, string role)
    {
        var isSource = string.Equals(role, "source", StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(info.DbType))
            return isSource ? LocalizationService.Tr("Errors.SourceDbTypeRequired") : LocalizationService.Tr("Errors.DestinationDbTypeRequired");

        // The type match here is case-sensitive. A SQLite connection needs only a path, and every
        // other type needs a server, a port from 1 to 65535, a database, a username and a
        // non-blank password.
        if (string.Equals(info.DbType, "Sqlite", StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(info.SqlitePath))
                return isSource ? LocalizationService.Tr("Errors.SourceSqlitePathRequired") : LocalizationService.Tr("Errors.DestinationSqlitePathRequired");

            return null;
        }

        if (string.IsNullOrWhiteSpace(info.Server))
            return isSource ? LocalizationService.Tr("Errors.SourceServerRequired") : LocalizationService.Tr("Errors.DestinationServerRequired");
        if (info.Port <= 0 || info.Port > 65535)
            return isSource ? LocalizationService.Tr("Errors.SourcePortRequiredValid") : LocalizationService.Tr("Errors.DestinationPortRequiredValid");
        if (string.IsNullOrWhiteSpace(info.Database))
            return isSource ? LocalizationService.Tr("Errors.SourceDatabaseNameRequired") : LocalizationService.Tr("Errors.DestinationDatabaseNameRequired");
        if (string.IsNullOrWhiteSpace(info.Username))
            return isSource ? LocalizationService.Tr("Errors.SourceUsernameRequired") : LocalizationService.Tr("Errors.DestinationUsernameRequired");
        if (string.IsNullOrWhiteSpace(info.Password))
            return isSource ? LocalizationService.Tr("Errors.SourcePasswordRequired") : LocalizationService.Tr("Errors.DestinationPasswordRequired");

        return null;
    }

    /// <summary>
    /// For SQLite, both paths are resolved to full paths against the current directory before
    /// comparing, so "data.db" and its absolute form count as the same file. Server types match on
    /// trimmed server, port, database and username, ignoring case. Passwords are not compared.
    /// </summary>
    private static bool AreSameConnection(ConnectionInfo source, ConnectionInfo destination)
    {
        if (!string.Equals(source.DbType, destination.DbType, StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.Equals(source.DbType, "Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            var sourcePath = Path.GetFullPath(source.SqlitePath ?? string.Empty);
            var destinationPath = Path.GetFullPath(destination.SqlitePath ?? string.Empty);
            return string.Equals(sourcePath, destinationPath, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(source.Server?.Trim(), destination.Server?.Trim(), StringComparison.OrdinalIgnoreCase)
               && source.Port == destination.Port
               && string.Equals(source.Database?.Trim(), destination.Database?.Trim(), StringComparison.OrdinalIgnoreCase)
               && string.Equals(source.Username?.Trim(), destination.Username?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the exact, case-sensitive names map to their types. Any other text, null included,
    /// falls back to Sqlite.
    /// </summary>
    private static DatabaseType ParseDbType(string dbType)
    {
        return dbType switch
        {
            "Sqlite" => DatabaseType.Sqlite,
            "MySql" => DatabaseType.MySql,
            "Postgres" => DatabaseType.Postgres,
            "SqlServer" => DatabaseType.SqlServer,
            _ => DatabaseType.Sqlite
        };
    }

    /// <summary>
    /// A SQLite database exists when its file exists. No connection is opened for it, because
    /// opening would not tell apart a missing file.
    /// </summary>
    private static async Task<bool> DatabaseExistsAsync(ConnectionInfo info)
    {
        switch (ParseDbType(info.DbType))
        {
            case DatabaseType.Sqlite:
            {
                if (string.IsNullOrWhiteSpace(info.SqlitePath))
                    return false;

                var sqlitePath = Path.GetFullPath(info.SqlitePath);
                return File.Exists(sqlitePath);
            }
            case DatabaseType.MySql:
                return await DatabaseExistsMySqlAsync(info);
            case DatabaseType.Postgres:
                return await DatabaseExistsPostgresAsync(info);
            case DatabaseType.SqlServer:
                return await DatabaseExistsSqlServerAsync(info);
            default:
                return false;
        }
    }

    private static async Task<bool> DatabaseExistsMySqlAsync(ConnectionInfo info)
    {
        // The connection goes to the server's system database, because the target database may not
        // exist yet and could not be opened.
        await using var connection = new MySqlConnection(BuildMySqlConnectionString(info, "mysql"));
        await connection.OpenAsync();

        await using var cmd = new MySqlCommand(
            "select schema_name from information_schema.schemata where schema_name = @name limit 1",
            connection);
        cmd.Parameters.AddWithValue("@name", info.Database);

        var exists = await cmd.ExecuteScalarAsync();
        // The query returns no row when the schema is absent, and ExecuteScalarAsync then gives
        // null.
        return exists != null && exists != DBNull.Value;
    }

    private static async Task<bool> DatabaseExistsPostgresAsync(ConnectionInfo info)
    {
        await using var connection = new NpgsqlConnection(BuildPostgresConnectionString(info, "postgres"));
        await connection.OpenAsync();

        await using var cmd = new NpgsqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM pg_database WHERE datname = @name) THEN 1 ELSE 0 END",
            connection);
        cmd.Parameters.AddWithValue("@name", info.Database);

        var exists = await cmd.ExecuteScalarAsync();
        // The CASE expression always yields one row holding 1 or 0, so only an exact 1 counts as
        // existing.
        return Convert.ToInt32(exists) == 1;
    }

    private static async Task<bool> DatabaseExistsSqlServerAsync(ConnectionInfo info)
    {
        // Connects through master for the same reason as the other servers: the named database may
        // be missing.
        await using var connection = new SqlConnection(BuildSqlServerConnectionString(info, "master"));
        await connection.OpenAsync();

        await using var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.databases WHERE name = @name) THEN 1 ELSE 0 END",
            connection);
        cmd.Parameters.AddWithValue("@name", info.Database);

        var exists = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(exists) == 1;
    }

    /// <summary>
    /// Returns a Failure naming the first missing table or column and otherwise succeeds with an
    /// empty message. Extra tables or columns in the database are allowed, and all names match
    /// without regard to case.
    /// </summary>
    private async Task<MigrationResult> ValidateSchemaAsync(ConnectionInfo info, List<TableSchema> requiredSchema, string label)
    {
        var actual = await ReadActualSchemaAsync(info);
        foreach (var required in requiredSchema)
        {
            if (!actual.TryGetValue(required.TableName, out var actualColumns))
                return MigrationResult.Failure(LocalizationService.Tr("Errors.DatabaseMissingRequiredTable", label, required.TableName));

            foreach (var column in required.Columns)
            {
                if (!actualColumns.Contains(column))
                    return MigrationResult.Failure(LocalizationService.Tr("Errors.DatabaseTableMissingRequiredColumn", label, required.TableName, column));
            }
        }

        return MigrationResult.Success(string.Empty);
    }

    /// <summary>
    /// Loads every table and its columns over a single connection into a dictionary that ignores
    /// case, so that "Users" in the script matches "users" in PostgreSQL.
    /// </summary>
    private static async Task<Dictionary<string, HashSet<string>>> ReadActualSchemaAsync(ConnectionInfo info)
    {
        var dbType = ParseDbType(info.DbType);
        var schema = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        await using var connection = await OpenDbConnectionAsync(info);
        var tables = await GetExistingTablesAsync(connection, dbType);

        foreach (var table in tables)
        {
            var columns = await GetTableColumnsAsync(connection, dbType, table);
            schema[table] = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        }

        return schema;
    }

    /// <summary>
    /// Stops at the first required table that has at least one row, so a database whose required
    /// tables are all empty returns false.
    /// </summary>
    private static async Task<bool> DatabaseHasAnyDataAsync(ConnectionInfo info, IEnumerable<string> requiredTables)
    {
        await using var connection = await OpenDbConnectionAsync(info);
        var dbType = ParseDbType(info.DbType);

        foreach (var table in requiredTables)
        {
            var count = await ExecuteScalarLongAsync(connection, $"SELECT COUNT(*) FROM {QuoteIdentifier(dbType, table)};");
            if (count > 0)
                return true;
        }

        return false;
    }

    private static async Task<long> CountTotalRowsAsync(ConnectionInfo info, IEnumerable<string> tables)
    {
        await using var connection = await OpenDbConnectionAsync(info);
        var dbType = ParseDbType(info.DbType);

        long total = 0;
        foreach (var table in tables)
        {
            total += await ExecuteScalarLongAsync(connection, $"SELECT COUNT(*) FROM {QuoteIdentifier(dbType, table)};");
        }

        return total;
    }

    /// <summary>
    /// Opens its own connection for each call; MigrateAsync calls it once per table.
    /// </summary>
    private static async Task<long> CountRowsAsync(ConnectionInfo info, string table)
    {
        await using var connection = await OpenDbConnectionAsync(info);
        var dbType = ParseDbType(info.DbType);
        return await ExecuteScalarLongAsync(connection, $"SELECT COUNT(*) FROM {QuoteIdentifier(dbType, table)};");
    }

    private static async Task DeleteAllRowsAsync(ConnectionInfo info, string table)
    {
        await using var connection = await OpenDbConnectionAsync(info);
        var dbType = ParseDbType(info.DbType);
        // ExecuteNonQueryAsync sets no timeout, so clearing a large table is not cut off partway
        // through.
        await ExecuteNonQueryAsync(connection, $"DELETE FROM {QuoteIdentifier(dbType, table)};");
    }

    /// <summary>
    /// Column names come from the source table, in its column order. A table with no columns copies
    /// nothing and returns 0. The first registered migrator whose CanHandle accepts the context
    /// does the copy. If none accepts it, LINQ's First throws InvalidOperationException. The
    /// returned count is rows written, not rows read.
    /// </summary>
    private static async Task<long> CopyTableAsync(
        ConnectionInfo source,
        ConnectionInfo destination,
        string table,
        Func<int, Task>? rowProgress = null,
        Action<string>? onRowSkipped = null)
    {
        var sourceType = ParseDbType(source.DbType);
        var destinationType = ParseDbType(destination.DbType);

        // Both connections stay open for the whole table copy and are disposed when the migrator
        // finishes or throws.
        await using var sourceConnection = await OpenDbConnectionAsync(source);
        await using var destinationConnection = await OpenDbConnectionAsync(destination);

        var columns = await GetTableColumnsAsync(sourceConnection, sourceType, table);
        if (columns.Count == 0)
            return 0;

        var context = new TableMigrationContext(
            sourceType,
            destinationType,
            sourceConnection,
            destinationConnection,
            table,
            columns,
            CommitBatchSize,
            BulkBatchSize,
            MySqlMaxInsertParameters,
            rowProgress,
            onRowSkipped);

        var migrator = DatabaseMigratorRegistry.TableMigrators.First(x => x.CanHandle(context));
        return await migrator.CopyAsync(context);
    }

    private static string WriteSkippedRowsLog(StringBuilder log)
    {
        try
        {
            var logsDir = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(logsDir);
            // The name holds the local time to the second, so two runs within the same second
            // write to the same file and the later one replaces it.
            var fileName = $"migration-skipped-rows-{DateTime.Now:yyyyMMdd-HHmmss}.log";
            var path = Path.Combine(logsDir, fileName);
            File.WriteAllText(path, log.ToString());
            return path;
        }
        catch (Exception ex)
        {
            return "unable to write log file (" + ex.Message + ")";
        }
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose. Missing names or paths
    /// turn into empty strings here; the real checks happen in ValidateConnection.
    /// </summary>
    private static async Task<DbConnection> OpenDbConnectionAsync(ConnectionInfo info)
    {
        var type = ParseDbType(info.DbType);
        DbConnection connection = type switch
        {
            DatabaseType.Sqlite => new SqliteConnection("Data Source=" + Path.GetFullPath(info.SqlitePath ?? string.Empty) + ";"),
            DatabaseType.MySql => new MySqlConnection(BuildMySqlConnectionString(info, info.Database ?? string.Empty)),
            DatabaseType.Postgres => new NpgsqlConnection(BuildPostgresConnectionString(info, info.Database ?? string.Empty)),
            DatabaseType.SqlServer => new SqlConnection(BuildSqlServerConnectionString(info, info.Database ?? string.Empty)),
            _ => throw new InvalidOperationException("Unsupported database type")
        };

        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// The scope differs by type. SQLite leaves out its internal sqlite_ tables, MySQL reads the
    /// connected database, PostgreSQL reads only the public schema, and SQL Server lists base
    /// tables in every schema.
    /// </summary>
    private static async Task<List<string>> GetExistingTablesAsync(DbConnection connection, DatabaseType dbType)
    {
        var sql = dbType switch
        {
            DatabaseType.Sqlite => "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%';",
            DatabaseType.MySql => "SELECT table_name FROM information_schema.tables WHERE table_schema = database();",
            DatabaseType.Postgres => "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public';",
            DatabaseType.SqlServer => "SELECT TABLE_NAME FROM information_schema.tables WHERE TABLE_TYPE = 'BASE TABLE';",
            _ => throw new ArgumentOutOfRangeException(nameof(dbType), dbType, null)
        };

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;

        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<string>();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));

        return result;
    }

    private static async Task<List<string>> GetTableColumnsAsync(DbConnection connection, DatabaseType dbType, string table)
    {
        switch (dbType)
        {
            case DatabaseType.Sqlite:
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = $"PRAGMA table_info({QuoteIdentifier(dbType, table)});";
                await using var reader = await cmd.ExecuteReaderAsync();
                var result = new List<string>();
                while (await reader.ReadAsync())
                    result.Add(reader.GetString(1));
                return result;
            }
            case DatabaseType.MySql:
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_schema = database() AND table_name = @name ORDER BY ordinal_position;";
                var p = cmd.CreateParameter();
                p.ParameterName = "@name";
                p.Value = table;
                cmd.Parameters.Add(p);
                return await ReadSingleColumnStringsAsync(cmd);
            }
            case DatabaseType.Postgres:
            {
                await using var cmd = connection.CreateCommand();
                cmd.CommandText = "SELECT column_name FROM information_schema.columns WHERE table_schema = 'public' AND table_name = @name ORDER BY ordinal_position;";
                var p = cmd.CreateParameter();
                p.ParameterName = "@name";
                p.Value = table;
                cmd.Parameters.Add(p);
                return await ReadSingleColumnStringsAsync(cmd);
            }
            case DatabaseType.SqlServer:
            {
                await using var cmd = connection.CreateCommand();
                // Only the table name is filtered here, with no schema, unlike the MySQL and
                // PostgreSQL queries.
                cmd.CommandText = "SELECT COLUMN_NAME FROM information_schema.columns WHERE TABLE_NAME = @name ORDER BY ORDINAL_POSITION;";
                var p = cmd.CreateParameter();
                p.ParameterName = "@name";
                p.Value = table;
                cmd.Parameters.Add(p);
                return await ReadSingleColumnStringsAsync(cmd);
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(dbType), dbType, null);
        }
    }

    private static async Task<List<string>> ReadSingleColumnStringsAsync(DbCommand cmd)
    {
        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new List<string>();
        while (await reader.ReadAsync())
            result.Add(reader.GetString(0));

        return result;
    }

    /// <summary>
    /// Maps each column of a public-schema table to its udt_name, such as "uuid", "timestamptz" or
    /// "bool". Lookups ignore case, which matches the map that ConvertPostgresValue takes.
    /// </summary>
    internal static async Task<Dictionary<string, string>> GetPostgresColumnTypesAsync(DbConnection connection, string table)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT column_name, udt_name
            FROM information_schema.columns
            WHERE table_schema = 'public' AND table_name = @name
            ORDER BY ordinal_position;";

        var p = cmd.CreateParameter();
        p.ParameterName = "@name";
        p.Value = table;
        cmd.Parameters.Add(p);

        await using var reader = await cmd.ExecuteReaderAsync();
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync())
            result[reader.GetString(0)] = reader.GetString(1);

        return result;
    }

    /// <summary>
    /// Fits a value read from another database to the PostgreSQL column type. Null, DBNull, columns
    /// not in the map, and text that cannot be parsed are all returned unchanged. Only uuid, the
    /// date and time types, and bool are converted.
    /// </summary>
    internal static object? ConvertPostgresValue(IReadOnlyDictionary<string, string> columnTypes, string columnName, object? value)
    {
        if (value == null || value == DBNull.Value)
            return value;

        if (!columnTypes.TryGetValue(columnName, out var pgType))
            return value;

        if (pgType.Equals("uuid", StringComparison.OrdinalIgnoreCase))
        {
            if (value is Guid)
                return value;

            // A 16-byte array goes through the Guid(byte[]) constructor, which reads the first
            // three groups in little-endian order.
            if (value is byte[] raw && raw.Length == 16)
                return new Guid(raw);

            if (Guid.TryParse(value as string ?? value.ToString(), out var g))
                return g;

            return value;
        }

        if (pgType.Equals("timestamp", StringComparison.OrdinalIgnoreCase)
            || pgType.Equals("timestamptz", StringComparison.OrdinalIgnoreCase)
            || pgType.Equals("date", StringComparison.OrdinalIgnoreCase)
            || pgType.Equals("time", StringComparison.OrdinalIgnoreCase))
        {
            // Date and time columns take these as they are; timestamps are fitted to the column.
            if (value is DateTime or DateTimeOffset)
                return pgType.StartsWith("timestamp", StringComparison.OrdinalIgnoreCase)
                    ? ToPostgresTimestamp(pgType, value is DateTimeOffset offsetValue ? offsetValue.UtcDateTime : (DateTime)value)
                    : value;

            // Text and other values are parsed from their string form using the invariant culture.
            var text = value as string ?? value.ToString();
            if (string.IsNullOrWhiteSpace(text))
                return value;

            if (pgType.Equals("date", StringComparison.OrdinalIgnoreCase)
                && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var dt))
            {
                // Date columns keep only the calendar day, so a text with a time of day becomes
                // midnight of that day.
                return dt.Date;
            }

            if (pgType.Equals("time", StringComparison.OrdinalIgnoreCase)
                && TimeOnly.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var t))
            {
                // Time columns become TimeOnly. If the text does not parse as a time, the general
                // parse below is tried next.
                return t;
            }

            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowLeadingWhite |
                                                                                              System.Globalization.DateTimeStyles.AllowTrailingWhite |
                                                                                              System.Globalization.DateTimeStyles.AllowInnerWhite |
                                                                                              System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
            {
                // A text with an offset parses to local time, one with Z to UTC, one without a
                // zone to Unspecified.
                if (pgType.StartsWith("timestamp", StringComparison.OrdinalIgnoreCase))
                    return ToPostgresTimestamp(pgType, parsed);

                // For date or time columns whose specific parse failed, a DateTime that parses is
                // returned whole, with its time and kind kept.
                return parsed;
            }
        }

        if (pgType.Equals("bool", StringComparison.OrdinalIgnoreCase)
            || pgType.Equals("boolean", StringComparison.OrdinalIgnoreCase))
        {
            if (value is bool)
                return value;

            // Values that are not bool are compared by their text. bool.TryParse accepts "true"
            // and "false" in any case, then "1" and "0" are tried, and any other text, such as
            // "yes", falls through unchanged.
            var text = value as string ?? value.ToString();
            if (bool.TryParse(text, out var parsedBool))
                return parsedBool;

            if (string.Equals(text, "1", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(text, "0", StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return value;
    }

    /// <summary>
    /// timestamptz takes a Utc value and timestamp an Unspecified one. A value without a zone is
    /// taken as UTC, and a local one is converted to UTC, so the stored time does not depend on
    /// the machine's or the server's time zone.
    /// </summary>
    private static DateTime ToPostgresTimestamp(string pgType, DateTime value)
    {
        // Utc and Unspecified values keep their clock time and are marked Utc. A Local value is
        // shifted, so 14:00 on a machine at UTC+2 becomes 12:00. Plain timestamp then drops the
        // kind but keeps that UTC clock.
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return pgType.Equals("timestamptz", StringComparison.OrdinalIgnoreCase) ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Unspecified);
    }

    private static async Task<long> ExecuteScalarLongAsync(DbConnection connection, string sql)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var result = await cmd.ExecuteScalarAsync();
        // Convert.ToInt64 widens whichever integer type the provider returns for COUNT(*), and a
        // null result counts as 0.
        return Convert.ToInt64(result ?? 0L);
    }

    private static async Task ExecuteNonQueryAsync(DbConnection connection, string sql)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        // A CommandTimeout of 0 means the command waits with no limit.
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Wraps the name in the type's quote characters, so Users becomes `Users` for MySQL, [Users]
    /// for SQL Server, and "Users" for SQLite and PostgreSQL. The name itself is used as it stands.
    /// </summary>
    internal static string QuoteIdentifier(DatabaseType dbType, string value)
    {
        return dbType switch
        {
            DatabaseType.MySql => $"`{value}`",
            DatabaseType.SqlServer => $"[{value}]",
            _ => $"\"{value}\""
        };
    }

    internal static string ParameterName(DatabaseType dbType, int index)
    {
        return dbType switch
        {
            DatabaseType.SqlServer => $"@p{index}",
            DatabaseType.MySql => $"@p{index}",
            DatabaseType.Postgres => $"@p{index}",
            DatabaseType.Sqlite => $"@p{index}",
            _ => $"@p{index}"
        };
    }

    private static string BuildMySqlConnectionString(ConnectionInfo connection, string database)
    {
        // The port was already checked to be in 1..65535, so the cast to uint cannot wrap.
        // AllowUserVariables lets SQL that uses @variables run, so such names are not taken as
        // missing parameters.
        return new MySqlConnectionStringBuilder
        {
            Server = connection.Server,
            Port = (uint)connection.Port,
            UserID = connection.Username,
            Password = connection.Password,
            Database = database,
            AllowUserVariables = true
        }.ConnectionString;
    }

    private static string BuildPostgresConnectionString(ConnectionInfo connection, string database)
    {
        return new NpgsqlConnectionStringBuilder
        {
            Host = connection.Server,
            Port = connection.Port,
            Username = connection.Username,
            Password = connection.Password,
            Database = database
        }.ConnectionString;
    }

    private static string BuildSqlServerConnectionString(ConnectionInfo connection, string database)
    {
        return new SqlConnectionStringBuilder
        {
            DataSource = $"{connection.Server},{connection.Port}",
            InitialCatalog = database,
            UserID = connection.Username,
            Password = connection.Password,
            TrustServerCertificate = true
        }.ConnectionString;
    }

    /// <summary>
    /// Reads the embedded script and keeps each CREATE TABLE that has a name and at least one
    /// column, in script order; that order later sets the copy order. An empty script gives an
    /// empty list, which MigrateAsync reports as a parse failure.
    /// </summary>
    private static List<TableSchema> ParseRequiredSchema(DatabaseType databaseType)
    {
        var sql = GetTablesSqlScript(databaseType);
        if (string.IsNullOrWhiteSpace(sql))
            return new List<TableSchema>();

        var schema = new List<TableSchema>();
        // Singleline lets ".*?" span lines, and its lazy match ends the body at the first ")" that
        // is followed by optional space and ";". For example, "CREATE TABLE IF NOT EXISTS [Users]
        // (\n Id INT,\n Name TEXT\n);" gives the table Users with the body " Id INT, Name TEXT"
        // across its lines.
        var regex = new Regex(
            @"CREATE\s+TABLE(?:\s+IF\s+NOT\s+EXISTS)?\s+([`""\[]?[A-Za-z0-9_]+[`""\]]?)\s*\((.*?)\)\s*;",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        foreach (Match match in regex.Matches(sql))
        {
            var tableName = UnquoteIdentifier(match.Groups[1].Value.Trim());
            var columnsBlock = match.Groups[2].Value;
            var columns = ParseColumns(columnsBlock);

            if (!string.IsNullOrWhiteSpace(tableName) && columns.Count > 0)
                schema.Add(new TableSchema(tableName, columns));
        }

        return schema;
    }

    /// <summary>
    /// Reads one column per line, taking only the first word after trimming and dropping the
    /// trailing comma. Each column definition must therefore start its own line, and "Name TEXT,
    /// Age INT" on one line yields only Name.
    /// </summary>
    private static List<string> ParseColumns(string columnBlock)
    {
        var result = new List<string>();
        var lines = columnBlock.Replace("\r", string.Empty).Split('\n');
        foreach (var lineRaw in lines)
        {
            var line = lineRaw.Trim();
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("--"))
                continue;

            line = line.TrimEnd(',').Trim();

            // Lines that begin with table-level clauses are skipped. "KEY " needs its space so
            // that a column named, say, KeyValue is still kept.
            if (line.StartsWith("PRIMARY KEY", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("CONSTRAINT", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("UNIQUE", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("FOREIGN KEY", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("CHECK", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("INDEX", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("KEY ", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var first = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(first))
                continue;

            var columnName = UnquoteIdentifier(first);
            if (!string.IsNullOrWhiteSpace(columnName))
                result.Add(columnName);
        }

        return result;
    }

    private static string UnquoteIdentifier(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return token;

        token = token.Trim();

        // The length check keeps a lone quote character from being cut to nothing; a one-character
        // token is returned as it is.
        if (token.StartsWith('"') && token.EndsWith('"') && token.Length >= 2)
            return token.Substring(1, token.Length - 2);

        if (token.StartsWith('`') && token.EndsWith('`') && token.Length >= 2)
            return token.Substring(1, token.Length - 2);

        if (token.StartsWith('[') && token.EndsWith(']') && token.Length >= 2)
            return token.Substring(1, token.Length - 2);

        return token;
    }

    private static string GetTablesSqlScript(DatabaseType databaseType)
    {
        var dbType = databaseType switch
        {
            DatabaseType.Sqlite => "Sqlite",
            DatabaseType.MySql => "MySql",
            DatabaseType.Postgres => "Postgres",
            DatabaseType.SqlServer => "SqlServer",
            _ => throw new ArgumentOutOfRangeException(nameof(databaseType), databaseType, null)
        };

        // The resource name follows the type, as in "Scripts.Postgres.Tables.sql".
        return EmbeddedResourceReader.GetString($"Scripts.{dbType}.Tables.sql");
    }

    /// <summary>
    /// Holds the required column names of one table as parsed from the script; ValidateSchemaAsync
    /// checks them by name only, with no types.
    /// </summary>
    private sealed record TableSchema(string TableName, List<string> Columns);
}
