using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// Manages backup/sync rules and their health.
/// </summary>
public interface IBackupSyncManager
{
    IReadOnlyList<SyncRule> GetRules();
    /// <summary>
    /// Returns the created rule. The other members identify rules by a ruleId.
    /// </summary>
    SyncRule AddRule(string name, SyncMode mode,
                     string localFolder, IReadOnlyList<string> includeFilters, IReadOnlyList<string> excludeFilters,
                     PeerDevice? peerDevice = null);
    void RemoveRule(string ruleId);
    void SetEnabled(string ruleId, bool enabled);
    /// <summary>
    /// Health is reported for the manager as a whole, not per rule.
    /// </summary>
    BackupSyncHealth GetHealth();

    /// <summary>Trigger an immediate pass for a rule.</summary>
    Task RunOnceAsync(string ruleId, CancellationToken ct = default);
}
