using System.Collections.Generic;

namespace PelreZo.DatabaseTool.Helpers;

using System.Text.Json;

/// <summary>
/// A message formatter/translator
/// </summary>
public static class Translater
{
    /// <summary>
    /// Starts empty, so lookups before Init fall back to the default text instead of failing.
    /// </summary>
    private static Dictionary<string, string> LanguageDictionary = new();

    /// <summary>
    /// Gets whether the translation system has been initialised
    /// </summary>
    public static bool InitDone { get; private set; }

    /// <summary>
    /// Initialises the translation system
    /// </summary>
    /// <param name="languageJson">The language json file to use</param>
    /// <exception cref="ArgumentNullException">Thrown if the language json is empty</exception>
    public static void Init(string languageJson)
    {
        if (string.IsNullOrWhiteSpace(languageJson))
            throw new ArgumentNullException(nameof(languageJson));
        // Each call to Init replaces the whole dictionary, so keys from an earlier language do not
        // carry over.
        LanguageDictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(languageJson) ??
                             throw new Exception("Failed to de-serialize translated json");
        // Set only after a successful parse, so a failed Init leaves InitDone false.
        InitDone = true;
    }

    /// <summary>
    /// Gets the current language dictionary
    /// </summary>
    /// <returns>the current language dictionary</returns>
    public static IReadOnlyDictionary<string, string> GetLanguageDictionary()
        => LanguageDictionary;

    /// <summary>
    /// Translates message if translated text is available, othewise defaults to the key text
    /// </summary>
    /// <param name="key">The key to translatie</param>
    /// <param name="defaultText">The default text if no translation is available</param>
    /// <returns>the translated text or default text</returns>
    public static string TranslateIfHasTranslation(string key, string defaultText)
    {
        // A missing key returns the default text unchanged; an empty stored value is still
        // returned as found.
        if (LanguageDictionary.TryGetValue(key, out string? translation) == false)
            return defaultText;
        return translation;
    }
}
