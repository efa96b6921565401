/*
 * Immutable snapshot of backup sync status; both lists default to empty rather than null.
 */
namespace NorneLio.Core.Models;

public sealed record BackupSyncHealth
{
    public DateTimeOffset? LastRunAt { get; init; }
    public int QueueDepth { get; init; }
    public IReadOnlyList<SyncConflict> Conflicts { get; init; } = [];
    public IReadOnlyList<string> RecentErrors { get; init; } = [];
}
