/*
 * Copies one table into MySQL and prepares MySQL restore destinations. CopyAsync reads every
 * source row through a plain SELECT, buffers the rows and writes them as parameterized multi-row
 * INSERTs inside transactions that are committed every CommitBatchSize rows. Each statement has
 * two limits: MySqlMaxInsertParameters divided by the column count, and the server's
 * max_allowed_packet less a fixed overhead, measured with a rough per-value byte estimate. A row
 * too large for any packet is passed to OnRowSkipped as a CSV line and left out. RowProgress gets
 * the number of rows committed since the last report, and the restore-destination methods hand
 * their work to MySqlRestoreCompatibilityService.
 */
namespace PelreZo.DatabaseTool.Services;

using System.Data.Common;
using System.Globalization;
using System.Text;
using MySqlConnector;
using PelreZo.DatabaseTool.Models;

/// <summary>
/// Copies rows into MySQL with parameterized multi-row inserts, and prepares MySQL restore
/// destinations.
/// </summary>
internal sealed class MySqlTableMigrator : ITableDataMigrator, IRestoreDestinationCompatibilityHandler
{
    /// <summary>
    /// Room kept in each packet for the statement text around the values.
    /// </summary>
    private const int PacketOverheadBytes = 1024;

    /// <inheritdoc />
    public bool CanHandle(TableMigrationContext context)
    {
        // Both checks are needed because CopyAsync uses the connection as a MySqlConnection for
        // its commands and transactions.
        return context.DestinationType == DatabaseType.MySql && context.DestinationConnection is MySqlConnection;
    }

    /// <inheritdoc />
    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        // Repeats the connection check from CanHandle, so a call that skipped CanHandle fails here
        // before any row is read.
        if (context.DestinationConnection is not MySqlConnection destinationConnection)
            throw new InvalidOperationException("MySQL migrator requires a MySQL destination connection.");

        // The packet limit is read once per table, and each statement must fit within it less
        // PacketOverheadBytes; for example, 4194304 leaves a budget of 4193280 bytes for the
        // values.
        long maxPacket;
        await using (var packetCmd = new MySqlCommand("SELECT @@max_allowed_packet;", destinationConnection))
            maxPacket = Convert.ToInt64(await packetCmd.ExecuteScalarAsync());
        long packetBudget = maxPacket - PacketOverheadBytes;

        // The source is quoted with the source engine's rules and the INSERT uses MySQL quoting
        // for the same table name; CommandTimeout 0 lets a long read run with no time limit.
        await using DbCommand sourceCmd = context.SourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {DatabaseMigrationService.QuoteIdentifier(context.SourceType, context.Table)};";
        sourceCmd.CommandTimeout = 0;
        await using DbDataReader reader = await sourceCmd.ExecuteReaderAsync();

        string insertPrefix = $"INSERT INTO {DatabaseMigrationService.QuoteIdentifier(DatabaseType.MySql, context.Table)} (" +
                              string.Join(",", context.Columns.Select(c => DatabaseMigrationService.QuoteIdentifier(DatabaseType.MySql, c))) +
                              ") VALUES ";
        // For example, a limit of 1000 parameters with 3 columns gives 333 rows per statement;
        // when there are more columns than the limit, Math.Max still allows one row per statement.
        int columnCount = context.Columns.Count;
        // One statement holds as many whole rows as fit under the parameter limit.
        int rowsPerStatement = Math.Max(1, context.MySqlMaxInsertParameters / columnCount);

        // These variables are shared with FlushAsync: the buffered rows, their estimated size, the
        // total copied, and the rows written since the last commit that have not been reported
        // yet.
        var pendingRows = new List<object?[]>();
        long pendingBytes = 0;
        long copied = 0;
        int sinceCommit = 0;
        // The transaction variable is replaced at each commit, and FlushAsync captures the
        // variable rather than the object, so it always inserts into the current transaction.
        MySqlTransaction transaction = await destinationConnection.BeginTransactionAsync();

        async Task FlushAsync()
        {
            // This runs when a statement is full and again before every commit, so an empty buffer
            // is a normal case.
            if (pendingRows.Count == 0)
                return;
            await InsertRowsAsync(destinationConnection, transaction, insertPrefix, pendingRows);
            // A row counts as copied once it is inserted, before its transaction commits.
            copied += pendingRows.Count;
            sinceCommit += pendingRows.Count;
            pendingRows.Clear();
            pendingBytes = 0;
        }

