/*
 * Copies a whole table between two SQL Server connections by reading every source row through a
 * sequential reader, collecting rows in an untyped DataTable buffer, and sending each full buffer
 * with SqlBulkCopy under a table lock and an internal transaction. Row counts build up per written
 * buffer and are passed to the progress callback once they reach CommitBatchSize, with a final
 * call for any remainder.
 */
namespace PelreZo.DatabaseTool.Services;

using System.Data;
using Microsoft.Data.SqlClient;

/// <summary>
/// Handles SQL Server to SQL Server transfers using native high-throughput bulk copy.
/// </summary>
internal sealed class SqlServerTableMigrator : ITableDataMigrator
{
    /// <inheritdoc />
    public bool CanHandle(TableMigrationContext context)
    {
        return context.SourceType == DatabaseType.SqlServer
               && context.DestinationType == DatabaseType.SqlServer
               && context.SourceConnection is SqlConnection
               && context.DestinationConnection is SqlConnection;
    }

    /// <inheritdoc />
    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        if (context.SourceConnection is not SqlConnection sourceConnection ||
            context.DestinationConnection is not SqlConnection destinationConnection)
        {
            throw new InvalidOperationException("SQL Server migrator requires SQL Server connections.");
        }

        // Use SQL Server quoting for source and destination (both SQL Server)
        var quotedTable = DatabaseMigrationService.QuoteIdentifier(DatabaseType.SqlServer, context.Table);
        await using var sourceCmd = sourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {quotedTable};";
        // A timeout of 0 removes the command time limit for long table scans.
        sourceCmd.CommandTimeout = 0;

        await using var reader = await sourceCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

        using var bulkCopy = new SqlBulkCopy(
            destinationConnection,
            SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.UseInternalTransaction,
            null)
        {
            DestinationTableName = quotedTable,
            BatchSize = context.BulkBatchSize,
            BulkCopyTimeout = 0
        };

        // Name-to-name mappings let the destination column order differ from the buffer's.
        foreach (var column in context.Columns)
        {
            bulkCopy.ColumnMappings.Add(column, column);
        }

        var tableBuffer = new DataTable();
        foreach (var column in context.Columns)
        {
            // Object-typed columns hold whatever the reader returns; type conversion is left to
            // the bulk copy.
            tableBuffer.Columns.Add(column, typeof(object));
        }

        long copied = 0;
        int pending = 0;

        while (await reader.ReadAsync())
        {
            var row = tableBuffer.NewRow();
            // Reader ordinal i fills buffer column i by position, so Columns must follow the
            // SELECT * column order.
            for (int i = 0; i < context.Columns.Count; i++)
            {
                row[i] = await reader.IsDBNullAsync(i) ? DBNull.Value : reader.GetValue(i);
            }

            tableBuffer.Rows.Add(row);

            if (tableBuffer.Rows.Count >= context.BulkBatchSize)
            {
                await bulkCopy.WriteToServerAsync(tableBuffer);
                copied += tableBuffer.Rows.Count;
                pending += tableBuffer.Rows.Count;
                tableBuffer.Clear();
                // With BulkBatchSize 1000 and CommitBatchSize 5000, progress is reported once
                // every five writes, as 5000.
                if (pending >= context.CommitBatchSize)
                {
                    await context.RowProgress(pending);
                    pending = 0;
                }
            }
        }

        // Rows left over after the last full buffer are written here.
        if (tableBuffer.Rows.Count > 0)
        {
            await bulkCopy.WriteToServerAsync(tableBuffer);
            copied += tableBuffer.Rows.Count;
            pending += tableBuffer.Rows.Count;
        }

        if (pending > 0)
            await context.RowProgress(pending);

        return copied;
    }
}
