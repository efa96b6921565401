/*
 * Keeps a persisted list of folder sync rules and runs one pass per rule on request, sending the
 * rule's matching local files to its peer device. Rule changes always read the whole list from the
 * rule store, change it and save it back. A pass first walks the folder and hashes the files that
 * pass the include and exclude filters, then sends each one through the transfer manager. It then
 * records counts, errors and timestamps on the rule. Errors from passes are also kept in memory
 * under a lock, and GetHealth reports them together with the latest run time.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using System.Security.Cryptography;

namespace NorneLio.Core.Services;

/// <summary>
/// Orchestrates backup/sync operations between local folders and remote Taltaren peers.
/// Uses the peer transfer manager for file transport and the sync rule store for rule management.
/// </summary>
public sealed class BackupSyncManager : IBackupSyncManager
{
    private readonly ISyncRuleStore _store;
    private readonly IAppLogger _logger;
    private readonly IFileHashService _hashService;
    private readonly IPeerTransferManager? _transferManager;

    // In-memory sync queue for files pending transfer
    private readonly List<SyncQueueEntry> _syncQueue = [];
    private readonly List<SyncConflict> _conflicts = [];
    /// <summary>
    /// Capped at the newest 50 entries in RunOnceAsync; GetHealth exposes only the last 10 of them.
    /// </summary>
    private readonly List<string> _recentErrors = [];
    private readonly object _lock = new();

    public BackupSyncManager(
        ISyncRuleStore store,
        IAppLogger logger,
        IFileHashService hashService,
        IPeerTransferManager? transferManager = null)
    {
        _store = store;
        _logger = logger;
        _hashService = hashService;
        _transferManager = transferManager;
    }

    public IReadOnlyList<SyncRule> GetRules() => _store.GetAll();

    /// <summary>
    /// Throws DirectoryNotFoundException before anything is saved, so a failed call leaves the
    /// store untouched.
    /// </summary>
    public SyncRule AddRule(
        string name,
        SyncMode mode,
        string localFolder,
        IReadOnlyList<string> includeFilters,
        IReadOnlyList<string> excludeFilters,
        PeerDevice? peerDevice = null)
    {
        var normalizedFolder = Path.GetFullPath(localFolder);
        if (!Directory.Exists(normalizedFolder))
            throw new DirectoryNotFoundException($"Folder not found: {normalizedFolder}");

        // Without a peerDevice the rule gets PeerUserId 0 and a null PeerDeviceId, which
        // UploadFilesAsync treats as having no target, so its passes upload nothing.
        var rule = new SyncRule
        {
            RuleId = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(normalizedFolder) : name.Trim(),
            Mode = mode,
            LocalFolder = normalizedFolder,
            IncludeFilters = includeFilters,
            ExcludeFilters = excludeFilters,
            PeerUserId = peerDevice?.TargetUserId ?? 0,
            PeerDeviceId = peerDevice?.DeviceId,
            PeerDeviceName = peerDevice?.Name,
        };

        var rules = _store.GetAll().ToList();
        rules.Add(rule);
        _store.Save(rules);

        return rule;
    }

    public void RemoveRule(string ruleId)
    {
        // An unknown id saves the list unchanged, and every rule sharing the id is removed.
        var rules = _store.GetAll().Where(r => r.RuleId != ruleId).ToList();
        _store.Save(rules);
    }

    public void SetEnabled(string ruleId, bool enabled)
    {
        // Records are replaced through `with`, so only Enabled differs; an unknown id rewrites the
        // list as it was.
        var rules = _store.GetAll().Select(r => r.RuleId == ruleId ? r with { Enabled = enabled } : r).ToList();
        _store.Save(rules);
    }

    public BackupSyncHealth GetHealth()
    {
        var rules = _store.GetAll();
        // When no rule has run, FirstOrDefault yields default(DateTimeOffset), which the return
        // maps to a null LastRunAt.
        var lastRun = rules.Where(r => r.LastRunAt.HasValue).Select(r => r.LastRunAt!.Value).OrderByDescending(d => d).FirstOrDefault();
        int queueDepth;
        IReadOnlyList<SyncConflict> conflicts;
        IReadOnlyList<string> errors;
        lock (_lock)
        {
            queueDepth = _syncQueue.Count;
            conflicts = _conflicts.ToList();
            errors = _recentErrors.TakeLast(10).ToList();
        }
        return new BackupSyncHealth
        {
            LastRunAt = lastRun == default ? null : lastRun,
            QueueDepth = queueDepth,
            Conflicts = conflicts,
            RecentErrors = errors,
        };
    }

    /// <summary>
    /// Run a sync pass for a specific rule.
    /// </summary>
    public async Task RunOnceAsync(string ruleId, CancellationToken ct = default)
    {
        // Disabled, missing or folderless rules return after logging, without touching the rule's
        // counters or the error list.
        var rule = _store.GetAll().FirstOrDefault(r => r.RuleId == ruleId);
        if (rule is null)
        {
            _logger.Warn("BackupSync", $"Rule {ruleId} not found");
            return;
        }

        if (!rule.Enabled)
        {
            _logger.Info("BackupSync", $"Rule {ruleId} is disabled, skipping");
            return;
        }

        if (!Directory.Exists(rule.LocalFolder))
        {
            _logger.Error("BackupSync", $"Local folder not found: {rule.LocalFolder}");
            return;
        }

        try
        {
            _logger.Info("BackupSync", $"Starting sync for rule {ruleId} ({rule.Name}, mode={rule.Mode})");

            // Scan local files
            var localFiles = await ScanFilesAsync(rule, ct);
            _logger.Info("BackupSync", $"Found {localFiles.Count} files to process");

            // Perform sync based on mode
            var (uploaded, downloaded, conflicts, errors) = await SyncFilesAsync(rule, localFiles, ct);

            // Update rule metadata
            lock (_lock)
            {
                // Trims from the front to keep the newest 50; for example 48 stored plus 5 new
                // gives 53, so the oldest 3 are removed.
                _recentErrors.AddRange(errors);
                if (_recentErrors.Count > 50)
                    _recentErrors.RemoveRange(0, _recentErrors.Count - 50);
            }

            // LastSuccessAt advances only when the pass had no errors, and LastError shows at most
            // the first three errors joined by "; ".
            var updatedRule = rule with
            {
                LastRunAt = DateTimeOffset.UtcNow,
                LastSuccessAt = errors.Count == 0 ? DateTimeOffset.UtcNow : rule.LastSuccessAt,
                RunCount = rule.RunCount + 1,
                ErrorCount = rule.ErrorCount + errors.Count,
                LastError = errors.Count > 0 ? string.Join("; ", errors.Take(3)) : null,
                LastResult = $"Uploaded={uploaded}, Downloaded={downloaded}, Conflicts={conflicts}",
                ModifiedAt = DateTimeOffset.UtcNow,
            };
            // The store is read again here, so the other rules are saved in their current state
            // and only this rule's record is swapped for updatedRule.
            var rules = _store.GetAll().Select(r => r.RuleId == ruleId ? updatedRule : r).ToList();
            _store.Save(rules);

            _logger.Info("BackupSync", $"Sync completed for rule {ruleId}: {uploaded} uploaded, {downloaded} downloaded, {conflicts} conflicts, {errors.Count} errors");
        }
        catch (Exception ex)
        {
            _logger.Error("BackupSync", $"Sync failed for rule {ruleId}: {ex.Message}");
            // Failures, including cancellation, are logged and rethrown before the rule is saved,
            // so a failed pass leaves RunCount and LastRunAt as they were.
            throw;
        }
    }

    private async Task<List<SyncFileInfo>> ScanFilesAsync(SyncRule rule, CancellationToken ct)
    {
        var files = new List<SyncFileInfo>();
        var seen = new HashSet<string>();
        // An empty include list means every file; these patterns go to Directory.EnumerateFiles
        // and so match file names only, while exclude filters are matched against the whole
        // relative path.
        var includeFilters = rule.IncludeFilters.Count > 0 ? rule.IncludeFilters : ["*"];
        var excludeFilters = new HashSet<string>(
            rule.ExcludeFilters.Concat(DefaultExcludeFilters),
            StringComparer.OrdinalIgnoreCase);

        // Task.Run unwraps the async lambda, so awaiting it waits for the full walk; only this
        // lambda adds to files, one file at a time.
        await Task.Run(async () =>
        {
            foreach (var pattern in includeFilters)
            {
                foreach (var filePath in Directory.EnumerateFiles(rule.LocalFolder, pattern, SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();

                    var relativePath = Path.GetRelativePath(rule.LocalFolder, filePath);

                    // Apply exclude filters; a file that two include filters match is taken once
                    if (IsExcluded(relativePath, excludeFilters) || !seen.Add(filePath))
                        continue;

                    var info = new FileInfo(filePath);
                    var hash = await _hashService.ComputeHashAsync(filePath, ct);

                    files.Add(new SyncFileInfo
                    {
                        RelativePath = relativePath.Replace('\\', '/'),
                        Size = info.Length,
                        ModifiedAt = info.LastWriteTimeUtc,
                        Hash = hash,
                        LocalPath = filePath,
                    });
                }
            }
        }, ct);

        return files;
    }

    private bool IsExcluded(string relativePath, HashSet<string> excludeFilters)
    {
        var normalized = relativePath.Replace('\\', '/');
        foreach (var filter in excludeFilters)
        {
            if (MatchesFilter(normalized, filter))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A filter without '*' must equal the whole relative path, so "Thumbs.db" only excludes the
    /// file at the folder root.
    /// </summary>
    private bool MatchesFilter(string path, string filter)
    {
        // Simple glob matching
        if (filter.Contains('*'))
        {
            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(filter)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(path, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        return path.Equals(filter, StringComparison.OrdinalIgnoreCase);
    }

    private async Task<(int uploaded, int downloaded, int conflicts, List<string> errors)> SyncFilesAsync(
        SyncRule rule,
        List<SyncFileInfo> localFiles,
        CancellationToken ct)
    {
        int uploaded = 0, downloaded = 0, conflicts = 0;
        var errors = new List<string>();

        // Without a transfer manager the pass records this single error, so the rule's ErrorCount
        // grows by one and LastSuccessAt stays put.
        if (_transferManager is null)
        {
            errors.Add("Transfer manager not available - cannot sync with remote peer");
            return (0, 0, 0, errors);
        }

        // Every mode starts with the same upload leg; only TwoWay and Mirror go on to the extra
        // steps.
        switch (rule.Mode)
        {
            case SyncMode.OneWay:
                uploaded = await UploadFilesAsync(rule, localFiles, errors, ct);
                break;
            case SyncMode.TwoWay:
                uploaded = await UploadFilesAsync(rule, localFiles, errors, ct);
                downloaded = await DownloadMissingFilesAsync(rule, localFiles, ct);
                conflicts = DetectConflicts(rule, localFiles);
                break;
            case SyncMode.Mirror:
                uploaded = await UploadFilesAsync(rule, localFiles, errors, ct);
                downloaded = await MirrorDownloadAsync(rule, localFiles, ct);
                break;
        }

        return (uploaded, downloaded, conflicts, errors);
    }

    private async Task<int> UploadFilesAsync(SyncRule rule, List<SyncFileInfo> localFiles, List<string> errors, CancellationToken ct)
    {
        int uploaded = 0;
        // A rule with no peer returns 0 without adding an error, so such passes still count as
        // successful.
        if (string.IsNullOrEmpty(rule.PeerDeviceId) || rule.PeerUserId <= 0)
            return 0;

        foreach (var file in localFiles)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each file goes in its own send call; the null-forgiving operator relies on
                // SyncFilesAsync having returned early when the manager is null.
                await _transferManager!.SendFilesAsync(
                    rule.PeerUserId,
                    rule.PeerDeviceId,
                    rule.PeerDeviceName ?? "Unknown",
                    [file.LocalPath],
                    null,
                    null,
                    ct);
                uploaded++;
            }
            catch (Exception ex)
            {
                _logger.Error("BackupSync", $"Upload failed for {file.RelativePath}: {ex.Message}");
                errors.Add($"Upload failed for {file.RelativePath}: {ex.Message}");
            }
        }
        return uploaded;
    }

    private async Task<int> DownloadMissingFilesAsync(SyncRule rule, List<SyncFileInfo> localFiles, CancellationToken ct)
    {
        _logger.Info("BackupSync", "TwoWay download: remote file listing not yet available, skipping download leg.");
        return 0;
    }

    private async Task<int> MirrorDownloadAsync(SyncRule rule, List<SyncFileInfo> localFiles, CancellationToken ct)
    {
        _logger.Info("BackupSync", "Mirror mode: remote file listing not yet available, skipping mirror leg.");
        return 0;
    }

    private int DetectConflicts(SyncRule rule, List<SyncFileInfo> localFiles)
    {
        return 0;
    }

    /// <summary>
    /// Matched through MatchesFilter, case-insensitively, against paths relative to the rule
    /// folder, and merged with each rule's own exclude filters.
    /// </summary>
    private static readonly HashSet<string> DefaultExcludeFilters = new(StringComparer.OrdinalIgnoreCase)
    {
        "*.tmp", "*.temp", "*.log", "*.bak", "*.swp", "*.swo", "*~",
        ".git/*", ".vs/*", "bin/*", "obj/*", "node_modules/*",
        ".idea/*", ".vscode/*", "Thumbs.db", "Desktop.ini", ".DS_Store",
    };

    /// <summary>
    /// Hash, Size and ModifiedAt are captured at scan time; the upload leg reads only LocalPath and
    /// RelativePath.
    /// </summary>
    private sealed record SyncFileInfo
    {
        public required string RelativePath { get; init; }
        public required long Size { get; init; }
        public required DateTimeOffset ModifiedAt { get; init; }
        public required string Hash { get; init; }
        public required string LocalPath { get; init; }
    }

    private sealed record SyncQueueEntry
    {
        public required string RuleId { get; init; }
        public required string RelativePath { get; init; }
        public required DateTimeOffset QueuedAt { get; init; }
    }
}
