namespace PelreZo.DatabaseTool.Services;

/// <summary>
/// Result returned by backup operations.
/// </summary>
/// <param name="IsSuccess">True when the backup completed without errors.</param>
/// <param name="Message">User-facing backup result message.</param>
internal sealed record BackupResult(bool IsSuccess, string Message)
{
    /// <summary>
    /// Creates a successful backup result.
    /// </summary>
    /// <param name="message">Success message.</param>
    /// <returns>Successful backup result.</returns>
    public static BackupResult Success(string message) => new(true, message);

    /// <summary>
    /// Creates a failed backup result.
    /// </summary>
    /// <param name="message">Failure message.</param>
    /// <returns>Failed backup result.</returns>
    public static BackupResult Failure(string message) => new(false, message);
}
