using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Immutable bundle of everything the inner-loop helpers need to migrate one table.
/// </summary>
/// <param name="SourceType">Source database engine.</param>
/// <param name="DestinationType">Destination database engine.</param>
/// <param name="SourceConnection">Open connection to the source database.</param>
/// <param name="DestinationConnection">Open connection to the destination database.</param>
/// <param name="Table">Table being migrated.</param>
/// <param name="Columns">Columns to copy (the transferable subset).</param>
/// <param name="CommitBatchSize">Rows per destination transaction commit.</param>
/// <param name="BulkBatchSize">Rows per native bulk-insert call (PostgreSQL COPY / SqlClient bulk).</param>
/// <param name="MySqlMaxInsertParameters">Upper bound on MySQL <c>?</c> placeholders per multi-value insert.</param>
/// <param name="RowProgress">Callback invoked with the running migrated row count.</param>
/// <param name="OnRowSkipped">Optional callback for rows skipped during a table's copy.</param>
internal sealed record TableMigrationContext(
    DatabaseType SourceType,
    DatabaseType DestinationType,
    DbConnection SourceConnection,
    DbConnection DestinationConnection,
    string Table,
    IReadOnlyList<string> Columns,
    int CommitBatchSize,
    int BulkBatchSize,
    int MySqlMaxInsertParameters,
    System.Func<int, Task> RowProgress,
    System.Action<string> OnRowSkipped);
