/*
 * Keeps one shared instance of each table migrator and exposes them as the migrator list and as
 * the subset that adjusts restore destinations.
 */
namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Holds all available per-table migrator implementations.
/// </summary>
internal static class DatabaseMigratorRegistry
{
    /// <summary>
    /// GenericInsertTableMigrator accepts every context, so it stays last as the fallback.
    /// </summary>
    private static readonly ITableDataMigrator[] Migrators =
    [
        new PostgresTableMigrator(),
        new SqlServerTableMigrator(),
        new MySqlTableMigrator(),
        new GenericInsertTableMigrator()
    ];

    public static IReadOnlyList<ITableDataMigrator> TableMigrators => Migrators;

    /// <summary>
    /// Keeps array order, and the restore service uses the first handler that accepts the
    /// destination.
    /// </summary>
    public static IReadOnlyList<IRestoreDestinationCompatibilityHandler> RestoreCompatibilityHandlers
        => Migrators.OfType<IRestoreDestinationCompatibilityHandler>().ToArray();
}
