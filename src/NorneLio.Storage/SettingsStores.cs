/*
 * Stores the app settings as one JSON object, loaded once and cached. Save rewrites the file
 * through a temporary file and caches the object it was given.
 */
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.Storage;

/// <summary>Local JSON AppSettingsStore under %LOCALAPPDATA%\NorneLio\settings.json.</summary>
public sealed class LocalAppSettingsStore : IAppSettingsStore
{
    private readonly string _filePath;
    private AppSettings? _cached;
    private readonly Lock _lock = new();

    public LocalAppSettingsStore(string? storageDirectory = null)
    {
        var dir = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "settings.json");
    }

    public AppSettings Get()
    {
        lock (_lock)
        {
            if (_cached is not null) return _cached;
            if (File.Exists(_filePath))
            {
                try
                {
                    // A JSON null leaves the cache null, which leads to the default below.
                    _cached = JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(_filePath));
                }
                catch { File.Move(_filePath, _filePath + ".corrupt", overwrite: true); }
            }
            // A missing file, a JSON null or a corrupt file (renamed to .corrupt) all give a
            // default AppSettings. That default is cached but not written to disk.
            return _cached ??= new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        lock (_lock)
        {
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(settings));
            File.Move(tmp, _filePath, overwrite: true);
            // The caller's object becomes the cache, so later changes to it show up in Get even
            // before another Save.
            _cached = settings;
        }
    }
}
