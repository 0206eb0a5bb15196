namespace PelreZo.GuiComponents.Models;

/// <summary>
/// A button of a ButtonsBar: shown in its group, enabled by the selection it requires, and
/// running its action with the selected items
/// </summary>
public class ListButton
{
    public string Label { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;

    /// <summary>
    /// The group the button is shown in: "folder", "edit" or "actions"
    /// </summary>
    public string Group { get; set; } = string.Empty;

    public SelectionRequirement SelectionRequirement { get; set; }
    public Action<List<object>>? Action { get; set; }
}
