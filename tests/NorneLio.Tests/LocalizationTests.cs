using System.Text.RegularExpressions;
using NorneLio.Core.Localization;
using NorneLio.Core.Models;

namespace NorneLio.Tests;

/// <summary>
/// Every key the app's code looks up through Loc resolves in both string tables, and both
/// languages fill in the same placeholders.
/// </summary>
public class LocalizationTests
{
    /// <summary>
    /// en-US is the reference that ru-RU placeholders are compared against.
    /// </summary>
    private static readonly string[] Languages = ["en-US", "ru-RU"];

    // Counts that reach every plural form: One, Few and Many in Russian, One and Many otherwise.
    private static readonly long[] PluralCounts = [0, 1, 2, 5, 11, 21, 22, 25];

    // Keys the app builds at run time or passes through a variable, listed as the code builds them.
    private static readonly string[] ComposedKeys =
    [
        // DeviceRow.Presence: "Devices_Presence_" + PeerDevice.Presence (the server's state, else "offline").
        "Devices_Presence_online", "Devices_Presence_offline", "Devices_Presence_revoked",
        // SyncRuleViewModel.ModeText: $"BackupSync_Mode{Rule.Mode}".
        .. Enum.GetNames<SyncMode>().Select(mode => "BackupSync_Mode" + mode),
        // CloudEntryViewModel.Kind.
        "PersonalCloud_KindFolder", "PersonalCloud_KindFile",
        // RemoteErrors.ForDisplay: RemoteErrorText.KeyFor.
        RemoteErrorText.PermissionDeniedKey, RemoteErrorText.NotFoundKey,
        // PairingPage.DialogLine(labelKey, ...).
        "Pairing_Name", "Pairing_Platform",
    ];

    // A literal key; one with something appended to it is a composed key, listed above.
    private static readonly Regex LocCall = new(@"\bLoc\.(Get|Format|TryGet|Plural)\(\s*""([^""]+)""(?!\s*\+)");
    /// <summary>
    /// Only the index is captured, so "{0:N0}" and "{0}" both count as placeholder 0.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\{(\d+)[^{}]*\}");

    [Fact]
    public void EveryKeyTheAppLooksUpResolvesInBothLanguages()
    {
        var (keys, pluralKeys) = KeysUsedByApp();
        // A wrong source path or regex would find no keys and let every check pass, so a minimum
        // count is required.
        Assert.True(keys.Count > 100, $"Only {keys.Count} keys found in the app's sources.");

        foreach (var language in Languages)
        {
            var localizer = LocalizerFor(language);
            // Plural keys never resolve bare; each count maps to baseKey_Form, for example "_One"
            // or "_Few".
            var missing = keys.Where(key => localizer.TryGet(key) is null)
                .Concat(pluralKeys.SelectMany(baseKey => PluralCounts
                    .Select(count => $"{baseKey}_{PluralRules.Form(language, count)}")
                    .Where(key => localizer.TryGet(key) is null)))
                .Distinct()
                .ToList();
            Assert.True(missing.Count == 0, $"{language} lacks: {string.Join(", ", missing)}");

            foreach (var baseKey in pluralKeys)
                foreach (var count in PluralCounts)
                    Assert.Contains(count.ToString(), localizer.Plural(baseKey, count));
        }
    }

    [Fact]
    public void PlaceholdersAgreeBetweenLanguages()
    {
        var (keys, pluralKeys) = KeysUsedByApp();
        var localizers = Languages.ToDictionary(language => language, LocalizerFor);

        foreach (var key in keys)
        {
            var expected = Placeholders(localizers["en-US"].Get(key));
            Assert.True(expected == Placeholders(localizers["ru-RU"].Get(key)), $"Placeholders of {key} differ.");
        }

        // Every form of a plural key, in every language, fills in the count and nothing else.
        foreach (var baseKey in pluralKeys)
            foreach (var (language, localizer) in localizers)
                foreach (var count in PluralCounts)
                {
                    var key = $"{baseKey}_{PluralRules.Form(language, count)}";
                    // "0" means {0} is the only placeholder; repeats collapse, so "{0} of {0}"
                    // still passes.
                    Assert.True(Placeholders(localizer.Get(key)) == "0", $"{language} {key} must carry {{0}} alone.");
                }
    }

    private static (SortedSet<string> Keys, SortedSet<string> PluralKeys) KeysUsedByApp()
    {
        var keys = new SortedSet<string>(ComposedKeys, StringComparer.Ordinal);
        var pluralKeys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var file in Directory.EnumerateFiles(Path.Combine(RepoRoot(), "src", "NorneLio.App"), "*.cs", SearchOption.AllDirectories))
        {
            // Commented-out lines are dropped so dead Loc calls do not demand keys. Only
            // whole-line comments are removed.
            var code = string.Join('\n', File.ReadLines(file).Where(line => !line.TrimStart().StartsWith("//")));
            foreach (Match match in LocCall.Matches(code))
                (match.Groups[1].Value == "Plural" ? pluralKeys : keys).Add(match.Groups[2].Value);
        }
        return (keys, pluralKeys);
    }

    private static Localizer LocalizerFor(string language)
    {
        // One table only, so a key missing from it is not covered by the fallback language.
        using var stream = File.OpenRead(Path.Combine(RepoRoot(), "src", "NorneLio.App", "Strings", $"{language}.resw"));
        return new Localizer(new Dictionary<string, StringTable> { [language] = StringTable.Load(stream) }, language, language);
    }

    /// <summary>
    /// For example, "{1} of {0}, {0:N0}" gives "0,1".
    /// </summary>
    private static string Placeholders(string value) =>
        string.Join(",", Placeholder.Matches(value).Select(m => m.Groups[1].Value).Distinct().Order());

    private static string RepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // This walks up from the test's output folder until NorneLio.csproj is found.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "NorneLio.csproj")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new DirectoryNotFoundException("No NorneLio.csproj above the test's folder.");
    }
}
