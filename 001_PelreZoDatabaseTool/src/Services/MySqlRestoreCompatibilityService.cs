/*
 * Before a restore into MySQL, checks that certain columns of a fixed set of tables have a
 * TEXT-family type, and converts any that don't to LONGTEXT. The public entry point reads
 * information_schema for the current database, matches each column against RequiredTextColumns,
 * alters the mismatches, then scans again to confirm. The scan and the ALTER step each open their
 * own connection from the same ConnectionInfo, so they share no connection state. Failures come
 * back as localized message strings rather than exceptions, and a null result means the restore
 * may proceed.
 */
using PelreZo.DatabaseTool.Models;
using MySqlConnector;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Provides MySQL-specific destination schema compatibility checks before restoring data
/// </summary>
internal static class MySqlRestoreCompatibilityService
{
    /// <summary>
    /// Known MySQL columns that must be TEXT-family when importing from SQL Server
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> RequiredTextColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        ["LibraryFile"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "OriginalMetadata",
            "FinalMetadata",
            "ExecutedNodes",
            "CustomVariables",
            "Additional",
            "Tags"
        },
        ["DbObject"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Data"
        },
        ["RevisionedObject"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RevisionData"
        },
        ["AuditLog"] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Parameters",
            "Changes"
        }
    };

    /// <summary>
    /// One column that failed the type check; IsNullable is kept so the ALTER can preserve the
    /// column's NULL or NOT NULL setting.
    /// </summary>
    private sealed record MySqlTextColumnIssue(string TableName, string ColumnName, string DataType, bool IsNullable);

    /// <summary>
    /// Ensures destination schema can hold SQL Server backup data before restore. Applies auto-fixes when needed.
    /// </summary>
    /// <param name="destination">Destination database connection information</param>
    /// <param name="reportProgress">Progress callback used while auto-fixing schema</param>
    /// <returns>Error message when restore should stop, otherwise null</returns>
    public static async Task<string?> EnsureDestinationCompatibilityAsync(ConnectionInfo destination, Func<string, int, Task> reportProgress)
    {
        // Non-MySQL destinations skip every check, and the comparison ignores case, so "mysql"
        // also matches.
        if (!string.Equals(destination.DbType, "MySql", StringComparison.OrdinalIgnoreCase))
            return null;

        List<MySqlTextColumnIssue> incompatibleBefore;
        // An unknown-database error returns null, so the restore goes ahead unchecked; any other
        // failure stops it with the exception message.
        try
        {
            incompatibleBefore = await GetIncompatibleTextColumnsAsync(destination);
        }
        catch (MySqlException ex) when (IsUnknownDatabase(ex))
        {
            // Database may not exist yet (first restore run)
            return null;
        }
        catch (Exception ex)
        {
            return LocalizationService.Tr("Errors.RestoreFailedWithMessage", ex.Message);
        }
        if (incompatibleBefore.Count == 0)
            return null;

        // Progress is reported only when at least one column needs altering.
        await reportProgress(
            LocalizationService.Tr("Progress.AdjustingMySqlDestinationSchemaForRestore"),
            5);

        var applyFixesError = await ApplyTextCompatibilityFixesAsync(destination, incompatibleBefore);
        if (applyFixesError != null)
            return applyFixesError;

        // The second scan confirms the ALTERs took effect; unlike the first scan, any failure
        // here, including a missing database, is returned as an error.
        List<MySqlTextColumnIssue> incompatibleAfter;
        try
        {
            incompatibleAfter = await GetIncompatibleTextColumnsAsync(destination);
        }
        catch (Exception ex)
        {
            return LocalizationService.Tr("Errors.UnableToAutoFixDestinationMySqlSchema", ex.Message);
        }

        if (incompatibleAfter.Count == 0)
            return null;

        // Example: if AuditLog.Changes (varchar) and DbObject.Data (blob) remain, they sort by
        // table and then column, ignoring case, giving "AuditLog.Changes (varchar), DbObject.Data
        // (blob)".
        var summary = string.Join(", ",
            incompatibleAfter
                .OrderBy(x => x.TableName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.ColumnName, StringComparer.OrdinalIgnoreCase)
                .Select(x => $"{x.TableName}.{x.ColumnName} ({x.DataType})"));

        return LocalizationService.Tr("Errors.DestinationMySqlSchemaNotCompatibleAfterAutoFix", summary);
    }

    /// <summary>
    /// Discovers destination TEXT columns which are incompatible for known core tables
    /// </summary>
    private static async Task<List<MySqlTextColumnIssue>> GetIncompatibleTextColumnsAsync(ConnectionInfo destination)
    {
        await using var connection = new MySqlConnection(BuildConnectionString(destination));
        await connection.OpenAsync();

        // database() limits rows to the schema named in the connection string; every column of
        // that schema is read and filtered in the loop below.
        const string query = @"
            SELECT table_name, column_name, data_type, is_nullable
            FROM information_schema.columns
            WHERE table_schema = database();";

        await using var cmd = new MySqlCommand(query, connection);
        await using var reader = await cmd.ExecuteReaderAsync();

        var incompatible = new List<MySqlTextColumnIssue>();
        while (await reader.ReadAsync())
        {
            var tableName = reader.GetString(0);
            var columnName = reader.GetString(1);
            var dataType = reader.GetString(2);
            // information_schema reports is_nullable as "YES" or "NO", so anything else counts as
            // not nullable.
            var isNullable = string.Equals(reader.GetString(3), "YES", StringComparison.OrdinalIgnoreCase);

            // Both the dictionary and its sets ignore case, so table and column names match
            // regardless of casing. Example: a LibraryFile.Tags column of type varchar passes both
            // lookups, fails IsTextType and is recorded; columns of unlisted tables are skipped.
            if (!RequiredTextColumns.TryGetValue(tableName, out var columns))
                continue;
            if (!columns.Contains(columnName))
                continue;
            if (IsTextType(dataType))
                continue;

            incompatible.Add(new MySqlTextColumnIssue(tableName, columnName, dataType, isNullable));
        }

        return incompatible;
    }

    /// <summary>
    /// Converts incompatible destination columns to LONGTEXT
    /// </summary>
    /// <returns>Error message when altering fails, otherwise null</returns>
    private static async Task<string?> ApplyTextCompatibilityFixesAsync(
        ConnectionInfo destination,
        List<MySqlTextColumnIssue> issues)
    {
        if (issues.Count == 0)
            return null;

        try
        {
            await using var connection = new MySqlConnection(BuildConnectionString(destination));
            await connection.OpenAsync();

            // Columns are altered one at a time on one connection; if one fails, earlier ALTERs
            // stay applied, the rest are skipped and the error message is returned.
            foreach (var issue in issues)
            {
                // Backticks inside a name are doubled before quoting, so the name cannot end the
                // quoted identifier early; for example a`b becomes `a``b`.
                var table = "`" + issue.TableName.Replace("`", "``") + "`";
                var column = "`" + issue.ColumnName.Replace("`", "``") + "`";
                var nullable = issue.IsNullable ? "NULL" : "NOT NULL";

                await using var cmd = connection.CreateCommand();
                cmd.CommandText = $"ALTER TABLE {table} MODIFY COLUMN {column} LONGTEXT {nullable};";
                // A timeout of 0 removes the command time limit, since rewriting a large table can
                // take long.
                cmd.CommandTimeout = 0;
                await cmd.ExecuteNonQueryAsync();
            }

            return null;
        }
        catch (Exception ex)
        {
            return LocalizationService.Tr("Errors.UnableToAutoFixDestinationMySqlSchema", ex.Message);
        }
    }

    /// <summary>
    /// The data type must equal one of the listed names, ignoring case; json counts as compatible,
    /// while types such as tinytext or varchar do not and get converted.
    /// </summary>
    private static bool IsTextType(string dataType)
    {
        if (string.IsNullOrWhiteSpace(dataType))
            return false;

        return dataType.Equals("text", StringComparison.OrdinalIgnoreCase)
               || dataType.Equals("mediumtext", StringComparison.OrdinalIgnoreCase)
               || dataType.Equals("longtext", StringComparison.OrdinalIgnoreCase)
               || dataType.Equals("json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches by error number first and falls back to the message text when the number differs.
    /// </summary>
    private static bool IsUnknownDatabase(MySqlException ex)
    {
        // MySqlConnector error for ER_BAD_DB_ERROR
        if (ex.Number == 1049)
            return true;

        return ex.Message.Contains("Unknown database", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildConnectionString(ConnectionInfo destination)
    {
        // A fresh connection string is built from the destination fields for each connection
        // opened by this class.
        var builder = new MySqlConnectionStringBuilder
        {
            Server = destination.Server,
            Port = (uint)destination.Port,
            UserID = destination.Username,
            Password = destination.Password,
            Database = destination.Database,
            AllowUserVariables = true
        };
        return builder.ConnectionString;
    }
}
