namespace PelreZo.DatabaseTool.Services;

using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;

/// <summary>
/// Streams source rows directly into PostgreSQL using COPY for high-throughput migrations.
/// </summary>
internal sealed class PostgresTableMigrator : ITableDataMigrator
{
    /// <inheritdoc />
    public bool CanHandle(TableMigrationContext context)
    {
        return context.DestinationType == DatabaseType.Postgres && context.DestinationConnection is NpgsqlConnection;
    }

    /// <inheritdoc />
    public async Task<long> CopyAsync(TableMigrationContext context)
    {
        // Only the destination is checked against PostgreSQL; the source may be any supported
        // driver, and a mismatched connection object fails here rather than inside COPY.
        if (context.DestinationConnection is not NpgsqlConnection destinationConnection)
            throw new InvalidOperationException("Postgres migrator requires a PostgreSQL destination connection.");

        // Same-driver fast path: stream directly from the source reader into the destination COPY writer.
        if (context.SourceType == DatabaseType.Postgres && context.SourceConnection is NpgsqlConnection sourceConnection)
        {
            // Both ends are PostgreSQL, so one quoted table name and column list serve as both the
            // SELECT target and the COPY target.
            string sourcePgTable = DatabaseMigrationService.QuoteIdentifier(DatabaseType.Postgres, context.Table);
            string sourcePgColumns = string.Join(",", context.Columns.Select(c => DatabaseMigrationService.QuoteIdentifier(DatabaseType.Postgres, c)));
            return await CopyTableTextAsync(
                sourceConnection,
                destinationConnection,
                sourcePgTable,
                sourcePgColumns,
                context.Columns.Count,
                context.CommitBatchSize,
                context.RowProgress);
        }

        // Cross-driver path: the source is read with its own quoting rules, while the COPY
        // statement below uses PostgreSQL quoting.
        await using var sourceCmd = context.SourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {DatabaseMigrationService.QuoteIdentifier(context.SourceType, context.Table)};";
        // Zero disables the command timeout so long full-table reads are not cut off.
        sourceCmd.CommandTimeout = 0;

        // Best practice: destination schema is the authority on column types. Build a map of target column -> Postgres data_type
        var destinationColumnTypes = await DatabaseMigrationService.GetPostgresColumnTypesAsync(context.DestinationConnection, context.Table);

        // Names are quoted for the destination dialect, which can differ from the source quoting
        // used in the SELECT.
        string quotedTableDestination = DatabaseMigrationService.QuoteIdentifier(context.DestinationType, context.Table);
        string quotedColumnsDestination = string.Join(",", context.Columns.Select(c => DatabaseMigrationService.QuoteIdentifier(context.DestinationType, c)));

        // SequentialAccess streams wide rows; columns must then be read in ascending ordinal
        // order, which the copy loop does.
        await using var reader = await sourceCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
        // Columns are passed in context order and indexed by reader ordinal, so the SELECT *
        // result must list them in that same order.
        return await CopyTableTextAsync(
            reader,
            destinationConnection,
            quotedTableDestination,
            quotedColumnsDestination,
            context.Columns,
            context.CommitBatchSize,
            context.RowProgress,
            destinationColumnTypes);
    }

    /// <summary>
    /// Copies a table when source and destination are both PostgreSQL using the same column list.
    /// Rows are streamed from the source reader into a textual <c>COPY FROM STDIN</c> on the destination.
    /// </summary>
    /// <param name="sourceConnection">Open PostgreSQL source connection</param>
    /// <param name="destinationConnection">Open PostgreSQL destination connection</param>
    /// <param name="quotedTable">Properly quoted source/destination table name</param>
    /// <param name="quotedColumns">Comma-separated list of quoted column names</param>
    /// <param name="columnCount">Number of columns to stream</param>
    /// <param name="commitBatchSize">Number of rows per progress notification</param>
    /// <param name="rowProgress">Callback invoked with the count of rows since the last notification</param>
    /// <returns>Number of rows copied</returns>
    public static Task<long> CopyTableTextAsync(
        NpgsqlConnection sourceConnection,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        int columnCount,
        int commitBatchSize,
        Func<int, Task> rowProgress)
    {
        // Delegates to the connection-based copy path.
        return CopyTableBinaryAsync(
            sourceConnection,
            destinationConnection,
            quotedTable,
            quotedColumns,
            columnCount,
            commitBatchSize,
            rowProgress);
    }

