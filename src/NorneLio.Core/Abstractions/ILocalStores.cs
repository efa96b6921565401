/*
 * Storage contracts for Personal Cloud roots, sync rules, share links and transfer jobs. The first
 * three read and write a whole list at once, while the transfer store works asynchronously, per
 * job and per file.
 */
using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

public interface IPersonalCloudRootStore
{
    IReadOnlyList<PersonalCloudRoot> GetAll();
    void Save(IReadOnlyList<PersonalCloudRoot> roots);
}

public interface ISyncRuleStore
{
    IReadOnlyList<SyncRule> GetAll();
    void Save(IReadOnlyList<SyncRule> rules);
}

public interface IShareLinkStore
{
    IReadOnlyList<ShareLink> GetAll();
    void Save(IReadOnlyList<ShareLink> links);
}

/// <summary>Transfer jobs and their per-file progress.</summary>
public interface ITransferStore
{
    Task SaveAsync(TransferJob job, CancellationToken ct = default);
    Task<TransferJob?> GetAsync(string transferId, CancellationToken ct = default);

    /// <summary>Jobs not yet in a terminal state.</summary>
    Task<IReadOnlyList<TransferJob>> GetActiveAsync(CancellationToken ct = default);
    Task<IReadOnlyList<TransferJob>> GetHistoryAsync(int limit = 100, CancellationToken ct = default);
    Task DeleteAsync(string transferId, CancellationToken ct = default);
    /// <summary>
    /// Progress is keyed by both transfer id and file id, so a caller can record one file's byte
    /// count and verified flag without passing the whole job.
    /// </summary>
    Task UpdateFileProgressAsync(string transferId, string fileId, long bytesTransferred, bool verified, CancellationToken ct = default);
}
