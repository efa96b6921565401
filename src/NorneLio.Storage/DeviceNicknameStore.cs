/*
 * Keeps a map from device id to nickname in a JSON file. The map is loaded once into a cached
 * dictionary, and both Get and Set read and change that cache. Set edits the cached dictionary
 * under the lock, then rewrites the whole file through a temporary file. Load does not lock on its
 * own, so callers must hold the lock.
 */
using System.Text.Json;
using NorneLio.Core.Abstractions;

namespace NorneLio.Storage;

/// <summary>
/// Local JSON map of peer device id -> user nickname under
/// %LOCALAPPDATA%\NorneLio\device_nicknames.json.
/// </summary>
public sealed class LocalDeviceNicknameStore : IDeviceNicknameStore
{
    public const int MaxLength = 64;

    private readonly string _filePath;
    /// <summary>
    /// Stays null until the first Load. After that it is the same dictionary object that Set
    /// changes in place.
    /// </summary>
    private Dictionary<string, string>? _cached;
    private readonly Lock _lock = new();

    public LocalDeviceNicknameStore(string? storageDirectory = null)
    {
        var dir = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "device_nicknames.json");
    }

    public string? Get(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        lock (_lock)
        {
            var map = Load();
            return map.GetValueOrDefault(deviceId);
        }
    }

    public void Set(string deviceId, string? nickname)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return;
        var trimmed = nickname?.Trim();
        // Trimming again after the cut removes spaces left at the new end. For example, a
        // 70-character name whose 64th character is a space ends up 63 characters long.
        if (trimmed is not null && trimmed.Length > MaxLength)
            trimmed = trimmed[..MaxLength].TrimEnd();

        lock (_lock)
        {
            var map = Load();
            // A null, empty or all-whitespace nickname deletes the entry. If the id had no entry,
            // nothing changed and the file is not rewritten.
            if (string.IsNullOrEmpty(trimmed))
            {
                if (!map.Remove(deviceId)) return;
            }
            else
            {
                map[deviceId] = trimmed;
            }
            // Writing to a temporary file first means the real file is replaced only after the
            // full JSON has been written.
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(map));
            File.Move(tmp, _filePath, overwrite: true);
        }
    }

    private Dictionary<string, string> Load()
    {
        if (_cached is not null) return _cached;
        // Copying into a case-insensitive dictionary makes ids that differ only in case share one
        // entry. When keys collide this way, the later one wins.
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        // If the file cannot be read or parsed, it is renamed with a .corrupt suffix and the store
        // continues with whatever entries were copied, possibly none.
        try
        {
            if (File.Exists(_filePath))
            {
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(_filePath));
                if (loaded is not null)
                    foreach (var (k, v) in loaded) map[k] = v;
            }
        }
        catch { File.Move(_filePath, _filePath + ".corrupt", overwrite: true); }
        return _cached = map;
    }
}
