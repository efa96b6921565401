/*
 * Stores the personal cloud root list as JSON, loaded once on the first GetAll and then cached.
 * Save rewrites the file through a temporary file and keeps the given list as the cache.
 */
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.Storage;

/// <summary>Local JSON personal cloud root list under %LOCALAPPDATA%\NorneLio\personal_cloud_roots.json.</summary>
public sealed class LocalPersonalCloudRootStore : IPersonalCloudRootStore
{
    private readonly string _filePath;
    private IReadOnlyList<PersonalCloudRoot>? _cached;
    private readonly Lock _lock = new();

    public LocalPersonalCloudRootStore(string? storageDirectory = null)
    {
        var dir = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "personal_cloud_roots.json");
    }

    public IReadOnlyList<PersonalCloudRoot> GetAll()
    {
        lock (_lock)
        {
            if (_cached is not null) return _cached;
            if (File.Exists(_filePath))
            {
                // If the file cannot be read or parsed, it is renamed with a .corrupt suffix and
                // the store falls back to an empty list.
                try
                {
                    // A JSON null leaves the cache null, so the empty array on the next line is
                    // used.
                    _cached = JsonSerializer.Deserialize<List<PersonalCloudRoot>>(File.ReadAllBytes(_filePath));
                }
                catch { File.Move(_filePath, _filePath + ".corrupt", overwrite: true); }
            }
            return _cached ??= Array.Empty<PersonalCloudRoot>();
        }
    }

    public void Save(IReadOnlyList<PersonalCloudRoot> roots)
    {
        lock (_lock)
        {
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(roots));
            File.Move(tmp, _filePath, overwrite: true);
            // The caller's list object becomes the cache and is returned as-is by GetAll.
            _cached = roots;
        }
    }
}
