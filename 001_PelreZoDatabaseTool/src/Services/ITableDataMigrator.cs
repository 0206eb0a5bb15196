namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Copies the rows of one table from a source to a destination connection.
/// </summary>
internal interface ITableDataMigrator
{
    /// <summary>
    /// Gets whether this migrator can copy the table of the given context.
    /// </summary>
    bool CanHandle(TableMigrationContext context);

    /// <summary>
    /// Copies the table and returns the number of rows copied.
    /// </summary>
    Task<long> CopyAsync(TableMigrationContext context);
}
