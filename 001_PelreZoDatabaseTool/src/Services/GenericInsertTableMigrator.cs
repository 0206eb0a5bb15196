using System.Data;
using System.Data.Common;
using System.Text;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Default migrator for providers without optimized bulk copy support.
/// </summary>
internal sealed class GenericInsertTableMigrator : ITableDataMigrator
{
    /// <summary>
    /// Accepts all context instances as fallback migrator.
    /// </summary>
    /// <param name="context">Table migration context.</param>
    /// <returns>True always.</returns>
    public bool CanHandle(TableMigrationContext context) => true;

    /// <summary>
    /// Copies one table using parameterized batched inserts.
    /// </summary>
    /// <param name="context">Table migration context.</param>
    /// <returns>Copied row count.</returns>
    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        await using DbCommand sourceCmd = context.SourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {DatabaseMigrationService.QuoteIdentifier(context.SourceType, context.Table)};";
        // Zero disables the command timeout, so large tables are not cut off midway.
        sourceCmd.CommandTimeout = 0;

        await using DbDataReader reader = await sourceCmd.ExecuteReaderAsync();

        Dictionary<string, string>? destinationColumnTypes = null;
        // Destination column types are fetched only for Postgres, where values are converted per
        // column before insert.
        if (context.DestinationType == DatabaseType.Postgres)
            destinationColumnTypes = await DatabaseMigrationService.GetPostgresColumnTypesAsync(context.DestinationConnection, context.Table);

        string destinationTable = DatabaseMigrationService.QuoteIdentifier(context.DestinationType, context.Table);
        string columns = string.Join(",", context.Columns.Select(c => DatabaseMigrationService.QuoteIdentifier(context.DestinationType, c)));
        // Build INSERT with parameter placeholders instead of inlining SQL literals on every row.
        var insertSql = new StringBuilder();
        insertSql.Append("INSERT INTO ")
            .Append(destinationTable)
            .Append(" (")
            .Append(columns)
            .Append(") VALUES (")
            .Append(string.Join(",", context.Columns.Select((_, i) => DatabaseMigrationService.ParameterName(context.DestinationType, i))))
            .Append(')');

        // The transaction is replaced after each batch, so insertCmd.Transaction must be
        // reassigned every time.
        DbTransaction destinationTransaction = await context.DestinationConnection.BeginTransactionAsync();
        await using DbCommand insertCmd = context.DestinationConnection.CreateCommand();
        insertCmd.Transaction = destinationTransaction;
        insertCmd.CommandText = insertSql.ToString();
        insertCmd.CommandTimeout = 0;

        // Create one parameter per column once, then reuse the same command for every row.
        for (int i = 0; i < context.Columns.Count; i++)
        {
            DbParameter p = insertCmd.CreateParameter();
            p.ParameterName = DatabaseMigrationService.ParameterName(context.DestinationType, i);
            p.Value = DBNull.Value;
            insertCmd.Parameters.Add(p);
        }

        // Postgres skips prepare. Prepare failures elsewhere are ignored and the insert runs
        // unprepared.
        if (context.DestinationType != DatabaseType.Postgres)
        {
            // Prepared commands reduce per-row SQL parsing/planning for non-Postgres providers.
            try
            {
                await insertCmd.PrepareAsync();
            }
            catch
            {
                // Keep running unprepared if provider/command does not support prepare.
            }
        }

        long copied = 0;
        int pendingSinceCommit = 0;
        var fields = new object?[context.Columns.Count];
        bool convertPostgresValues = context.DestinationType == DatabaseType.Postgres && destinationColumnTypes != null;

        while (await reader.ReadAsync())
        {
            // Read all values for the row once, update positional parameters, then execute.
            for (int i = 0; i < context.Columns.Count; i++)
            {
                // Columns are read by position, so the SELECT * order is taken to match the order
                // of context.Columns.
                object? value = await reader.IsDBNullAsync(i) ? DBNull.Value : reader.GetValue(i);

                if (convertPostgresValues)
                    value = DatabaseMigrationService.ConvertPostgresValue(destinationColumnTypes!, context.Columns[i], value);

                fields[i] = value;
            }

            for (int i = 0; i < context.Columns.Count; i++)
                insertCmd.Parameters[i].Value = fields[i];

            await insertCmd.ExecuteNonQueryAsync();
            copied++;
            pendingSinceCommit++;

            // Commit and notify progress in batches to avoid flooding UI updates and transaction overhead.
            if (pendingSinceCommit >= context.CommitBatchSize)
            {
                await destinationTransaction.CommitAsync();
                await destinationTransaction.DisposeAsync();
                destinationTransaction = await context.DestinationConnection.BeginTransactionAsync();
                insertCmd.Transaction = destinationTransaction;
                pendingSinceCommit = 0;
                // Progress is reported only after each commit, so the reported count never runs
                // ahead of committed rows.
                await context.RowProgress(context.CommitBatchSize);
            }
        }

        await destinationTransaction.CommitAsync();
        await destinationTransaction.DisposeAsync();

        // Reports the rows of the final partial batch. With an exact multiple of the batch size
        // the remainder is zero and nothing more is reported.
        int remainder = (int)(copied % context.CommitBatchSize);
        if (remainder > 0)
            await context.RowProgress(remainder);

        return copied;
    }
}
