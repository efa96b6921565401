using System.IO;

namespace NorneLio.App;

// Plain text rather than the JSON stores' encrypted form: a language tag is not a secret, and
// this has to be readable before the secure stores are up - startup applies it before any of
// them are constructed.
internal static class LanguagePreference
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorneLio", "language.txt");

    public static string? Get()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var value = File.ReadAllText(FilePath).Trim();
            // Empty or whitespace-only content reads as no preference, so Loc falls back to the
            // system culture.
            return value.Length > 0 ? value : null;
        }
        catch
        {
            // An unreadable file is treated like a missing one rather than stopping startup.
            return null;
        }
    }

    public static void Set(string tag)
    {
        try
        {
            // The folder may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, tag);
        }
        catch
        {
            // The caller has already switched the running language; a preference that fails to
            // persist is a smaller problem than failing the whole switch.
        }
    }
}
