// Part of the icon stand-in described in Icon.cs.
using Avalonia.Media;

namespace Projektanker.Icons.Avalonia;

/// <summary>
/// Turns an icon name into a glyph of its font.
/// </summary>
public interface IIconProvider
{
    FontFamily FontFamily { get; }

    bool TryGetGlyph(string value, out string glyph);
}

/// <summary>
/// The registry of icon providers that Icon asks.
/// </summary>
public class IconProvider
{
    private readonly List<IIconProvider> _providers = new();

    public static IconProvider Current { get; } = new();

    public IconProvider Register<TProvider>() where TProvider : IIconProvider, new()
    {
        if (!_providers.OfType<TProvider>().Any())
            _providers.Add(new TProvider());
        return this;
    }

    internal IIconProvider? Find(string? value, out string? glyph)
    {
        glyph = null;
        if (string.IsNullOrWhiteSpace(value))
            return null;
        foreach (var provider in _providers)
        {
            if (provider.TryGetGlyph(value, out var found))
            {
                glyph = found;
                return provider;
            }
        }
        return null;
    }
}
