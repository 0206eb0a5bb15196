namespace PelreZo.DatabaseTool.Services;

using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using PelreZo.DatabaseTool.Helpers;

/// <summary>
/// Localization helper for the Avalonia version of DatabaseTool.
/// Uses embedded i18n json files (en, de).
/// </summary>
internal static class LocalizationService
{
    /// <summary>
    /// Currently active language code.
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "en";

    private static readonly HashSet<string> SupportedLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "en",
        "de"
    };


    /// <summary>
    /// Initializes localization using the provided language code.
    /// Falls back to English when unsupported or missing values exist.
    /// </summary>
    /// <param name="languageCode">Language code from AppData.</param>
    public static void Initialize(string languageCode)
    {
        string normalized = NormalizeLanguageCode(languageCode);
        string? json = LoadLanguageJson(normalized);
        // An unknown or missing embedded file falls back to English once.
        if (string.IsNullOrWhiteSpace(json))
        {
            normalized = "en";
            json = LoadLanguageJson(normalized);
        }

        // If English is also missing, translation stays uninitialised and Tr returns keys as they
        // are.
        if (string.IsNullOrWhiteSpace(json))
            return;

        Translater.Init(json);
        CurrentLanguage = normalized;
    }

    /// <summary>
    /// Normalizes language code and guards against unsupported values.
    /// </summary>
    /// <param name="languageCode">Input language code.</param>
    /// <returns>Normalized, supported language code.</returns>
    public static string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
            return "en";

        string trimmed = languageCode.Trim().ToLowerInvariant();
        // Region suffixes are dropped, e.g. "de-AT" becomes "de"; a culture name with an
        // underscore is not split.
        if (trimmed.Contains('-'))
            trimmed = trimmed.Split('-')[0];

        if (!SupportedLanguages.Contains(trimmed))
            return "en";

        return trimmed;
    }

    /// <summary>
    /// Translates a key via the current dictionary.
    /// </summary>
    /// <param name="key">Translation key.</param>
    /// <returns>Translated text or key fallback.</returns>
    public static string Tr(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return key;

        // Before Init every key is returned unchanged, so the UI shows the keys.
        if (!Translater.InitDone)
            return key;

        return Translater.TranslateIfHasTranslation(key, key);
    }

    /// <summary>
    /// Translates a key with format arguments via the current dictionary.
    /// The dictionary value is treated as a .NET composite format string.
    /// </summary>
    /// <param name="key">Translation key.</param>
    /// <param name="args">Format arguments.</param>
    /// <returns>Translated and formatted text.</returns>
    public static string Tr(string key, params object[] args)
    {
        string? template = key;
        if (Translater.InitDone)
        {
            // A missing or blank entry falls back to the key itself.
            if (!Translater.GetLanguageDictionary().TryGetValue(key, out template) || string.IsNullOrWhiteSpace(template))
                template = Tr(key);
        }

        if (args.Length == 0)
            return template;

        try
        {
            // Invariant culture keeps the number and date formatting of the arguments the same in
            // every UI language.
            return string.Format(CultureInfo.InvariantCulture, template, args);
        }
        catch (FormatException)
        {
            // A template whose placeholders do not match the arguments is shown unformatted
            // instead of throwing.
            return template;
        }
    }

    /// <summary>
    /// Applies translations recursively to an Avalonia logical tree.
    /// Translates plain string values on common text properties.
    /// </summary>
    /// <param name="root">Root object, usually a Window.</param>
    public static void LocalizeTree(object? root)
    {
        if (root == null)
            return;

        LocalizeObject(root);

        // Walks logical children only, so visuals that exist only in templates are not translated.
        if (root is ILogical logical)
        {
            foreach (ILogical child in logical.LogicalChildren)
                LocalizeTree(child);
        }
    }

    /// <summary>
    /// Localizes common UI text properties for one logical object.
    /// </summary>
    /// <param name="instance">Logical object instance.</param>
    private static void LocalizeObject(object instance)
    {
        LocalizeStringProperty(instance, "Text");
        LocalizeStringProperty(instance, "Content");
        LocalizeStringProperty(instance, "Title");
        LocalizeStringProperty(instance, "Watermark");
        LocalizeStringProperty(instance, "Header");
        LocalizeStringProperty(instance, "PlaceholderText");
        LocalizeStringProperty(instance, "Label");
        LocalizeStringProperty(instance, "HelpText");
        LocalizeStringProperty(instance, "DialogTitle");
        LocalizeStringProperty(instance, "ButtonText");
        LocalizeStringProperty(instance, "Subtitle");
        LocalizeStringProperty(instance, "CompactTitle");
    }

    /// <summary>
    /// Translates a string property in-place when present.
    /// </summary>
    /// <param name="instance">Object to update.</param>
    /// <param name="propertyName">Property name.</param>
    private static void LocalizeStringProperty(object instance, string propertyName)
    {
        PropertyInfo? property = instance.GetType().GetProperty(propertyName);
        if (property == null || property.CanRead == false || property.CanWrite == false)
            return;

        // Only string values are translated, so a Content that already holds a control is left
        // alone.
        if (!(property.GetValue(instance) is string value) || string.IsNullOrWhiteSpace(value))
            return;

        if (property.PropertyType != typeof(string) && property.PropertyType != typeof(object))
            return;

        // The property is overwritten with the translation, so the key is gone afterwards.
        property.SetValue(instance, Tr(value));
    }

    /// <summary>
    /// Loads language json from embedded resources.
    /// </summary>
    /// <param name="languageCode">Normalized language code.</param>
    /// <returns>Raw json content or null.</returns>
    private static string? LoadLanguageJson(string languageCode)
    {
        string fileName = $"i18n.{languageCode}.json";

        return EmbeddedResourceReader.GetString(fileName);
    }
}
