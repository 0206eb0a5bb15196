using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Npgsql;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Result of a migration operation
/// </summary>
sealed record MigrationResult(bool IsSuccess, string Message)
{
    /// <summary>
    /// Creates a success result
    /// </summary>
    /// <param name="message">Success message</param>
    /// <returns>A success migration result</returns>
    public static MigrationResult Success(string message) => 
        new(true, message);

    /// <summary>
    /// Creates a failure result
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>A failure migration result</returns>
    public static MigrationResult Failure(string message) => 
        new(false, message);
}
