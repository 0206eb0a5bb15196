using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using PelreZo.GuiComponents.Models;

namespace PelreZo.GuiComponents.Converters;

/// <summary>
/// Enables a button by the selection it requires. Values: the button, the selected count and the
/// selected items.
/// </summary>
public class ButtonEnableConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count == 0 || values[0] is not ListButton button)
            return false;

        int count = values.Count > 1 && values[1] is int c ? c
            : values.Count > 2 && values[2] is ICollection items ? items.Count
            : 0;

        return button.SelectionRequirement switch
        {
            SelectionRequirement.One => count == 1,
            SelectionRequirement.Multiple => count >= 1,
            _ => true
        };
    }
}
