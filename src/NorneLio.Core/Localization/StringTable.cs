using System.Xml.Linq;

namespace NorneLio.Core.Localization;

/// <summary>
/// One parsed .resw string table.
/// </summary>
public sealed class StringTable
{
    StringTable(Dictionary<string, string> entries) => _entries = entries;

    readonly Dictionary<string, string> _entries;
    public IReadOnlyDictionary<string, string> Entries => _entries;

    /// <summary>Parse the data/value entries of a .resw file.</summary>
    public static StringTable Load(System.IO.Stream resw)
    {
        // XDocument.Load throws XmlException on malformed XML, so no partial table is returned.
        var doc = XDocument.Load(resw);
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var data in doc.Root?.Elements("data") ?? Array.Empty<XElement>())
        {
            // Data elements with a missing or empty name are skipped.
            var name = (string?)data.Attribute("name");
            if (name is not { Length: > 0 }) continue;
            var value = data.Element("value");
            // A later duplicate name overwrites an earlier one. A data element without value is
            // skipped, but an empty value is kept.
            if (value is not null) entries[name] = value.Value;
        }
        return new StringTable(entries);
    }

    /// <summary>
    /// Unlike TryResolve, this returns empty values as found.
    /// </summary>
    public bool TryGet(string key, out string value) => _entries.TryGetValue(key, out value!);

    /// <summary>
    /// Looks up the key, then the key with a property suffix
    /// (Content, Text, Header, PlaceholderText). Empty values count as missing.
    /// Key casing must match the .resw exactly (ordinal comparison).
    /// </summary>
    public bool TryResolve(string key, out string value)
    {
        if (_entries.TryGetValue(key, out value!) && value.Length > 0) return true;
        foreach (var suffix in CodeLookupSuffixes)
            if (_entries.TryGetValue(key + "." + suffix, out value!) && value.Length > 0) return true;
        // Reset because the failed lookups leave value null.
        value = "";
        return false;
    }

    static readonly string[] CodeLookupSuffixes = { "Content", "Text", "Header", "PlaceholderText" };
}
