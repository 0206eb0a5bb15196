namespace PelreZo.GuiComponents.Models;

/// <summary>
/// Each member's number is set explicitly, so reordering members keeps their values.
/// </summary>
public enum ToastType
{
    /// <summary>
    /// Success
    /// </summary>
    Success = 0,
    /// <summary>
    /// Info
    /// </summary>
    Info = 1,
    /// <summary>
    /// Warning
    /// </summary>
    Warning = 2,
    /// <summary>
    /// Error
    /// </summary>
    Error = 3
}
