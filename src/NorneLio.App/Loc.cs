using System.Globalization;
using NorneLio.Core.Localization;

namespace NorneLio.App;

// Programmatic access to the interface strings.
//
// x:Uid covers everything the markup states itself, but an error arrives later - a transfer
// fails on a worker task - so the code that reports one has no element to attach its text
// to and has to look it up by key.
public static class Loc
{
    private const string FallbackLanguage = "en-US";

    // Both languages are built into the exe, which keeps the startup single-file rather than
    // needing a relative URI into a language folder that has to be copied into the output.
    private static readonly string[] SupportedLanguages = ["en-US", "ru-RU"];

    /// <summary>
    /// Built once when Loc is initialised; every member goes through this one instance.
    /// </summary>
    private static readonly Localizer Instance = Create();

    public static string Language => Instance.Language;

    /// <summary>Raised after the interface language changes, which is most of what this
    /// class is there for: x:Uid only resolves in LoadComponent and is never re-applied, so
    /// an open window has to be rebuilt to change language at all.</summary>
    public static event Action? Changed
    {
        add { Instance.Changed += value; }
        remove { Instance.Changed -= value; }
    }

    private static Localizer Create()
    {
        var assembly = typeof(Loc).Assembly;
        var tables = new Dictionary<string, StringTable>();
        foreach (var language in SupportedLanguages)
        {
            // The manifest name has to match the embedded logical name exactly, e.g.
            // Strings.ru-RU.resw. A missing table throws during type initialisation, which leaves
            // Loc unusable from then on.
            using var stream = assembly.GetManifestResourceStream($"Strings.{language}.resw")
                ?? throw new InvalidOperationException(
                    $"The {language} string table is not embedded in the app.");
            tables[language] = StringTable.Load(stream);
        }

        // The culture drives resource lookup for everything outside the string tables, so both
        // the thread and .NET's culture have to be put through before the window is created or
        // it is built with the wrong translations.
        var localizer = new Localizer(tables, FallbackLanguage,
            LanguagePreference.Get() ?? CultureInfo.CurrentUICulture.Name);
        // Applies the localizer's settled language rather than the requested tag, so culture and
        // strings agree.
        ApplyCulture(localizer.Language);
        return localizer;
    }

    /// <summary>Switches the language in place, stores the choice and announces it through
    /// Changed.</summary>
    public static bool SetLanguage(string tag)
    {
        // A rejected tag leaves both the stored preference and the culture untouched.
        if (!Instance.SetLanguage(tag))
            return false;
        // What is stored is the resolved language, not the tag as passed in.
        LanguagePreference.Set(Instance.Language);
        ApplyCulture(Instance.Language);
        return true;
    }

    private static void ApplyCulture(string language)
    {
        var culture = CultureInfo.GetCultureInfo(language);
        // The default covers threads and tasks started afterwards; CurrentUICulture covers the
        // calling thread, which already exists.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    /// <summary>The string for a key.</summary>
    public static string Get(string key) => Instance.Get(key);

    /// <summary>The string for a key, or null when there is none.</summary>
    public static string? TryGet(string key) => Instance.TryGet(key);

    /// <summary>The value for a property of an x:Uid element, so the runtime substitution in
    /// Localize.Apply resolves the same strings by the same names as x:Uid does.</summary>
    internal static string? TryGetProperty(string uid, string property) => Instance.TryGetProperty(uid, property);

    /// <summary>The string for a key with placeholders filled in.</summary>
    public static string Format(string key, params object?[] args) => Instance.Format(key, args);

    /// <summary>
    /// Counts come from code, which would need a hand-written pluralisation branch at every
    /// call site, so the plural rules do it here once instead.
    /// </summary>
    /// <example>Loc.Plural("Downloads", 1) and Loc.Plural("Downloads", 3) respectively.</example>
    public static string Plural(string baseKey, long count) => Instance.Plural(baseKey, count);
}
