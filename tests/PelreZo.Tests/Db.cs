/*
 * Opens connections to the test databases for each engine and runs parameterized SQL on them,
 * apart from the services under test. OpenAsync picks the provider from DbType. ExecAsync and
 * QueryAsync build their commands through Command with positional @p parameters, and QueryAsync
 * returns each row as an object array with NULL as null. DropAsync and TablesAsync build on these
 * to reset a database and list its tables.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;
using PelreZo.DatabaseTool.Models;

namespace PelreZo.Tests;

/// <summary>
/// Direct access to the test databases, to set them up and to look at what the services wrote.
/// </summary>
internal static class Db
{
    public static async Task<DbConnection> OpenAsync(ConnectionInfo info, string? database = null)
    {
        // Pooling is off so no connection stays open after disposal, which lets SQLite files be
        // deleted and server databases be dropped. The database argument overrides info.Database
        // so a system database can be used; SQLite ignores it.
        DbConnection connection = info.DbType switch
        {
            "Sqlite" => new SqliteConnection($"Data Source={info.SqlitePath};Pooling=False"),
            "MySql" => new MySqlConnection(new MySqlConnectionStringBuilder
            {
                Server = info.Server, Port = (uint)info.Port, UserID = info.Username, Password = info.Password,
                Database = database ?? info.Database, Pooling = false
            }.ConnectionString),
            _ => new NpgsqlConnection(new NpgsqlConnectionStringBuilder
            {
                Host = info.Server, Port = info.Port, Username = info.Username, Password = info.Password,
                Database = database ?? info.Database, Pooling = false
            }.ConnectionString)
        };
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Removes a test database (or file), so that a test starts from nothing.
    /// </summary>
    public static async Task DropAsync(ConnectionInfo info)
    {
        if (info.DbType == "Sqlite")
        {
            // Pools are cleared before the delete. File.Delete does nothing when the file is
            // missing.
            SqliteConnection.ClearAllPools();
            File.Delete(info.SqlitePath);
            return;
        }
        // The services may leave pooled sessions open, so pools are cleared before the drop. The
        // connection goes to the system database because the target may not exist, and WITH
        // (FORCE) ends any remaining PostgreSQL sessions.
        MySqlConnection.ClearAllPools();
        NpgsqlConnection.ClearAllPools();
        await using var connection = await OpenAsync(info, info.DbType == "MySql" ? "mysql" : "postgres");
        await ExecAsync(connection, info.DbType == "MySql"
            ? $"DROP DATABASE IF EXISTS `{info.Database}`"
            : $"DROP DATABASE IF EXISTS \"{info.Database}\" WITH (FORCE)");
    }

    public static async Task<List<string>> TablesAsync(ConnectionInfo info)
    {
        await using var connection = await OpenAsync(info);
        // Each query lists only the current database's tables, sorted by name, so results can be
        // compared across engines.
        var sql = info.DbType switch
        {
            "Sqlite" => "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name",
            "MySql" => "SELECT table_name FROM information_schema.tables WHERE table_schema = database() ORDER BY table_name",
            _ => "SELECT table_name FROM information_schema.tables WHERE table_schema = 'public' ORDER BY table_name"
        };
        return (await QueryAsync(connection, sql)).Select(r => (string)r[0]!).ToList();
    }

    public static async Task<int> ExecAsync(DbConnection connection, string sql, params object?[] values)
    {
        await using var cmd = Command(connection, sql, values);
        return await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<List<object?[]>> QueryAsync(DbConnection connection, string sql, params object?[] values)
    {
        await using var cmd = Command(connection, sql, values);
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<object?[]>();
        while (await reader.ReadAsync())
        {
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
                row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Backticks for MySQL, double quotes for SQLite and PostgreSQL. The name is inserted as it is,
    /// without escaping.
    /// </summary>
    public static string Quote(ConnectionInfo info, string name) => info.DbType == "MySql" ? $"`{name}`" : $"\"{name}\"";

    /// <summary>
    /// Values are passed as parameters @p0, @p1, ...
    /// </summary>
    private static DbCommand Command(DbConnection connection, string sql, object?[] values)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < values.Length; i++)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = "@p" + i;
            // A null value is sent as DBNull.Value, the form ADO.NET providers use for SQL NULL.
            p.Value = values[i] ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
        return cmd;
    }
}
