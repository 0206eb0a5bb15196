// Stand-in for the Projektanker.Icons.Avalonia package, which NuGet does not serve on this machine.
// It holds only what this solution uses: the Icon control with its Value ("fa-solid fa-bars"),
// IconProvider.Current.Register<T>() and a FontAwesome provider that draws the glyphs from the
// FontAwesome font of Debian's fonts-font-awesome. An unknown icon name draws nothing.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/projektanker/icons.avalonia", "Projektanker.Icons.Avalonia")]

namespace Projektanker.Icons.Avalonia;

/// <summary>
/// Shows the glyph of an icon name through the registered icon providers.
/// </summary>
public class Icon : TextBlock
{
    public static readonly StyledProperty<string?> ValueProperty =
        AvaloniaProperty.Register<Icon, string?>(nameof(Value));

    static Icon()
    {
        ValueProperty.Changed.AddClassHandler<Icon>((icon, _) => icon.ShowGlyph());
    }

    public string? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private void ShowGlyph()
    {
        var provider = IconProvider.Current.Find(Value, out var glyph);
        if (provider != null)
            FontFamily = provider.FontFamily;
        Text = glyph;
    }
}
