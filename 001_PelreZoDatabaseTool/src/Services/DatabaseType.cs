namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// The database engines the services work with; the names match ConnectionInfo.DbType and the
/// schema script folders.
/// </summary>
internal enum DatabaseType
{
    Sqlite,
    MySql,
    Postgres,
    SqlServer
}