    /// <summary>
    /// Streams an open source data reader into <c>COPY ... FROM STDIN</c> textual format.
    /// Column values are encoded manually so schema-specific type differences can be bridged before COPY.
    /// </summary>
    /// <param name="sourceReader">Open reader producing table rows</param>
    /// <param name="destinationConnection">Open PostgreSQL destination connection used for COPY</param>
    /// <param name="quotedTable">Quoted destination table name</param>
    /// <param name="quotedColumns">Quoted destination column list</param>
    /// <param name="columns">Destination column names in reader order</param>
    /// <param name="commitBatchSize">Rows per progress flush</param>
    /// <param name="rowProgress">Callback invoked with each progress batch</param>
    /// <param name="destinationColumnTypes">Destination column type metadata from PostgreSQL</param>
    /// <returns>Total rows copied</returns>
    public static Task<long> CopyTableTextAsync(
        DbDataReader sourceReader,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        IReadOnlyList<string> columns,
        int commitBatchSize,
        Func<int, Task> rowProgress,
        IReadOnlyDictionary<string, string> destinationColumnTypes)
    {
        // Delegates to the reader-based copy path on a pre-opened source reader.
        return CopyReaderTextAsync(
            sourceReader,
            destinationConnection,
            quotedTable,
            quotedColumns,
            columns,
            columns.Count,
            commitBatchSize,
            rowProgress,
            destinationColumnTypes);
    }

    /// <summary>
    /// Opens a <c>SELECT *</c> reader on the source PostgreSQL table and streams its rows into
    /// <c>COPY ... FROM STDIN</c> on the destination without any column-type conversion.
    /// </summary>
    /// <param name="sourceConnection">Open PostgreSQL source connection</param>
    /// <param name="destinationConnection">Open PostgreSQL destination connection</param>
    /// <param name="quotedTable">Quoted source/destination table name</param>
    /// <param name="quotedColumns">Comma-separated list of quoted column names (used only in the COPY SQL)</param>
    /// <param name="columnCount">Number of columns to stream</param>
    /// <param name="commitBatchSize">Number of rows per progress callback</param>
    /// <param name="rowProgress">Callback invoked with the count of rows written since the last notification</param>
    /// <returns>Total number of rows copied</returns>
    public static async Task<long> CopyTableBinaryAsync(
        NpgsqlConnection sourceConnection,
        NpgsqlConnection destinationConnection,
        string quotedTable,
        string quotedColumns,
        int columnCount,
        int commitBatchSize,
        Func<int, Task> rowProgress)
    {
        // SELECT * is mapped to the COPY column list purely by position, so the source table's
        // column order must match the column list for the first columnCount columns.
        using var sourceCmd = sourceConnection.CreateCommand();
        sourceCmd.CommandText = $"SELECT * FROM {quotedTable};";
        sourceCmd.CommandTimeout = 0;
        await using var sourceReader = await sourceCmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);

