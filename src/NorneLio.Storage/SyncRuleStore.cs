/*
 * Stores the sync rule list as JSON, loaded once on the first GetAll and cached. Save writes a
 * temporary file, moves it over the real one and caches the list it was given.
 */
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.Storage;

/// <summary>Local JSON sync rule list under %LOCALAPPDATA%\NorneLio\sync_rules.json.</summary>
public sealed class LocalSyncRuleStore : ISyncRuleStore
{
    private readonly string _filePath;
    private IReadOnlyList<SyncRule>? _cached;
    private readonly Lock _lock = new();

    public LocalSyncRuleStore(string? storageDirectory = null)
    {
        var dir = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "sync_rules.json");
    }

    public IReadOnlyList<SyncRule> GetAll()
    {
        lock (_lock)
        {
            if (_cached is not null) return _cached;
            if (File.Exists(_filePath))
            {
                // If the file cannot be read or parsed, it is renamed with a .corrupt suffix and
                // the store starts with no rules.
                try
                {
                    // A JSON null leaves the cache null, so the empty array on the next line is
                    // used.
                    _cached = JsonSerializer.Deserialize<List<SyncRule>>(File.ReadAllBytes(_filePath));
                }
                catch { File.Move(_filePath, _filePath + ".corrupt", overwrite: true); }
            }
            return _cached ??= Array.Empty<SyncRule>();
        }
    }

    public void Save(IReadOnlyList<SyncRule> rules)
    {
        lock (_lock)
        {
            var tmp = _filePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(rules));
            File.Move(tmp, _filePath, overwrite: true);
            // The caller's list object is cached as-is, so GetAll returns that same instance.
            _cached = rules;
        }
    }
}
