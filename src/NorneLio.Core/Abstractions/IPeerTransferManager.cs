using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// Sends and receives files between devices: offers, accept/reject, the bytes over a
/// WebRTC data channel, progress, pause/resume, cancel, retry and the history.
/// </summary>
public interface IPeerTransferManager
{
    event EventHandler<IncomingTransferEventArgs>? IncomingTransferOffered;
    event EventHandler<TransferProgressEventArgs>? TransferUpdated;

    /// <summary>
    /// A read-only view of the jobs that are still in progress. Finished jobs come from
    /// GetHistoryAsync.
    /// </summary>
    IReadOnlyList<TransferJob> ActiveJobs { get; }

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();

    Task<TransferJob> SendFilesAsync(
        long targetUserId, string targetDeviceId, string targetDeviceName,
        IReadOnlyList<string> filePaths, PersonalCloudTransferTag? cloudTag = null,
        string? initiatorDeviceId = null, CancellationToken cancellationToken = default);

    /// <summary>Sends files with the sender's folder of each (null for none), as FolderSendPlan builds them.</summary>
    Task<TransferJob> SendFilesAsync(
        long targetUserId, string targetDeviceId, string targetDeviceName,
        IReadOnlyList<string> filePaths, IReadOnlyList<string?> relativeFolders,
        CancellationToken cancellationToken = default);

    /// <summary>One job per recipient; one failure does not stop the others.</summary>
    Task<IReadOnlyList<SendResult>> SendFilesToManyAsync(
        IReadOnlyList<(long TargetUserId, string TargetDeviceId, string TargetDeviceName)> recipients,
        IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default);

    /// <summary>
    /// transferId names an offer made to this device. destinationFolder is where the accepted files
    /// go.
    /// </summary>
    Task AcceptAsync(string transferId, string destinationFolder, CancellationToken ct = default);
    Task RejectAsync(string transferId, CancellationToken ct = default);
    Task PauseAsync(string transferId, CancellationToken ct = default);
    Task ResumeAsync(string transferId, CancellationToken ct = default);
    Task CancelAsync(string transferId, CancellationToken ct = default);
    Task RetryAsync(string transferId, CancellationToken ct = default);

    /// <summary>
    /// limit caps how many jobs come back. It is 100 unless the caller gives another value.
    /// </summary>
    Task<IReadOnlyList<TransferJob>> GetHistoryAsync(int limit = 100, CancellationToken ct = default);
    Task DeleteHistoryAsync(string transferId, CancellationToken ct = default);
}