        // Null column lists and type maps turn off per-value conversion, because the loop tests
        // both for null.
        return await CopyReaderTextAsync(
            sourceReader,
            destinationConnection,
            quotedTable,
            quotedColumns,
            columns: null!,  // no column-type conversion needed for PG->PG, identical schemas
            columnCount,
            commitBatchSize,
            rowProgress,
            destinationColumnTypes: null!);
    }

    /// <summary>
    /// Streams an already-opened source <see cref="DbDataReader"/> into <c>COPY ... FROM STDIN</c>
    /// on the destination, converting values to the destination column types.
    /// </summary>
    /// <param name="sourceReader">Open reader producing the rows to copy</param>
    /// <param name="destinationConnection">Open PostgreSQL destination connection used for COPY</param>
    /// <param name="quotedTable">Quoted destination table name</param>
    /// <param name="quotedColumns">Quoted destination column list</param>
    /// <param name="columns">Destination column names in source-reader order</param>
    /// <param name="commitBatchSize">Rows per progress callback</param>
    /// <param name="rowProgress">Callback invoked with each progress batch size</param>
    /// <param name="destinationColumnTypes">Destination column type metadata used to convert source values</param>
    /// <returns>Total rows copied</returns>
    public static Task<long> CopyTableBinaryAsync(DbDataReader sourceReader, NpgsqlConnection destinationConnection,
        string quotedTable, string quotedColumns, IReadOnlyList<string> columns, int commitBatchSize, Func<int, Task> rowProgress,
        IReadOnlyDictionary<string, string> destinationColumnTypes)
    {
        // columns.Count sets how many reader ordinals are streamed per row; a reader with fewer
        // fields would throw when read.
        return CopyReaderTextAsync(
            sourceReader,
            destinationConnection,
            quotedTable,
            quotedColumns,
            columns,
            columns.Count,
            commitBatchSize,
            rowProgress,
            destinationColumnTypes);
    }

    /// <summary>
    /// Streams rows from an open source reader to <c>COPY ... FROM STDIN</c> in text format.
    /// Values are optionally converted to the destination column types, then encoded and escaped per field.
    /// </summary>
    /// <param name="sourceReader">Open reader producing table rows</param>
    /// <param name="destinationConnection">Open PostgreSQL destination connection used for COPY</param>
    /// <param name="quotedTable">Quoted destination table name</param>
    /// <param name="quotedColumns">Quoted destination column list</param>
    /// <param name="columns">Destination column names in reader order (for conversion); null when not needed</param>
    /// <param name="columnCount">Number of columns to stream</param>
    /// <param name="commitBatchSize">Rows per progress flush</param>
    /// <param name="rowProgress">Callback invoked with each progress batch</param>
    /// <param name="destinationColumnTypes">Destination column type metadata from PostgreSQL; null when not needed</param>
    /// <returns>Total rows copied</returns>
    private static async Task<long> CopyReaderTextAsync(DbDataReader sourceReader, NpgsqlConnection destinationConnection,
        string quotedTable, string quotedColumns, IReadOnlyList<string>? columns, int columnCount, int commitBatchSize,
        Func<int, Task> rowProgress, IReadOnlyDictionary<string, string>? destinationColumnTypes)
    {
        // No FORMAT option, so COPY uses its text defaults: tab-separated fields, newline-ended
        // rows and \N for NULL, which FormatCopyTextField and EscapeCopyTextField produce.
        string copyCommand = $"COPY {quotedTable} ({quotedColumns}) FROM STDIN";
        await using var importer = await destinationConnection.BeginTextImportAsync(copyCommand);

        long copied = 0;
        int pending = 0;

        // Rows are written into the open COPY stream as they are read, so memory stays at one row
        // regardless of table size.
        while (await sourceReader.ReadAsync())
        {
            var rowValues = new string[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                // IsDBNullAsync is checked before GetValue so a NULL becomes DBNull and then \N
                // rather than a driver-specific default.
                object value = await sourceReader.IsDBNullAsync(i)
                    ? DBNull.Value
                    : sourceReader.GetValue(i);
                // Conversion applies only when both the column names and the destination type map
                // are present.
                if (columns != null && destinationColumnTypes != null)
                    value = DatabaseMigrationService.ConvertPostgresValue(destinationColumnTypes, columns[i], value);

                rowValues[i] = FormatCopyTextField(value);
            }

            // One line per row; embedded tabs and newlines were escaped already, so the join
            // cannot split or merge fields.
            await importer.WriteLineAsync(string.Join('\t', rowValues));

            copied++;
            pending++;
            // Progress is reported in chunks; with commitBatchSize 1000 and 2500 rows, the
            // callback gets 1000, 1000, then 500 after the loop. A size of 0 or less reports after
            // every row.
            if (pending >= commitBatchSize)
            {
                await rowProgress(pending);
                pending = 0;
            }
        }

        // The stream is flushed before the last progress call; the COPY completes only when the
        // importer is disposed at method exit, so any server-side error surfaces then.
        await importer.FlushAsync();

        if (pending > 0)
            await rowProgress(pending);

        return copied;
    }

    /// <summary>
    /// Converts a typed .NET value to a PostgreSQL COPY text field.
    /// NULL is emitted as <c>\N</c>, byte arrays are emitted as hex bytea literals, other arrays as array literals,
    /// and all other values rely on culture-invariant <see cref="IFormattable"/> string conversion when available.
    /// </summary>
    /// <param name="value">.NET value read from the source driver</param>
    /// <param name="escape">False returns the text before COPY escaping, for an array element</param>
    /// <returns>Escaped COPY text field</returns>
    private static string FormatCopyTextField(object? value, bool escape = true)
    {
        // A CLR null and DBNull both map to COPY's NULL marker.
        if (value == null || value == DBNull.Value)
            return @"\N";

        string raw;
        switch (value)
        {
            case byte[] bytes:
                // Lowercase hex with a \x prefix is the bytea hex input form; for bytes 0xAB 0x01
                // the result is \xab01, whose backslash is doubled when escaped below.
                raw = @"\x" + Convert.ToHexString(bytes).ToLowerInvariant();
                break;
            case bool b:
                // t and f are PostgreSQL boolean literals and do not depend on culture.
                raw = b ? "t" : "f";
                break;
            case DateTime dt:
                // The round-trip format keeps full fractional seconds and, where the kind or
                // offset carries one, the zone suffix.
                raw = dt.ToString("O", CultureInfo.InvariantCulture);
                break;
            case DateTimeOffset dto:
                raw = dto.ToString("O", CultureInfo.InvariantCulture);
                break;
            case DateOnly date:
                raw = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                break;
            case TimeOnly time:
                // Seven fractional digits keep tick precision; for example 13:05:09.1234567.
                raw = time.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                break;
            case Guid guid:
                raw = guid.ToString();
                break;
            // The invariant culture keeps decimal points as '.' whatever the machine locale, for
            // example 1.5 rather than 1,5.
            case IFormattable formattable:
                raw = formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty;
                break;
            case Array array:
                raw = FormatArrayLiteral(array);
                break;
            default:
                raw = value.ToString() ?? string.Empty;
                break;
        }

        return escape ? EscapeCopyTextField(raw) : raw;
    }

    /// <summary>
    /// Builds a PostgreSQL array literal such as <c>{{"1","2"},{"3","4"}}</c>. Each element is
    /// formatted like a field of its own, then quoted with its backslashes and quotes escaped; a
    /// null element is written as NULL.
    /// </summary>
    /// <param name="array">Array value read from the source driver</param>
    /// <returns>Unescaped array literal</returns>
    private static string FormatArrayLiteral(Array array)
    {
        var items = array.Cast<object?>()
            .Select(item => item == null || item == DBNull.Value
                ? "NULL"
                : "\"" + FormatCopyTextField(item, escape: false).Replace(@"\", @"\\").Replace("\"", "\\\"") + "\"")
            .ToList();
        // The elements come in row-major order, so they are grouped from the last dimension outwards.
        for (int dimension = array.Rank - 1; dimension >= 0; dimension--)
            items = items.Chunk(Math.Max(1, array.GetLength(dimension))).Select(chunk => "{" + string.Join(",", chunk) + "}").ToList();

        return items.Count == 1 ? items[0] : "{}";
    }

    /// <summary>
    /// Applies PostgreSQL COPY text escaping so delimiters, escapes, and control characters are preserved.
    /// </summary>
    /// <param name="value">Raw text representation value</param>
    /// <returns>Escaped COPY-safe field content</returns>
    private static string EscapeCopyTextField(string value)
    {
        // The +8 leaves room for a few escapes before the builder has to grow.
        var sb = new System.Text.StringBuilder(value.Length + 8);
        foreach (char c in value)
        {
            switch (c)
            {
                // Backslash must be doubled first-class, since COPY text treats it as the escape
                // character; otherwise a value such as \N would read back as NULL.
                case '\\':
                    sb.Append(@"\\");
                    break;
                case '\t':
                    sb.Append(@"\t");
                    break;
                case '\n':
                    sb.Append(@"\n");
                    break;
                case '\r':
                    sb.Append(@"\r");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }
}
