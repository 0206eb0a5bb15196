using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Npgsql;
using MySqlConnector;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Result of a restore operation
/// </summary>
sealed record RestoreResult(bool IsSuccess, string Message)
{
    /// <summary>
    /// Creates a success result
    /// </summary>
    /// <param name="message">Success message</param>
    /// <returns>A success restore result</returns>
    public static RestoreResult Success(string message) => 
        new(true, message);

    /// <summary>
    /// Creates a failure result
    /// </summary>
    /// <param name="message">Error message</param>
    /// <returns>A failure restore result</returns>
    public static RestoreResult Failure(string message) => 
        new(false, message);
}
