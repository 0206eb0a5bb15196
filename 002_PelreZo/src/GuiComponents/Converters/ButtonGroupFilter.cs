/*
 * Turns a list of buttons into those whose Group matches the converter parameter, which lets one
 * bound list be split into separate groups.
 */
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using PelreZo.GuiComponents.Models;

namespace PelreZo.GuiComponents.Converters;

/// <summary>
/// Gives the buttons of a list whose group is the converter parameter
/// </summary>
public class ButtonGroupFilter : IValueConverter
{
    public static readonly ButtonGroupFilter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Anything that isn't a sequence gives an empty array.
        if (value is not IEnumerable buttons)
            return Array.Empty<ListButton>();
        // With no parameter the group is null, so buttons that keep the default empty group don't
        // match.
        var group = parameter?.ToString();
        return buttons.OfType<ListButton>().Where(x => x.Group == group).ToList();
    }

    /// <summary>
    /// The filter works one way only.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
