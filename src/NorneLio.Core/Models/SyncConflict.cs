/*
 * Records which rule and which relative path hit a conflict, and when it was detected.
 */
namespace NorneLio.Core.Models;

public sealed record SyncConflict
{
    public required string RuleId { get; init; }
    public required string RelativePath { get; init; }
    public required DateTimeOffset DetectedAt { get; init; }
}
