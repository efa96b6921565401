namespace NorneLio.Core.Localization;

/// <summary>
/// Global string provider. Owns the user's language choice,
/// broadcasts changes, and resolves keys with fallback to a default language.
/// </summary>
public sealed class Localizer
{
    readonly IReadOnlyDictionary<string, StringTable> _tables;
    readonly string _fallbackLanguage;

    public Localizer(
        IReadOnlyDictionary<string, StringTable> tables,
        string fallbackLanguage,
        string initialLanguage)
    {
        // Checked up front because TryGet and TryGetProperty index the fallback table directly and
        // would otherwise throw KeyNotFoundException.
        if (!tables.ContainsKey(fallbackLanguage))
            throw new ArgumentException("The fallback language needs a table.", nameof(fallbackLanguage));
        _tables = tables;
        _fallbackLanguage = fallbackLanguage;
        // Resolve only ever returns a table key or the fallback, so Language always names an
        // existing table.
        Language = Resolve(initialLanguage);
    }

    public string Language { get; private set; }

    public IEnumerable<string> SupportedLanguages => _tables.Keys;

    public event Action? Changed;

    /// <summary>Apply a language tag. Returns false if already active.</summary>
    public bool SetLanguage(string tag)
    {
        var resolved = Resolve(tag);
        // Compares resolved values: with only an "en" table, switching from "en" to "en-GB" raises
        // no Changed.
        if (resolved == Language) return false;
        Language = resolved;
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Resolve a tag like "en-US" to a supplied language:
    /// exact, then primary subtag, else the fallback.
    /// </summary>
    public string Resolve(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return _fallbackLanguage;
        foreach (var k in _tables.Keys)
            if (string.Equals(k, tag, StringComparison.OrdinalIgnoreCase)) return k;
        // Split always yields at least one element: "de" gives "de", "en-US" gives "en".
        var primary = tag.Split('-')[0];
        // When several tables share a primary subtag, whichever key enumerates first wins, e.g.
        // for "pt-AO" with "pt-BR" and "pt-PT".
        foreach (var k in _tables.Keys)
            if (string.Equals(k.Split('-')[0], primary, StringComparison.OrdinalIgnoreCase)) return k;
        return _fallbackLanguage;
    }

    /// <summary>
    /// Localized value or null — for optional localized text where null
    /// means "hide the label" rather than "show the raw key".
    /// </summary>
    public string? TryGet(string key)
    {
        if (_tables[Language].TryResolve(key, out var v)) return v;
        // Skips a repeat lookup in the same table when the active language is the fallback.
        if (Language != _fallbackLanguage && _tables[_fallbackLanguage].TryResolve(key, out v)) return v;
        return null;
    }

    /// <summary>
    /// A missing key shows the raw key instead of failing.
    /// </summary>
    public string Get(string key) => TryGet(key) ?? key;

    /// <summary>
    /// Looks up "{uid}.{property}" exactly; an empty value counts as missing
    /// and falls back to the fallback language, else null.
    /// </summary>
    public string? TryGetProperty(string uid, string property)
    {
        var key = uid + "." + property;
        // Uses TryGet, not TryResolve, so no Content/Text/Header suffix search happens here.
        if (_tables[Language].TryGet(key, out var v) && v.Length > 0) return v;
        if (Language != _fallbackLanguage && _tables[_fallbackLanguage].TryGet(key, out v) && v.Length > 0)
            return v;
        return null;
    }

    /// <summary>
    /// string.Format throws FormatException when the localized text has more placeholders than
    /// args.
    /// </summary>
    public string Format(string key, params object[] args) => string.Format(Get(key), args);

    /// <summary>
    /// Full-form pluralization: resolve "{baseKey}_{One|Few|Many}" for the count.
    /// The key must carry the count placeholder.
    /// </summary>
    public string Plural(string baseKey, long count) =>
        Format(baseKey + "_" + PluralRules.Form(Language, count), count);
}

/// <summary>
/// Plural categories. Russian uses One/Few/Many (1, 2–4, else; 11–14 are Many);
/// every other language uses One for exactly 1 and Many otherwise.
/// </summary>
public static class PluralRules
{
    public const string One = "One", Few = "Few", Many = "Many";

    public static string Form(string languageTag, long count)
    {
        if (languageTag.StartsWith("ru", StringComparison.OrdinalIgnoreCase))
        {
            // Math.Abs(long.MinValue) throws OverflowException.
            var abs = Math.Abs(count);
            var mod100 = abs % 100;
            // Checked before the last digit so that 11–14 take Many although they end in 1–4: 21
            // is One, 22 is Few, 112 is Many.
            if (mod100 is >= 11 and <= 14) return Many;
            return (abs % 10) switch { 1 => One, >= 2 and <= 4 => Few, _ => Many };
        }
        // Zero and negatives take Many, e.g. 0 gives Many.
        return count == 1 ? One : Many;
    }
}