        while (await reader.ReadAsync())
        {
            var row = new object?[columnCount];
            long rowBytes = 0;
            for (int i = 0; i < columnCount; i++)
            {
                // Values are read by position, so the column order of the source's SELECT * must
                // match context.Columns; a null becomes DBNull.Value, which the parameter sends as
                // SQL NULL.
                row[i] = await reader.IsDBNullAsync(i) ? DBNull.Value : reader.GetValue(i);
                // For example, the ASCII string "abcde" adds 7, a null adds 4, and a 10-byte array
                // adds 22.
                rowBytes += EstimateBytes(row[i]);
            }

            // A row the server cannot take in one packet is logged instead of failing the copy.
            if (rowBytes > packetBudget)
            {
                // A skipped row is counted neither in the returned total nor in the progress
                // reports.
                context.OnRowSkipped?.Invoke(FormatSkippedRow(context.Table, rowBytes, maxPacket, row));
                continue;
            }

            // Flushing before adding keeps every statement under both limits; a single row has
            // already passed the budget check, so it always fits into the emptied buffer.
            if (pendingRows.Count >= rowsPerStatement || pendingBytes + rowBytes > packetBudget)
                await FlushAsync();

            pendingRows.Add(row);
            pendingBytes += rowBytes;

            // Buffered rows are counted too, so a commit happens once CommitBatchSize rows have
            // been taken since the last one. For example, with a batch size of 1000 and 300 rows
            // per statement, inserts happen at 300, 600 and 900, and the 1000th row triggers a
            // 100-row insert and the commit.
            if (sinceCommit + pendingRows.Count >= context.CommitBatchSize)
            {
                await FlushAsync();
                await transaction.CommitAsync();
                await transaction.DisposeAsync();
                // A new transaction is opened straight away, so later flushes always have one to
                // use.
                transaction = await destinationConnection.BeginTransactionAsync();
                // Progress is a delta: the rows committed since the previous report.
                await context.RowProgress(sinceCommit);
                sinceCommit = 0;
            }
        }

        // This writes the last partial statement and commits it; only the unreported remainder
        // goes to RowProgress, so the reported deltas add up to the rows copied.
        await FlushAsync();
        await transaction.CommitAsync();
        await transaction.DisposeAsync();
        if (sinceCommit > 0)
            await context.RowProgress(sinceCommit);

        // Rows skipped for their size are not part of this count.
        return copied;
    }

    /// <inheritdoc />
    public bool CanHandleRestoreDestination(ConnectionInfo destination)
        => string.Equals(destination.DbType, "MySql", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public Task<string?> EnsureRestoreCompatibilityAsync(ConnectionInfo destination, Func<string, int, Task> reportProgress)
        => MySqlRestoreCompatibilityService.EnsureDestinationCompatibilityAsync(destination, reportProgress);

    /// <summary>
    /// Builds one INSERT with a placeholder for each value; the parameter index runs across the
    /// whole statement, so 2 rows of 3 columns use indexes 0 to 2 and 3 to 5 in two parenthesized
    /// groups.
    /// </summary>
    private static async Task InsertRowsAsync(MySqlConnection connection, MySqlTransaction transaction, string insertPrefix, List<object?[]> rows)
    {
        // The command runs inside the caller's transaction, so its rows become permanent only at
        // the next commit in CopyAsync.
        await using var cmd = new MySqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = 0 };
        var sql = new StringBuilder(insertPrefix);
        int index = 0;
        for (int r = 0; r < rows.Count; r++)
        {
            sql.Append(r == 0 ? "(" : ",(");
            for (int c = 0; c < rows[r].Length; c++)
            {
                string name = DatabaseMigrationService.ParameterName(DatabaseType.MySql, index++);
                sql.Append(c == 0 ? name : "," + name);
                cmd.Parameters.AddWithValue(name, rows[r][c]);
            }
            sql.Append(')');
        }
        cmd.CommandText = sql.ToString();
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The size a value takes on the wire, near enough to keep a statement under the packet limit.
    /// </summary>
    private static long EstimateBytes(object? value) => value switch
    {
        null or DBNull => 4,
        string s => Encoding.UTF8.GetByteCount(s) + 2,
        byte[] b => b.Length * 2L + 2,
        _ => 32
    };

    /// <summary>
    /// One line of the skipped-rows log: Timestamp,Table,Reason,RowPreview
    /// </summary>
    private static string FormatSkippedRow(string table, long rowBytes, long maxPacket, object?[] row)
    {
        // Nulls show as NULL, byte arrays as their length (for example "<16 bytes>"), and other
        // values in the invariant culture; the preview is cut to 200 characters followed by "...".
        string preview = string.Join(" | ", row.Select(v => v is null or DBNull ? "NULL" : v is byte[] b ? $"<{b.Length} bytes>" : Convert.ToString(v, CultureInfo.InvariantCulture)));
        if (preview.Length > 200)
            preview = preview[..200] + "...";
        string reason = $"Row of about {rowBytes} bytes exceeds max_allowed_packet ({maxPacket} bytes)";
        // Every field is quoted through CsvField, and the timestamp is local time in the
        // round-trip "O" format.
        return string.Join(",", new[] { DateTime.Now.ToString("O", CultureInfo.InvariantCulture), table, reason, preview }.Select(CsvField));
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b" and
    /// commas inside a value stay in one field.
    /// </summary>
    private static string CsvField(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
