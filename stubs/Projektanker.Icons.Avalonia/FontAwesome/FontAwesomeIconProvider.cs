// Part of the icon stand-in described in Icon.cs: the FontAwesome names this solution uses, drawn
// from the "FontAwesome" font that Debian's fonts-font-awesome installs.
using Avalonia.Media;

namespace Projektanker.Icons.Avalonia.FontAwesome;

public class FontAwesomeIconProvider : IIconProvider
{
    private static readonly Dictionary<string, char> Glyphs = new(StringComparer.Ordinal)
    {
        ["fa-arrow-right-arrow-left"] = '\uf0ec',
        ["fa-bars"] = '\uf0c9',
        ["fa-database"] = '\uf1c0',
        ["fa-exclamation-triangle"] = '\uf071',
        ["fa-floppy-disk"] = '\uf0c7',
        ["fa-folder-open"] = '\uf07c',
        ["fa-pen"] = '\uf040',
        ["fa-play"] = '\uf04b',
        ["fa-plus"] = '\uf067',
        ["fa-trash"] = '\uf1f8',
    };

    public FontFamily FontFamily { get; } = new("FontAwesome");

    /// <summary>
    /// Reads a value such as "fa-solid fa-database": the style word is passed over, the icon name
    /// picks the glyph.
    /// </summary>
    public bool TryGetGlyph(string value, out string glyph)
    {
        foreach (var part in value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Glyphs.TryGetValue(part, out var c))
            {
                glyph = c.ToString();
                return true;
            }
        }
        glyph = string.Empty;
        return false;
    }
}
