using System.Reflection;

namespace PelreZo.DatabaseTool.Helpers;

/// <summary>
/// Reads text resources embedded in this assembly
/// </summary>
public static class EmbeddedResourceReader
{
    /// <summary>
    /// Gets the text of the embedded resource whose name ends with the given name, for example
    /// "i18n.en.json" or "Scripts.MySql.Tables.sql"
    /// </summary>
    /// <param name="name">The end of the resource name</param>
    /// <returns>The resource text, or null when no resource has that name</returns>
    public static string? GetString(string name)
    {
        Assembly assembly = typeof(EmbeddedResourceReader).Assembly;
        string? resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(x => x.EndsWith(name, StringComparison.Ordinal));
        if (resourceName == null)
            return null;

        using Stream? stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
