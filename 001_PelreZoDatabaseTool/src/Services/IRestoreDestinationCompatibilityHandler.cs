using PelreZo.DatabaseTool.Models;

namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Prepares a restore destination of one engine before a backup is restored into it.
/// </summary>
internal interface IRestoreDestinationCompatibilityHandler
{
    bool CanHandleRestoreDestination(ConnectionInfo destination);

    /// <summary>
    /// Makes the destination able to hold the backup; returns an error message, or null when the
    /// restore may go on.
    /// </summary>
    Task<string?> EnsureRestoreCompatibilityAsync(ConnectionInfo destination, Func<string, int, Task> reportProgress);
}
