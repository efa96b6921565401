/*
 * Stores the peer device list as a JSON array. The file is read once and the list is then served
 * from the cache. Each save replaces the whole file through a temporary file and makes the saved
 * list the new cache. UpsertAsync builds on GetAll and Save while it holds the same lock.
 */
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.Storage;

/// <summary>Local JSON peer device list under %LOCALAPPDATA%\NorneLio\devices.json.</summary>
public sealed class LocalDeviceStore : IDeviceStore
{
    private readonly string _filePath;
    private IReadOnlyList<PeerDevice>? _cached;
    private readonly Lock _lock = new();

    public LocalDeviceStore(string? storageDirectory = null)
    {
        var dir = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "devices.json");
    }

    public IReadOnlyList<PeerDevice> GetAll()
    {
        lock (_lock)
        {
            if (_cached is not null) return _cached;
            if (File.Exists(_filePath))
            {
                // If the file cannot be read or parsed, it is renamed with a .corrupt suffix and
                // the store starts with an empty list.
                try
                {
                    // A JSON null becomes an empty list, so the cache is never set to null here.
                    _cached = JsonSerializer.Deserialize<List<PeerDevice>>(File.ReadAllBytes(_filePath)) ?? new();
                }
                catch { File.Move(_filePath, _filePath + ".corrupt", overwrite: true); }
            }
            return _cached ??= Array.Empty<PeerDevice>();
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, unlike the case-insensitive keys in the nickname
    /// store.
    /// </summary>
    public PeerDevice? Get(string deviceId) => GetAll().FirstOrDefault(d => d.DeviceId == deviceId);

    public void Save(IReadOnlyList<PeerDevice> devices)
    {
        lock (_lock)
        {
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(devices));
            File.Move(tmp, _filePath, overwrite: true);
            // The caller's list object becomes the cache, so GetAll returns that same instance.
            _cached = devices;
        }
    }

    public async Task SaveAsync(IReadOnlyList<PeerDevice> devices, CancellationToken ct = default)
    {
        lock (_lock)
        {
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(devices));
            File.Move(tmp, _filePath, overwrite: true);
            _cached = devices;
        }
        // All the work happens synchronously under the lock. The await only gives the method an
        // already-completed task.
        await Task.CompletedTask;
    }

    public async Task UpsertAsync(PeerDevice device, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // System.Threading.Lock lets the thread that holds it enter again, so the nested
            // GetAll and Save calls do not block. The whole read-modify-write runs under one lock.
            var list = GetAll().ToList();
            var idx = list.FindIndex(d => d.DeviceId == device.DeviceId);
            // A device with the same id is replaced at its existing position. Otherwise the device
            // is appended.
            if (idx >= 0) list[idx] = device; else list.Add(device);
            Save(list);
        }
        await Task.CompletedTask;
    }
}
