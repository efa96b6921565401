/*
 * Describes one folder synchronization rule as an immutable record. It holds the sync mode, the
 * local folder and its filters, an optional peer and remote folder, and counters and results from
 * past runs.
 */
using NorneLio.Core.Protocol;

namespace NorneLio.Core.Models;

public sealed record SyncRule
{
    public required string RuleId { get; init; }
    public required string Name { get; init; }
    public required SyncMode Mode { get; init; }
    public required string LocalFolder { get; init; }
    /// <summary>
    /// Both filter lists default to empty arrays, so unless they are set explicitly they are empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<string> IncludeFilters { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExcludeFilters { get; init; } = Array.Empty<string>();
    public bool Enabled { get; init; } = true;
    public string? PeerDeviceId { get; init; }
    public long PeerUserId { get; init; }
    public string? PeerDeviceName { get; init; }
    public string? RemoteFolder { get; init; }
    /// <summary>
    /// Initializers run on each construction, so every new rule is stamped with its own UTC
    /// creation time. A with-expression copies the existing values and does not re-run the
    /// initializers, so ModifiedAt keeps its old time unless it is set explicitly.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastRunAt { get; init; }
    public DateTimeOffset? LastSuccessAt { get; init; }
    public int RunCount { get; init; }
    public int ErrorCount { get; init; }
    public string? LastError { get; init; }
    public string? LastResult { get; init; }
    public DateTimeOffset ModifiedAt { get; init; } = DateTimeOffset.UtcNow;
}
