/*
 * Stores the share link list as JSON, read on the first GetAll and cached after that. Save
 * replaces the file through a temporary file and keeps the given list as the cache.
 */
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.Storage;

/// <summary>Local JSON share link list under %LOCALAPPDATA%\NorneLio\share_links.json.</summary>
public sealed class LocalShareLinkStore : IShareLinkStore
{
    private readonly string _filePath;
    private IReadOnlyList<ShareLink>? _cached;
    private readonly Lock _lock = new();

    public LocalShareLinkStore(string? storageDirectory = null)
    {
        var dir = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "share_links.json");
    }

    public IReadOnlyList<ShareLink> GetAll()
    {
        lock (_lock)
        {
            if (_cached is not null) return _cached;
            if (File.Exists(_filePath))
            {
                // If the file cannot be read or parsed, it is renamed with a .corrupt suffix and
                // an empty list is used.
                try
                {
                    // A JSON null leaves the cache null, so the next line falls back to an empty
                    // array.
                    _cached = JsonSerializer.Deserialize<List<ShareLink>>(File.ReadAllBytes(_filePath));
                }
                catch { File.Move(_filePath, _filePath + ".corrupt", overwrite: true); }
            }
            return _cached ??= Array.Empty<ShareLink>();
        }
    }

    public void Save(IReadOnlyList<ShareLink> links)
    {
        lock (_lock)
        {
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(links));
            File.Move(tmp, _filePath, overwrite: true);
            // The caller's list object is cached as-is and returned by later GetAll calls.
            _cached = links;
        }
    }
}
