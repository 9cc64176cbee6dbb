/*
 * Keeps one process-wide current language and turns keys from StringCatalog.Entries into English
 * or Chinese text; the Localize helpers just forward to that shared instance. SetLanguage stores
 * the resolved language, sets the thread cultures, then raises the indexer and Language
 * notifications before LanguageChanged. Every lookup reads the language at call time, so nothing
 * cached needs clearing.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using FrameGenManagerNext.Domain.Settings;

namespace FrameGenManagerNext.App.Localization;

public sealed class LocalizationService : INotifyPropertyChanged
{
    public static LocalizationService Current { get; } = new();

    /// <summary>
    /// Lookups return Chinese until SetLanguage is first called.
    /// </summary>
    private AppLanguage _language = AppLanguage.ChineseSimplified;

    private LocalizationService()
    {
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    public AppLanguage Language => _language;

    public string this[string key] => Get(key);

    public void SetLanguage(AppLanguage language)
    {
        // System is never stored: it becomes ChineseSimplified or EnglishUs here.
        var resolved = language == AppLanguage.System ? DetectSystemLanguage() : language;
        _language = resolved;

        // Every language other than EnglishUs maps to zh-CN.
        var culture = resolved == AppLanguage.EnglishUs
            ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
            : System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        System.Globalization.CultureInfo.CurrentCulture = culture;
        // "Item[]" tells bindings on the indexer to re-read every key.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public static AppLanguage DetectSystemLanguage()
    {
        var culture = System.Globalization.CultureInfo.InstalledUICulture;
        // InstalledUICulture can be the invariant culture, whose Name is empty.
        if (string.IsNullOrWhiteSpace(culture.Name))
            culture = System.Globalization.CultureInfo.CurrentUICulture;

        // Only the two-letter code is compared, so zh-TW also yields ChineseSimplified and ja
        // yields EnglishUs.
        return string.Equals(culture.TwoLetterISOLanguageName, "zh", StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.ChineseSimplified
            : AppLanguage.EnglishUs;
    }

    /// <summary>
    /// Builds a new dictionary, so later language changes do not alter a returned snapshot.
    /// </summary>
    public IReadOnlyDictionary<string, string> Snapshot() =>
        StringCatalog.Entries.ToDictionary(
            pair => pair.Key,
            pair => _language == AppLanguage.EnglishUs ? pair.Value.English : pair.Value.Chinese,
            StringComparer.Ordinal);

    public string Get(string key)
    {
        // A missing key is returned as its own text, e.g. Get("Foo") gives "Foo".
        if (!StringCatalog.Entries.TryGetValue(key, out var value))
            return key;

        return _language == AppLanguage.EnglishUs ? value.English : value.Chinese;
    }

    /// <summary>
    /// Uses the culture SetLanguage set, so numbers and dates follow the chosen language.
    /// </summary>
    public string Format(string key, params object[] arguments) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Get(key), arguments);
}

public static class Localize
{
    public static string Translate(string key) => LocalizationService.Current.Get(key);

    public static string FormatText(string key, params object[] arguments) =>
        LocalizationService.Current.Format(key, arguments);
}
