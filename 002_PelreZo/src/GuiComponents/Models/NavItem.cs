namespace PelreZo.GuiComponents.Models;

/// <summary>
/// One entry of a sidebar navigation list
/// </summary>
public class NavItem
{
    /// <summary>
    /// Creates a navigation item
    /// </summary>
    /// <param name="route">The route passed to the navigate command</param>
    /// <param name="label">The text shown</param>
    /// <param name="icon">The icon name, e.g. "fa-solid fa-database"</param>
    /// <param name="iconColor">The icon colour</param>
    /// <param name="group">The group the item belongs to</param>
    /// <param name="showGroupHeader">Whether the group's name is shown above the item</param>
    public NavItem(string route, string label, string icon, string iconColor, string group, bool showGroupHeader)
    {
        Route = route;
        Label = label;
        Icon = icon;
        IconColor = iconColor;
        Group = group;
        ShowGroupHeader = showGroupHeader;
    }

    public string Route { get; }
    public string Label { get; }
    public string Icon { get; }
    public string IconColor { get; }
    public string Group { get; }
    public bool ShowGroupHeader { get; }

    /// <summary>
    /// The count shown in the item's badge; the badge is hidden at zero
    /// </summary>
    public int BadgeCount { get; set; }
    public bool HasBadge => BadgeCount > 0;
    public bool ShowWarning { get; set; }
}
