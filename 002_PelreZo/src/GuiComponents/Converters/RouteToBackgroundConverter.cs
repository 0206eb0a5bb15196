using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PelreZo.GuiComponents.Converters;

/// <summary>
/// Gives the highlight background to the navigation item whose route is the current route.
/// Values: the current route, the item's route.
/// </summary>
public class RouteToBackgroundConverter : IMultiValueConverter
{
    private static readonly IBrush Highlight = new SolidColorBrush(Color.Parse("#40FFFFFF"));

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        bool current = values.Count > 1 && values[0] is string route && values[1] is string itemRoute
                       && string.Equals(route, itemRoute, StringComparison.Ordinal);
        return current ? Highlight : Brushes.Transparent;
    }
}
