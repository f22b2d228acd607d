/*
 * Holds the application's UI language, German by default. ApplyLanguage switches it by swapping
 * the merged WPF string dictionary and the calling thread's cultures, then raising LanguageChanged
 * so listeners can refresh. Text and Format read from application resources, so they reflect the
 * most recent ApplyLanguage call.
 */
using System.Globalization;
using System.Linq;
using System.Windows;

namespace RenlaTo.Services.Localization;

public static class LocalizationManager
{
    private const string GermanLanguage = "Deutsch";
    private const string EnglishLanguage = "English";
    private const string ResourcePrefix = "Resources/Strings.";

    public static string CurrentLanguage { get; private set; } = GermanLanguage;
    public static CultureInfo CurrentCulture { get; private set; } = CultureInfo.GetCultureInfo("de-DE");

    public static event EventHandler? LanguageChanged;

    public static void ApplyLanguage(string? language)
    {
        var normalized = NormalizeLanguage(language);
        CurrentLanguage = normalized;
        CurrentCulture = normalized == EnglishLanguage
            ? CultureInfo.GetCultureInfo("en-US")
            : CultureInfo.GetCultureInfo("de-DE");

        // Only the calling thread's cultures change; other threads keep theirs.
        Thread.CurrentThread.CurrentCulture = CurrentCulture;
        Thread.CurrentThread.CurrentUICulture = CurrentCulture;

        var appResources = Application.Current.Resources.MergedDictionaries;
        // The matches are collected with ToList before removal, so the collection is not modified
        // while it is being enumerated. Removing every Strings dictionary leaves exactly one
        // language file, so keys missing from the new file cannot resolve to the old language.
        var oldLanguageDictionaries = appResources
            .Where(dictionary => dictionary.Source?.OriginalString.Contains(ResourcePrefix, StringComparison.OrdinalIgnoreCase) == true)
            .ToList();

        foreach (var dictionary in oldLanguageDictionaries)
        {
            appResources.Remove(dictionary);
        }

        appResources.Add(new ResourceDictionary
        {
            Source = new Uri(GetResourcePath(normalized), UriKind.Relative)
        });

        // Raised only after the new dictionary is in place, with a null sender because the class
        // is static.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string Text(string key)
    {
        // A missing or non-string resource returns the key itself, so an untranslated entry
        // appears as its key name.
        return Application.Current.TryFindResource(key) as string ?? key;
    }

    public static string Format(string key, params object[] args)
    {
        // Numbers and dates follow CurrentCulture, so 1.5 renders as "1,5" under German.
        return string.Format(CurrentCulture, Text(key), args);
    }

    public static string NormalizeLanguage(string? language)
    {
        // Only "English", "en" or "en-US", in any case, select English; anything else, including
        // null and "en-GB", selects German.
        return string.Equals(language, EnglishLanguage, StringComparison.OrdinalIgnoreCase)
               || string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
               || string.Equals(language, "en-US", StringComparison.OrdinalIgnoreCase)
            ? EnglishLanguage
            : GermanLanguage;
    }

    private static string GetResourcePath(string language)
    {
        return language == EnglishLanguage
            ? "Resources/Strings.en.xaml"
            : "Resources/Strings.de.xaml";
    }
}
