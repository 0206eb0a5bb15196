/*
 * Holds a database-creation outcome as a success flag plus message, built via two factories.
 */
namespace PelreZo.DatabaseTool.Services;

internal sealed record CreateDatabaseResult(bool IsSuccess, string Message)
{
    public static CreateDatabaseResult Success(string message) => new(true, message);
    public static CreateDatabaseResult Failure(string message) => new(false, message);
}
