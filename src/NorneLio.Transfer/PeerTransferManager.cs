/*
 * Keeps every known job in _jobs and at most one connection Session per transfer in _sessions,
 * both guarded by _gate. A session is closed and removed before a new one starts, and callbacks
 * from a replaced session find it is no longer current and drop out. The sender offers through
 * signaling. The receiver's AcceptAsync answers with a resume point, and HandleAcceptedAsync opens
 * the WebRTC offer; once the data channel opens, SendLoopAsync streams the files. The receiver
 * writes each file to a .part file, checks its hash and renames it, then confirms the transfer.
 * Every state change goes through SaveAndRaiseAsync.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;

namespace NorneLio.Transfer;

/// <summary>
/// The transfer engine. Offers, accepts, rejects and control events travel through the signaling
/// relay; the bytes travel over a WebRTC data channel opened by the sender once the receiver has
/// accepted. Each file goes out as a <c>file_start</c> text message (index and offset), binary
/// chunks (4-byte file index, then data, never larger than the receiver's accepted chunk size)
/// and a <c>file_end</c>; the receiver writes through a partial file, checks the SHA-256 of the
/// offer's metadata and confirms the whole transfer with <c>transfer_state</c> (verified).
/// </summary>
public sealed class PeerTransferManager : IPeerTransferManager, IAsyncDisposable
{
    /// <summary>
    /// Used when an accept names no chunk size. It includes the 4-byte header, so 896 bytes of file
    /// data travel per message.
    /// </summary>
    private const int DefaultChunkSize = 900;
    private const int ChunkHeaderSize = 4;
    /// <summary>
    /// The send loop waits while the transport holds more than 1 MiB not yet sent.
    /// </summary>
    private const long MaxBufferedBytes = 1024 * 1024;
    private const string PartialSuffix = ".part";
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    private readonly IPeerSignalingClient _signaling;
    private readonly IPeerWebRtcTransportFactory _transportFactory;
    private readonly ITransferStore _store;
    private readonly IPeerApiClient _api;
    private readonly IPeerSessionManager _sessionManager;
    private readonly IAppSettingsStore _settingsStore;
    private readonly IAppLogger _logger;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, TransferJob> _jobs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// This flag makes StartAsync and StopAsync do nothing when the manager is already in the
    /// requested state.
    /// </summary>
    private bool _started;

    public PeerTransferManager(
        IPeerSignalingClient signaling,
        IPeerWebRtcTransportFactory transportFactory,
        ITransferStore store,
        IPeerApiClient api,
        IPeerSessionManager sessionManager,
        IAppSettingsStore settingsStore,
        IAppLogger logger)
    {
        _signaling = signaling;
        _transportFactory = transportFactory;
        _store = store;
        _api = api;
        _sessionManager = sessionManager;
        _settingsStore = settingsStore;
        _logger = logger;
    }

    public event EventHandler<IncomingTransferEventArgs>? IncomingTransferOffered;
    public event EventHandler<TransferProgressEventArgs>? TransferUpdated;

    public IReadOnlyList<TransferJob> ActiveJobs
    {
        get
        {
            // Returns a snapshot of the jobs that are not in a terminal state, newest first,
            // copied under the lock.
            lock (_gate) return _jobs.Values.Where(j => !IsTerminal(j.State)).OrderByDescending(j => j.CreatedAt).ToList();
        }
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        lock (_gate)
        {
            // The flag is set under the lock before any await, so a second concurrent call returns
            // at once.
            if (_started) return;
            _started = true;
        }

        _signaling.EventReceived += OnSignalingEvent;
        // Jobs in other states, such as Paused or WaitingReceiver, keep their state and are only
        // loaded into memory.
        foreach (var job in await _store.GetActiveAsync(ct))
        {
            // No connection survives a restart: an in-flight job waits for a retry.
            if (job.State is TransferState.Created or TransferState.Negotiating or TransferState.Connecting
                or TransferState.Authenticating or TransferState.Ready or TransferState.Transferring or TransferState.Verifying)
            {
                // PeerUnreachable is not terminal, so RetryAsync, or a transfer_resume from the
                // sender's peer, can take the job up again.
                job.State = TransferState.PeerUnreachable;
                await _store.SaveAsync(job, ct);
            }
            lock (_gate) _jobs[job.TransferId] = job;
        }
        _logger.Info("Transfer", "Transfer manager started.");
    }

    public async Task StopAsync()
    {
        List<Session> sessions;
        lock (_gate)
        {
            if (!_started) return;
            _started = false;
            // Sessions are taken out under the lock and closed after it is released, so no close
            // is awaited while the lock is held.
            sessions = _sessions.Values.ToList();
            _sessions.Clear();
        }

        _signaling.EventReceived -= OnSignalingEvent;
        foreach (var session in sessions)
        {
            await session.CloseAsync();
        }
        _logger.Info("Transfer", "Transfer manager stopped.");
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    // ------------------------------------------------------------------
    // Sending
    // ------------------------------------------------------------------

    public async Task<TransferJob> SendFilesAsync(
        long targetUserId, string targetDeviceId, string targetDeviceName,
        IReadOnlyList<string> filePaths, PersonalCloudTransferTag? cloudTag = null,
        string? initiatorDeviceId = null, CancellationToken cancellationToken = default)
    {
        // BuildFilesAsync throws before any job exists when the list is empty.
        var files = await BuildFilesAsync(filePaths, null, cancellationToken);
        return await OfferNewAsync(targetUserId, targetDeviceId, targetDeviceName, files, cloudTag, initiatorDeviceId, cancellationToken);
    }

    public async Task<TransferJob> SendFilesAsync(
        long targetUserId, string targetDeviceId, string targetDeviceName,
        IReadOnlyList<string> filePaths, IReadOnlyList<string?> relativeFolders,
        CancellationToken cancellationToken = default)
    {
        var files = await BuildFilesAsync(filePaths, relativeFolders, cancellationToken);
        return await OfferNewAsync(targetUserId, targetDeviceId, targetDeviceName, files, null, null, cancellationToken);
    }

    public async Task<IReadOnlyList<SendResult>> SendFilesToManyAsync(
        IReadOnlyList<(long TargetUserId, string TargetDeviceId, string TargetDeviceName)> recipients,
        IReadOnlyList<string> filePaths, CancellationToken cancellationToken = default)
    {
        // The metadata is built once and shared by every recipient.
        var files = await BuildFilesAsync(filePaths, null, cancellationToken);
        var results = new List<SendResult>();
        foreach (var (userId, deviceId, deviceName) in recipients)
        {
            // Each recipient gets new progress objects, so one job's byte counts and verification
            // flags do not change another's.
            var copy = files.Select(f => new TransferFileProgress { Metadata = f.Metadata, LocalPath = f.LocalPath }).ToList();
            var job = NewSendJob(userId, deviceId, deviceName, copy, null, null);
            try
            {
                await OfferAsync(job, cancellationToken);
                results.Add(new SendResult(deviceId, job, null));
            }
            catch (Exception ex)
            {
                // A failed offer is recorded in that recipient's result, and the loop moves on to
                // the next recipient.
                results.Add(new SendResult(deviceId, job, ex));
            }
        }
        return results;
    }

    private static async Task<List<TransferFileProgress>> BuildFilesAsync(
        IReadOnlyList<string> filePaths, IReadOnlyList<string?>? relativeFolders, CancellationToken ct)
    {
        if (filePaths.Count == 0)
        {
            throw new ArgumentException("Nothing to send.", nameof(filePaths));
        }

        var files = new List<TransferFileProgress>();
        for (var i = 0; i < filePaths.Count; i++)
        {
            // When relativeFolders is shorter than filePaths, the remaining files get no relative
            // folder.
            var folder = relativeFolders is not null && i < relativeFolders.Count ? relativeFolders[i] : null;
            files.Add(await TransferFileMetadataBuilder.BuildAsync(filePaths[i], folder, ct));
        }
        return files;
    }

    private async Task<TransferJob> OfferNewAsync(
        long targetUserId, string targetDeviceId, string targetDeviceName, List<TransferFileProgress> files,
        PersonalCloudTransferTag? cloudTag, string? initiatorDeviceId, CancellationToken ct)
    {
        var job = NewSendJob(targetUserId, targetDeviceId, targetDeviceName, files, cloudTag, initiatorDeviceId);
        await OfferAsync(job, ct);
        return job;
    }

    private TransferJob NewSendJob(
        long targetUserId, string targetDeviceId, string targetDeviceName, List<TransferFileProgress> files,
        PersonalCloudTransferTag? cloudTag, string? initiatorDeviceId)
    {
        var job = new TransferJob
        {
            TransferId = $"tr_{Guid.NewGuid():N}",
            Direction = TransferDirection.Send,
            PeerUserId = targetUserId,
            PeerDeviceId = targetDeviceId,
            PeerDeviceName = targetDeviceName,
            Files = files,
            State = TransferState.Created,
            CreatedAt = DateTimeOffset.UtcNow,
            PersonalCloud = cloudTag,
            InitiatorDeviceId = initiatorDeviceId
        };
        // The job is registered before its offer goes out, so an early transfer_accept finds it.
        lock (_gate) _jobs[job.TransferId] = job;
        return job;
    }

    /// <summary>Sends (or sends again) the offer of a Send job; the receiver answers with where to resume.</summary>
    private async Task OfferAsync(TransferJob job, CancellationToken ct)
    {
        // OfferAsync also serves re-offers. The old session is closed, the error and completion
        // time are cleared, and WaitingReceiver is saved before the offer is sent.
        await CloseSessionAsync(job.TransferId);
        job.ErrorMessage = null;
        job.CompletedAt = null;
        job.State = TransferState.WaitingReceiver;
        await SaveAndRaiseAsync(job);

        var sent = await _signaling.SendTransferOfferAsync(
            job.PeerUserId, job.PeerDeviceId, job.TransferId, job.Files.Select(f => f.Metadata).ToList(),
            job.PersonalCloud, null, job.InitiatorDeviceId, ct);
        if (!sent)
        {
            await FailAsync(job, TransferState.Failed, "Not connected to the Peer signaling channel.");
            // The job is marked Failed and the caller also gets an exception. SendFilesToManyAsync
            // catches it per recipient.
            throw new IOException("Not connected to the Peer signaling channel.");
        }
        _logger.Info("Transfer", $"Offered {job.TransferId} ({job.Files.Count} files, {job.TotalSize} bytes) to {job.PeerDeviceId}.");
    }

    // ------------------------------------------------------------------
    // Receiving
    // ------------------------------------------------------------------

    public async Task AcceptAsync(string transferId, string destinationFolder, CancellationToken ct = default)
    {
        var job = Require(transferId);
        if (job.Direction != TransferDirection.Receive)
        {
            throw new InvalidOperationException("Only an incoming transfer can be accepted.");
        }

        // A session still held (a re-offer while connecting or transferring) lets go of its transport and part file.
        await CloseSessionAsync(transferId);

        int resumeIndex;
        long resumeOffset;
        lock (_gate)
        {
            // Only unverified files are touched. A file keeps its path when a .part already exists
            // there, so the next bytes continue it. Otherwise TargetPath picks a fresh name in the
            // destination folder.
            foreach (var file in job.Files.Where(f => !f.Verified))
            {
                // A file already partly received keeps its path, so the part is continued.
                if (file.LocalPath.Length == 0 || !File.Exists(file.LocalPath + PartialSuffix))
                {
                    file.LocalPath = TargetPath(destinationFolder, file.Metadata);
                }
            }

            // The resume point is the first unverified file, or Files.Count when every file is
            // verified.
            resumeIndex = job.Files.FindIndex(f => !f.Verified);
            if (resumeIndex < 0) resumeIndex = job.Files.Count;
            resumeOffset = 0;
            for (var i = resumeIndex; i < job.Files.Count; i++)
            {
                var part = new FileInfo(job.Files[i].LocalPath + PartialSuffix);
                // Only the resume file's part counts, capped at the file size, and later files
                // restart at 0. For example, with A verified, B's part at 300 of 1000 bytes and
                // C's part at 50 bytes, the resume point is file 1 at byte 300 and C shows 0.
                var onDisk = i == resumeIndex && part.Exists ? Math.Min(part.Length, job.Files[i].Metadata.Size) : 0;
                job.Files[i].BytesTransferred = onDisk;
                if (i == resumeIndex) resumeOffset = onDisk;
            }

            job.ErrorMessage = null;
            job.State = TransferState.Connecting;
            // The new session has no transport yet. HandleWebRtcOfferAsync creates one when the
            // sender's offer arrives.
            _sessions[transferId] = new Session(job);
        }

        await SaveAndRaiseAsync(job);
        _logger.Info("Transfer", $"Accepted {transferId}; resuming at file {resumeIndex}, byte {resumeOffset}.");
        if (!await _signaling.SendTransferAcceptAsync(job.PeerUserId, job.PeerDeviceId, transferId, resumeIndex, resumeOffset, ct: ct))
        {
            // When the accept cannot be sent, the job becomes PeerUnreachable, which RetryAsync
            // accepts.
            await FailAsync(job, TransferState.PeerUnreachable, "Not connected to the Peer signaling channel.");
        }
    }

    public async Task RejectAsync(string transferId, CancellationToken ct = default)
    {
        var job = Require(transferId);
        await CloseSessionAsync(transferId);
        // The reject is sent before the state changes, and whether it was delivered is not
        // checked.
        await _signaling.SendTransferRejectAsync(job.PeerDeviceId, transferId, "declined", ct);
        job.State = TransferState.Rejected;
        await SaveAndRaiseAsync(job);
    }

    private async Task HandleOfferAsync(JsonElement payload)
    {
        // A missing field makes GetProperty throw, and HandleSignalingEventAsync logs the
        // exception.
        var transferId = payload.GetProperty("transfer_id").GetString()!;
        var files = payload.GetProperty("files").Deserialize<List<PeerFileMetadata>>() ?? [];
        var senderUserId = payload.GetProperty("sender_user_id").GetInt64();
        var senderDeviceId = payload.GetProperty("sender_device_id").GetString()!;

        TransferJob? existing;
        lock (_gate) _jobs.TryGetValue(transferId, out existing);
        // The store also finds jobs that ended before a restart, because StartAsync loads only
        // active jobs into memory.
        existing ??= await _store.GetAsync(transferId);

        if (existing is not null && existing.Direction == TransferDirection.Receive)
        {
            // A known receive job keeps its files and part files, and is handled as a re-offer.
            await HandleReofferAsync(existing);
            return;
        }

        var job = new TransferJob
        {
            TransferId = transferId,
            Direction = TransferDirection.Receive,
            PeerUserId = senderUserId,
            PeerDeviceId = senderDeviceId,
            PeerDeviceName = await ResolveDeviceNameAsync(senderDeviceId),
            Files = files.Select(f => new TransferFileProgress { Metadata = f, LocalPath = "" }).ToList(),
            State = TransferState.WaitingReceiver,
            CreatedAt = DateTimeOffset.UtcNow,
            PersonalCloud = ReadCloudTag(payload),
            SourceDeviceId = ReadString(payload, "source_device_id"),
            InitiatorDeviceId = ReadString(payload, "initiator_device_id")
        };
        lock (_gate) _jobs[transferId] = job;
        // The job is saved and TransferUpdated raised before IncomingTransferOffered, so listeners
        // see the stored job.
        await SaveAndRaiseAsync(job);
        _logger.Info("Transfer", $"Incoming offer {transferId} from {senderDeviceId}: {files.Count} files.");
        IncomingTransferOffered?.Invoke(this, new IncomingTransferEventArgs(job));
    }

    /// <summary>
    /// The sender offered a transfer this device already knows again (a resume or a retry): the
    /// job, and any partly received file, is kept.
    /// </summary>
    private async Task HandleReofferAsync(TransferJob job)
    {
        // The job is put back in memory, because it may have come from the store.
        lock (_gate) _jobs[job.TransferId] = job;
        if (job.State == TransferState.Completed)
        {
            // The sender missed the confirmation.
            await _signaling.SendTransferStateAsync(job.PeerUserId, job.PeerDeviceId, job.TransferId, TransferState.Completed, true);
            return;
        }
        // Cancelled and expired jobs ignore the offer. Rejected and Failed jobs may be offered
        // again.
        if (IsTerminal(job.State) && job.State is not (TransferState.Rejected or TransferState.Failed))
        {
            return;
        }

        // A file with a path shows that AcceptAsync ran for this job before.
        var acceptedBefore = job.Files.Any(f => f.LocalPath.Length > 0);
        // A job accepted before that is paused or mid-transfer is accepted again without asking.
        // Its folder is worked back from the first file.
        if (acceptedBefore && job.State is TransferState.Paused or TransferState.Connecting
            or TransferState.Transferring or TransferState.Verifying)
        {
            // Resumed by either side after a pause: continue into the same files, under the same root.
            await AcceptAsync(job.TransferId, AcceptedFolder(job.Files[0]));
            return;
        }

        await CloseSessionAsync(job.TransferId);
        // Otherwise the user is asked again. The job shows AwaitingAccept if it was accepted
        // before, or WaitingReceiver if it never was.
        job.State = acceptedBefore ? TransferState.AwaitingAccept : TransferState.WaitingReceiver;
        await SaveAndRaiseAsync(job);
        IncomingTransferOffered?.Invoke(this, new IncomingTransferEventArgs(job));
    }

    /// <summary>The folder a receive was accepted into, worked back from one file's path and its relative folder.</summary>
    public static string AcceptedFolder(TransferFileProgress file)
    {
        // Goes up one directory per segment of the relative path. For example,
        // "D:\Dl\photos\trip\a.jpg" with RelativePath "photos/trip" gives "D:\Dl\photos\trip",
        // then two steps up to "D:\Dl".
        var root = Path.GetDirectoryName(file.LocalPath)!;
        foreach (var _ in (file.Metadata.RelativePath ?? "").Split(['/', Path.DirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            // Both forward slashes and the platform separator count as segment breaks.
            root = Path.GetDirectoryName(root)!;
        }
        return root;
    }

    private static string TargetPath(string destinationFolder, PeerFileMetadata metadata)
    {
        var root = Path.GetFullPath(destinationFolder);
        var folder = string.IsNullOrEmpty(metadata.RelativePath)
            ? root
            : Path.GetFullPath(Path.Combine(root, metadata.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
        var name = Path.GetFileName(metadata.Name);
        var boundary = Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar;
        // A name is refused when it is empty, ".", "..", or carries a directory part. A relative
        // folder is refused when it resolves outside the root, such as "../x". The separator added
        // to the boundary keeps a root like "D:\Dl" from matching "D:\Dl2". The comparison ignores
        // case.
        if (name.Length == 0 || name != metadata.Name || name is "." or ".."
            || (folder != root && !folder.StartsWith(boundary, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UnauthorizedAccessException("The offered file path escapes the destination folder.");
        }

        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        // A name already taken by a final file or a .part file gets a number: "report.pdf" becomes
        // "report (1).pdf", then "report (2).pdf", and so on.
        for (var n = 1; File.Exists(path) || File.Exists(path + PartialSuffix); n++)
        {
            path = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}");
        }
        return path;
    }

    // ------------------------------------------------------------------
    // Control
    // ------------------------------------------------------------------

    public async Task PauseAsync(string transferId, CancellationToken ct = default)
    {
        var job = Require(transferId);
        // Terminal and already-paused jobs are left alone. Otherwise the pause is applied locally
        // before the peer is told, and the peer handles transfer_pause the same way.
        if (IsTerminal(job.State) || job.State == TransferState.Paused) return;
        job.State = TransferState.Paused;
        await CloseSessionAsync(transferId);
        await _signaling.SendTransferResponseAsync("transfer_pause", job.PeerUserId, job.PeerDeviceId, transferId, ct);
        await SaveAndRaiseAsync(job);
    }

    public async Task ResumeAsync(string transferId, CancellationToken ct = default)
    {
        var job = Require(transferId);
        // Only a paused job resumes. The sender re-offers, and the receiver asks the sender to
        // re-offer with transfer_resume.
        if (job.State != TransferState.Paused) return;
        if (job.Direction == TransferDirection.Send)
        {
            // The receiver answers the offer with the bytes it already has.
            await OfferAsync(job, ct);
        }
        else
        {
            await _signaling.SendTransferResponseAsync("transfer_resume", job.PeerUserId, job.PeerDeviceId, transferId, ct);
        }
    }

    public async Task CancelAsync(string transferId, CancellationToken ct = default)
    {
        var job = Require(transferId);
        if (IsTerminal(job.State)) return;
        // The state records this device's role as the one that cancelled. The peer is told
        // afterwards and records the same state from its side.
        await CancelLocallyAsync(job, job.Direction == TransferDirection.Send
            ? TransferState.CancelledBySender
            : TransferState.CancelledByReceiver);
        await _signaling.SendTransferResponseAsync("transfer_cancel", job.PeerUserId, job.PeerDeviceId, transferId, ct);
    }

    public async Task RetryAsync(string transferId, CancellationToken ct = default)
    {
        bool known;
        lock (_gate) known = _jobs.ContainsKey(transferId);
        // A job that is not in memory is loaded from the store. TryAdd keeps any job that was
        // added in the meantime.
        if (!known && await _store.GetAsync(transferId, ct) is { } stored)
        {
            // A job that ended before a restart is only in the history.
            lock (_gate) _jobs.TryAdd(transferId, stored);
        }

        var job = Require(transferId);
        // Retry applies only to Failed, PeerOffline, PeerUnreachable and Rejected jobs. Every
        // other state is left alone.
        if (job.State is not (TransferState.Failed or TransferState.PeerOffline or TransferState.PeerUnreachable or TransferState.Rejected))
        {
            return;
        }

        if (job.Direction == TransferDirection.Send)
        {
            await OfferAsync(job, ct);
        }
        else
        {
            await _signaling.SendTransferResponseAsync("transfer_resume", job.PeerUserId, job.PeerDeviceId, transferId, ct);
        }
    }

    public Task<IReadOnlyList<TransferJob>> GetHistoryAsync(int limit = 100, CancellationToken ct = default) =>
        _store.GetHistoryAsync(limit, ct);

    public async Task DeleteHistoryAsync(string transferId, CancellationToken ct = default)
    {
        // The session is closed first, so no callback can save the job again after it leaves
        // memory and the store.
        await CloseSessionAsync(transferId);
        lock (_gate) _jobs.Remove(transferId);
        await _store.DeleteAsync(transferId, ct);
    }

    private async Task CancelLocallyAsync(TransferJob job, TransferState state)
    {
        job.State = state;
        await CloseSessionAsync(job.TransferId);
        if (job.Direction == TransferDirection.Receive)
        {
            // Cancelling a receive deletes each unverified .part file. Files already verified and
            // renamed stay on disk.
            foreach (var file in job.Files.Where(f => !f.Verified && f.LocalPath.Length > 0))
            {
                TryDelete(file.LocalPath + PartialSuffix);
            }
        }
        await SaveAndRaiseAsync(job);
    }

    // ------------------------------------------------------------------
    // Signaling
    // ------------------------------------------------------------------

    private void OnSignalingEvent(object? sender, PeerSignalingEventArgs e)
    {
        // Work that must keep the relay's order (queued candidates) happens before the first await.
        _ = HandleSignalingEventAsync(e.Event, e.Payload);
    }

    private async Task HandleSignalingEventAsync(string eventName, JsonElement payload)
    {
        // Every exception is caught and logged here, because the caller discards this task.
        try
        {
            if (eventName == "transfer_offer")
            {
                await HandleOfferAsync(payload);
                return;
            }

            var transferId = ReadString(payload, "transfer_id");
            TransferJob? job = null;
            if (transferId is not null)
            {
                lock (_gate) _jobs.TryGetValue(transferId, out job);
            }
            // An event needs a known job and must carry the job's peer as sender_device_id. Only
            // peer_offline skips the sender check.
            if (job is null || (eventName != "peer_offline" && !IsFromPeer(payload, job)))
            {
                return;
            }

            switch (eventName)
            {
                // The when guards limit accepts and rejects to Send jobs. A receive job ignores
                // them.
                case "transfer_accept" when job.Direction == TransferDirection.Send:
                    await HandleAcceptedAsync(job, payload);
                    break;
                case "transfer_reject" when job.Direction == TransferDirection.Send:
                    await CloseSessionAsync(job.TransferId);
                    job.State = TransferState.Rejected;
                    job.ErrorMessage = ReadString(payload, "reason");
                    await SaveAndRaiseAsync(job);
                    break;
                case "transfer_state":
                    await HandleStateAsync(job, payload);
                    break;
                case "transfer_pause" when !IsTerminal(job.State):
                    job.State = TransferState.Paused;
                    await CloseSessionAsync(job.TransferId);
                    await SaveAndRaiseAsync(job);
                    break;
                // Only the sender acts on transfer_resume, and only from Paused, PeerUnreachable,
                // PeerOffline or Failed. It acts by re-offering.
                case "transfer_resume" when job.Direction == TransferDirection.Send
                    && job.State is TransferState.Paused or TransferState.PeerUnreachable or TransferState.PeerOffline or TransferState.Failed:
                    await OfferAsync(job, CancellationToken.None);
                    break;
                case "transfer_cancel" when !IsTerminal(job.State):
                    // A cancel from the peer records the peer's role. On a Send job, the receiver
                    // cancelled.
                    await CancelLocallyAsync(job, job.Direction == TransferDirection.Send
                        ? TransferState.CancelledByReceiver
                        : TransferState.CancelledBySender);
                    break;
                // A paused job stays paused when the peer goes offline.
                case "peer_offline" when !IsTerminal(job.State) && job.State != TransferState.Paused:
                    await FailAsync(job, TransferState.PeerOffline, "The other device is offline.");
                    break;
                case "webrtc_offer":
                    await HandleWebRtcOfferAsync(job, payload);
                    break;
                case "webrtc_answer":
                    // The answer is applied only when the current session has a transport.
                    // Otherwise it is dropped.
                    if (Current(job) is { Transport: { } transport })
                    {
                        await transport.SetRemoteAnswerAsync(payload.GetProperty("sdp").GetString()!);
                    }
                    break;
                case "webrtc_ice_candidate":
                    await HandleRemoteCandidateAsync(job, payload);
                    break;
                case "webrtc_close":
                    await CloseSessionAsync(job.TransferId);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("Transfer", $"Could not handle {eventName}: {ex.Message}");
        }
    }

    /// <summary>
    /// The match is an exact ordinal comparison. A payload without the field never matches.
    /// </summary>
    private static bool IsFromPeer(JsonElement payload, TransferJob job) =>
        string.Equals(ReadString(payload, "sender_device_id"), job.PeerDeviceId, StringComparison.Ordinal);

    private async Task HandleStateAsync(TransferJob job, JsonElement payload)
    {
        var state = TransferStateWire.FromWire(payload.GetProperty("state").GetString()!);
        var verified = payload.TryGetProperty("verified", out var v) && v.ValueKind == JsonValueKind.True;
        // Only a Send job that is not yet terminal acts on the receiver's state. The payload is
        // parsed first, so a missing state throws even when the job would ignore it.
        if (job.Direction != TransferDirection.Send || IsTerminal(job.State))
        {
            return;
        }

        if (state == TransferState.Completed && verified)
        {
            // Every file is marked complete under the lock, so ActiveJobs never sees a
            // half-updated job.
            lock (_gate)
            {
                foreach (var file in job.Files)
                {
                    file.BytesTransferred = file.Metadata.Size;
                    file.Verified = true;
                }
                job.State = TransferState.Completed;
                job.CompletedAt = DateTimeOffset.UtcNow;
                job.CurrentBytesPerSecond = 0;
            }
            await CloseSessionAsync(job.TransferId);
            await SaveAndRaiseAsync(job);
            _logger.Info("Transfer", $"Transfer {job.TransferId} completed and verified by the receiver.");
            try
            {
                // A failed completion report is only logged, and the job stays Completed.
                await _sessionManager.ExecuteAsync((token, c) => _api.ReportTransferCompletedAsync(
                    token, job.PeerDeviceId, job.Files.Count, job.TotalSize, job.SelectedTransport, c));
            }
            catch (Exception ex)
            {
                _logger.Warn("Transfer", $"Could not report transfer {job.TransferId}: {ex.Message}");
            }
        }
        else if (state == TransferState.Failed)
        {
            // The receiver's failure fails the sender's job too, and closes its session.
            await FailAsync(job, TransferState.Failed, "The receiving device could not verify the files.");
        }
    }

    // ------------------------------------------------------------------
    // Connection
    // ------------------------------------------------------------------

    private async Task HandleAcceptedAsync(TransferJob job, JsonElement payload)
    {
        // A duplicate or late accept is ignored once the job has moved past waiting.
        if (job.State is not (TransferState.WaitingReceiver or TransferState.AwaitingAccept))
        {
            return;
        }

        // Missing or non-numeric fields fall back to file 0, byte 0 and DefaultChunkSize.
        var session = new Session(job)
        {
            ResumeIndex = payload.TryGetProperty("resume_file_index", out var index) && index.ValueKind == JsonValueKind.Number ? index.GetInt32() : 0,
            ResumeOffset = payload.TryGetProperty("resume_from_bytes", out var offset) && offset.ValueKind == JsonValueKind.Number ? offset.GetInt64() : 0,
            ChunkSize = payload.TryGetProperty("accepted_chunk_size", out var chunk) && chunk.ValueKind == JsonValueKind.Number ? chunk.GetInt32() : DefaultChunkSize
        };
        lock (_gate)
        {
            _sessions[job.TransferId] = session;
            job.State = TransferState.Connecting;
        }
        await SaveAndRaiseAsync(job);

        try
        {
            // The transport is attached to the session and its events are hooked before the offer
            // exists, so no local candidate or channel event is missed.
            var transport = CreateTransport(session);
            var servers = await _sessionManager.ExecuteAsync((token, c) => _api.TurnServersAsync(token, c));
            var sdp = await transport.CreateOfferAsync(servers);
            await _signaling.SendOfferAsync(job.PeerDeviceId, job.TransferId, sdp);
        }
        catch (Exception ex)
        {
            // Any failure while connecting goes through LoseConnectionAsync and leaves the job
            // PeerUnreachable.
            await LoseConnectionAsync(session, ex.Message);
        }
    }

    private async Task HandleWebRtcOfferAsync(TransferJob job, JsonElement payload)
    {
        var session = Current(job);
        // Only the receiver acts, and only with the session AcceptAsync created. An offer arriving
        // after a transport already exists is ignored.
        if (job.Direction != TransferDirection.Receive || session is null || session.Transport is not null)
        {
            return;
        }

        try
        {
            var transport = CreateTransport(session);
            var servers = await _sessionManager.ExecuteAsync((token, c) => _api.TurnServersAsync(token, c));
            var answer = await transport.CreateAnswerAsync(payload.GetProperty("sdp").GetString()!, servers);
            await _signaling.SendAnswerAsync(job.PeerDeviceId, job.TransferId, answer, null);
            // Draining marks the queue closed. From here on, QueueCandidate returns false and new
            // candidates go straight to the transport.
            foreach (var (candidate, mid, index) in session.DrainCandidates())
            {
                await transport.AddRemoteIceCandidateAsync(candidate, mid, index);
            }
        }
        catch (Exception ex)
        {
            await LoseConnectionAsync(session, ex.Message);
        }
    }

    private async Task HandleRemoteCandidateAsync(TransferJob job, JsonElement payload)
    {
        var candidate = payload.GetProperty("candidate").GetString()!;
        var mid = ReadString(payload, "sdp_mid");
        var index = payload.TryGetProperty("sdp_mline_index", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : 0;
        var session = Current(job);
        if (session is null)
        {
            return;
        }

        // The sender adds candidates directly once its transport exists. In every other case the
        // candidate is queued, or added directly if the queue has already been drained.
        if (job.Direction == TransferDirection.Send && session.Transport is { } transport)
        {
            await transport.AddRemoteIceCandidateAsync(candidate, mid, index);
        }
        else if (!session.QueueCandidate(candidate, mid, index))
        {
            // The sender's candidates can overtake its offer: they wait in the queue until the answerer's
            // transport has the offer, and go straight in after that.
            await session.Transport!.AddRemoteIceCandidateAsync(candidate, mid, index);
        }
    }

    private IPeerWebRtcTransport CreateTransport(Session session)
    {
        var job = session.Job;
        var transport = _transportFactory.Create();
        session.Transport = transport;
        // Local candidates are sent as soon as they are found, with a null mid sent as an empty
        // string.
        transport.LocalIceCandidateGenerated += (_, c) =>
            _ = _signaling.SendIceCandidateAsync(job.PeerDeviceId, job.TransferId, c.Candidate, c.SdpMid ?? "", c.SdpMLineIndex);
        transport.DataChannelOpen += (_, _) =>
        {
            // The transport that was chosen is recorded on the job for the completion report.
            job.SelectedTransport = transport.SelectedTransport;
            if (job.Direction == TransferDirection.Send)
            {
                // The send loop runs on the thread pool, so the transport's event handler returns
                // at once.
                _ = Task.Run(() => SendLoopAsync(session));
            }
        };
        // These handlers are attached on both sides, but they return at once for Send jobs.
        transport.TextMessageReceived += (_, text) => OnReceiverText(session, text);
        transport.BinaryMessageReceived += (_, data) => OnReceiverChunk(session, data);
        // The close also reaches LoseConnectionAsync when the session itself closed the transport.
        // LoseConnectionAsync then finds the session already removed and returns.
        transport.Closed += (_, reason) => _ = LoseConnectionAsync(session, "Connection closed: " + reason);
        return transport;
    }

    /// <summary>
    /// A connection that ends before the transfer did leaves the job waiting for a retry. A pause,
    /// cancel or completion has already moved the job on, and a replaced session is ignored.
    /// </summary>
    private async Task LoseConnectionAsync(Session session, string reason)
    {
        var job = session.Job;
        lock (_gate)
        {
            // Only the current session is removed. A replaced or already-removed session returns
            // without touching the job.
            if (!_sessions.TryGetValue(job.TransferId, out var current) || current != session)
            {
                return;
            }
            _sessions.Remove(job.TransferId);
        }

        await session.CloseAsync();
        // The job becomes PeerUnreachable only from an in-flight state. Paused, waiting and
        // terminal states keep what set them.
        if (!IsTerminal(job.State) && job.State is not (TransferState.Paused or TransferState.WaitingReceiver or TransferState.AwaitingAccept))
        {
            job.CurrentBytesPerSecond = 0;
            job.State = TransferState.PeerUnreachable;
            job.ErrorMessage = reason;
            await SaveAndRaiseAsync(job);
            _logger.Warn("Transfer", $"Transfer {job.TransferId} lost its connection: {reason}");
        }
    }

    // ------------------------------------------------------------------
    // Bytes: sender
    // ------------------------------------------------------------------

    private async Task SendLoopAsync(Session session)
    {
        var job = session.Job;
        var transport = session.Transport!;
        var ct = session.Cancellation.Token;
        try
        {
            job.State = TransferState.Transferring;
            await SaveAndRaiseAsync(job);
            // The file data per message is the chunk size minus the header. 900 gives 896, and any
            // chunk size up to 4 still sends 1 byte.
            var payloadSize = Math.Max(1, session.ChunkSize - ChunkHeaderSize);
            // The setting is in KB/s and converted to bytes per second. 0 means no limit.
            var limitBytesPerSecond = _settingsStore.Get().BandwidthLimitKBps * 1024L;
            var started = Environment.TickCount64;
            long sentThisSession = 0;

            for (var i = 0; i < job.Files.Count; i++)
            {
                var file = job.Files[i];
                // Files before the resume index are counted as fully sent and not sent again.
                if (i < session.ResumeIndex)
                {
                    file.BytesTransferred = file.Metadata.Size;
                    continue;
                }

                // The offset is clamped to the file size. Resuming at 300 in a 1000-byte file
                // seeks to 300 and sends the remaining 700 bytes.
                var offset = i == session.ResumeIndex ? Math.Clamp(session.ResumeOffset, 0, file.Metadata.Size) : 0;
                file.BytesTransferred = offset;
                // file_start comes first, so the receiver opens the .part file and cuts it to the
                // offset before any chunk arrives.
                await transport.SendTextAsync(JsonSerializer.Serialize(new { type = "file_start", file_index = i, offset }), ct);

                await using var stream = new FileStream(file.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
                stream.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[ChunkHeaderSize + payloadSize];
                // The index header is written once per file, because only the bytes after it are
                // overwritten by each read.
                BinaryPrimitives.WriteInt32BigEndian(buffer, i);
                int read;
                while ((read = await stream.ReadAsync(buffer.AsMemory(ChunkHeaderSize, payloadSize), ct)) > 0)
                {
                    // The loop polls every 5 ms until the transport's buffer drops back under the
                    // limit.
                    while (transport.BufferedAmount > MaxBufferedBytes)
                    {
                        await Task.Delay(5, ct);
                    }
                    // The array range makes a copy, so the buffer can be refilled as soon as the
                    // send returns.
                    await transport.SendBinaryAsync(buffer[..(ChunkHeaderSize + read)], ct);
                    file.BytesTransferred += read;
                    sentThisSession += read;
                    session.ReportProgress(sentThisSession, this);
                    if (limitBytesPerSecond > 0)
                    {
                        // The delay is the time the bytes sent so far should have taken, minus the
                        // time already spent. At 102400 B/s, 51200 bytes should take 500 ms; if
                        // 200 ms have passed, the loop waits 300 ms.
                        var due = sentThisSession * 1000 / limitBytesPerSecond - (Environment.TickCount64 - started);
                        if (due > 0) await Task.Delay(TimeSpan.FromMilliseconds(due), ct);
                    }
                }

                await transport.SendTextAsync(JsonSerializer.Serialize(new { type = "file_end", file_index = i }), ct);
            }

            await transport.SendTextAsync(JsonSerializer.Serialize(new { type = "transfer_end" }), ct);
            // After transfer_end, the job waits in Verifying until the receiver's transfer_state
            // arrives.
            job.State = TransferState.Verifying;
            job.CurrentBytesPerSecond = 0;
            await SaveAndRaiseAsync(job);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Cancellation caused by closing the session ends the loop silently above. Any other
            // error hands the session to LoseConnectionAsync.
            await LoseConnectionAsync(session, ex.Message);
        }
    }

    // ------------------------------------------------------------------
    // Bytes: receiver (the channel delivers in order; handled synchronously to keep it)
    // ------------------------------------------------------------------

    private void OnReceiverText(Session session, string text)
    {
        var job = session.Job;
        // Messages on a session that has been replaced, or on a Send job, are ignored.
        if (job.Direction != TransferDirection.Receive || Current(job) != session)
        {
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var message = document.RootElement;
            switch (message.GetProperty("type").GetString())
            {
                case "file_start":
                    var index = message.GetProperty("file_index").GetInt32();
                    var offset = message.GetProperty("offset").GetInt64();
                    // An index outside the file list throws, and the catch below fails the
                    // receive.
                    var file = job.Files[index];
                    // The previous file's writer is closed first. The .part file is opened or
                    // created, cut to the smaller of the offset and its current length, and
                    // appended to from its end. For example, a 500-byte part with offset 300 is
                    // cut to 300.
                    session.CloseWriter();
                    var writer = new FileStream(file.LocalPath + PartialSuffix, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    writer.SetLength(Math.Min(offset, writer.Length));
                    writer.Seek(0, SeekOrigin.End);
                    file.BytesTransferred = writer.Length;
                    session.Writer = writer;
                    session.WriterIndex = index;
                    // The first file_start moves a Connecting job to Transferring.
                    if (job.State != TransferState.Transferring)
                    {
                        job.State = TransferState.Transferring;
                        _ = SaveAndRaiseAsync(job);
                    }
                    break;
                case "file_end":
                    VerifyFile(session, message.GetProperty("file_index").GetInt32());
                    break;
                case "transfer_end":
                    // The task is not awaited. CompleteReceiveAsync checks that every file was
                    // verified.
                    _ = CompleteReceiveAsync(session);
                    break;
            }
        }
        catch (Exception ex)
        {
            _ = FailReceiveAsync(session, "Could not write the received file: " + ex.Message);
        }
    }

    private void OnReceiverChunk(Session session, byte[] data)
    {
        var job = session.Job;
        // Binary messages shorter than the 4-byte header are ignored.
        if (job.Direction != TransferDirection.Receive || data.Length < ChunkHeaderSize || Current(job) != session)
        {
            return;
        }

        var index = BinaryPrimitives.ReadInt32BigEndian(data);
        // A chunk for a file other than the one open for writing is dropped.
        if (session.Writer is not { } writer || index != session.WriterIndex)
        {
            return;
        }

        try
        {
            writer.Write(data, ChunkHeaderSize, data.Length - ChunkHeaderSize);
            var file = job.Files[index];
            // Both counters grow by the payload size, without the header.
            file.BytesTransferred += data.Length - ChunkHeaderSize;
            session.ReceivedThisSession += data.Length - ChunkHeaderSize;
            session.ReportProgress(session.ReceivedThisSession, this);
        }
        catch (Exception ex)
        {
            _ = FailReceiveAsync(session, "Could not write the received file: " + ex.Message);
        }
    }

    private void VerifyFile(Session session, int index)
    {
        var job = session.Job;
        var file = job.Files[index];
        session.CloseWriter();
        // The job shows Verifying while the hash is computed, and returns to Transferring once the
        // file passes.
        job.State = TransferState.Verifying;
        var part = file.LocalPath + PartialSuffix;
        string hash;
        using (var stream = File.OpenRead(part))
        {
            // The whole .part file is hashed, and the lowercase hex result is compared with the
            // offer's hash, ignoring case.
            hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        }

        if (!string.Equals(hash, file.Metadata.Hash, StringComparison.OrdinalIgnoreCase))
        {
            // On a mismatch, the part is deleted and the count reset, so a retry starts the file
            // from 0. The receive fails and the sender is told.
            TryDelete(part);
            file.BytesTransferred = 0;
            _ = FailReceiveAsync(session, $"Checksum mismatch for {file.Metadata.Name}: the received file is not what was sent.");
            return;
        }

        // The verified part is moved to its final path, replacing any file already there.
        File.Move(part, file.LocalPath, overwrite: true);
        file.Verified = true;
        file.BytesTransferred = file.Metadata.Size;
        job.State = TransferState.Transferring;
        _ = SaveAndRaiseAsync(job);
    }

    private async Task CompleteReceiveAsync(Session session)
    {
        var job = session.Job;
        // A transfer_end that arrives while any file is unverified fails the receive.
        if (job.Files.Any(f => !f.Verified))
        {
            await FailReceiveAsync(session, "The transfer ended before every file arrived.");
            return;
        }

        job.State = TransferState.Completed;
        job.CompletedAt = DateTimeOffset.UtcNow;
        job.CurrentBytesPerSecond = 0;
        await SaveAndRaiseAsync(job);
        // This is the confirmation the sender's HandleStateAsync waits for before marking its own
        // job Completed.
        await _signaling.SendTransferStateAsync(job.PeerUserId, job.PeerDeviceId, job.TransferId, TransferState.Completed, true);
        _logger.Info("Transfer", $"Received and verified {job.TransferId}.");
    }

    private async Task FailReceiveAsync(Session session, string reason)
    {
        var job = session.Job;
        // A job that is already terminal is not failed again, for example when several bad writes
        // fail in a row.
        if (IsTerminal(job.State)) return;
        await FailAsync(job, TransferState.Failed, reason);
        await _signaling.SendTransferStateAsync(job.PeerUserId, job.PeerDeviceId, job.TransferId, TransferState.Failed, false);
    }

    // ------------------------------------------------------------------
    // Plumbing
    // ------------------------------------------------------------------

    private async Task FailAsync(TransferJob job, TransferState state, string reason)
    {
        // The session is closed first, so no further callback changes the job after the failure is
        // saved.
        await CloseSessionAsync(job.TransferId);
        job.State = state;
        job.ErrorMessage = reason;
        job.CurrentBytesPerSecond = 0;
        await SaveAndRaiseAsync(job);
        _logger.Warn("Transfer", $"Transfer {job.TransferId} {state.ToWire()}: {reason}");
    }

    private async Task CloseSessionAsync(string transferId)
    {
        Session? session;
        lock (_gate)
        {
            // The session is removed under the lock and closed outside it. The method returns at
            // once when there is no session.
            if (!_sessions.Remove(transferId, out session)) return;
        }
        await session.CloseAsync();
    }

    private Session? Current(TransferJob job)
    {
        lock (_gate) return _sessions.GetValueOrDefault(job.TransferId);
    }

    private TransferJob Require(string transferId)
    {
        lock (_gate)
        {
            return _jobs.TryGetValue(transferId, out var job)
                ? job
                : throw new InvalidOperationException($"Unknown transfer '{transferId}'.");
        }
    }

    private async Task SaveAndRaiseAsync(TransferJob job)
    {
        // A failed save is only logged. TransferUpdated is raised either way, so the UI still sees
        // the change.
        try
        {
            await _store.SaveAsync(job);
        }
        catch (Exception ex)
        {
            _logger.Warn("Transfer", $"Could not save transfer {job.TransferId}: {ex.Message}");
        }
        TransferUpdated?.Invoke(this, new TransferProgressEventArgs(job));
    }

    private void ReportProgress(TransferJob job)
    {
        foreach (var file in job.Files)
        {
            // The per-file updates are not awaited. This runs only through Session.ReportProgress,
            // at most once per interval.
            _ = _store.UpdateFileProgressAsync(job.TransferId, file.Metadata.FileId, file.BytesTransferred, file.Verified);
        }
        TransferUpdated?.Invoke(this, new TransferProgressEventArgs(job));
    }

    private async Task<string> ResolveDeviceNameAsync(string deviceId)
    {
        try
        {
            // The trusted list is checked first. The full device list is fetched only when the
            // device is not in it, and an empty name counts as unknown.
            var trusted = await _sessionManager.ExecuteAsync((token, c) => _api.ListTrustedDevicesAsync(token, c));
            var devices = trusted.Any(d => d.DeviceId == deviceId)
                ? trusted
                : await _sessionManager.ExecuteAsync((token, c) => _api.ListDevicesAsync(token, c));
            return devices.FirstOrDefault(d => d.DeviceId == deviceId)?.Name is { Length: > 0 } name ? name : "Unknown device";
        }
        catch
        {
            return "Unknown device";
        }
    }

    private static PersonalCloudTransferTag? ReadCloudTag(JsonElement payload)
    {
        if (!payload.TryGetProperty("cloud_tag", out var tag) || tag.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A missing or unknown mode is read as Upload. backup_session is kept only when it is a
        // number.
        return new PersonalCloudTransferTag
        {
            RootId = ReadString(tag, "root_id") ?? "",
            RelativePath = ReadString(tag, "relative_path") ?? "",
            Mode = ReadString(tag, "mode") switch
            {
                "download" => PersonalCloudTransferMode.Download,
                "backup" => PersonalCloudTransferMode.Backup,
                _ => PersonalCloudTransferMode.Upload
            },
            BackupSession = tag.TryGetProperty("backup_session", out var session) && session.ValueKind == JsonValueKind.Number
                ? session.GetInt64()
                : null
        };
    }

    private static string? ReadString(JsonElement payload, string name) =>
        payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Paused, PeerOffline and PeerUnreachable are not terminal, so those jobs can still be resumed
    /// or retried.
    /// </summary>
    private static bool IsTerminal(TransferState state) => state is TransferState.Completed or TransferState.Cancelled
        or TransferState.CancelledBySender or TransferState.CancelledByReceiver or TransferState.Rejected
        or TransferState.Failed or TransferState.Expired;

    private static void TryDelete(string path)
    {
        try
        {
            // Only IOException is swallowed. Any other error reaches the caller.
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>One connection attempt of a transfer: its transport, resume point and receive file.</summary>
    private sealed class Session(TransferJob job)
    {
        /// <summary>
        /// Candidates that arrive before the receiver's transport has the offer wait here.
        /// </summary>
        private readonly List<(string Candidate, string? Mid, int Index)> _pendingCandidates = [];
        private bool _candidatesDrained;
        private long _lastReportAt = Environment.TickCount64;
        private long _lastReportBytes;

        public TransferJob Job { get; } = job;
        public IPeerWebRtcTransport? Transport { get; set; }
        public CancellationTokenSource Cancellation { get; } = new();
        public int ResumeIndex { get; init; }
        public long ResumeOffset { get; init; }
        public int ChunkSize { get; init; } = DefaultChunkSize;
        public FileStream? Writer { get; set; }
        public int WriterIndex { get; set; } = -1;
        public long ReceivedThisSession { get; set; }

        /// <summary>Keeps a remote candidate until the queue is drained; false once it has been.</summary>
        public bool QueueCandidate(string candidate, string? mid, int index)
        {
            lock (_pendingCandidates)
            {
                // Once the queue is drained, candidates are refused, and the false result tells
                // the caller to add them directly.
                if (!_candidatesDrained) _pendingCandidates.Add((candidate, mid, index));
                return !_candidatesDrained;
            }
        }

        public List<(string Candidate, string? Mid, int Index)> DrainCandidates()
        {
            lock (_pendingCandidates)
            {
                _candidatesDrained = true;
                // The candidates are copied out under the lock and added to the transport after it
                // is released.
                var items = _pendingCandidates.ToList();
                _pendingCandidates.Clear();
                return items;
            }
        }

        /// <summary>Raises progress (with the current rate) at most every <see cref="ProgressInterval"/>.</summary>
        public void ReportProgress(long bytesThisSession, PeerTransferManager owner)
        {
            var now = Environment.TickCount64;
            // Reports come no more often than every 250 ms. The first report waits for that
            // interval after the session was created.
            if (now - _lastReportAt < ProgressInterval.TotalMilliseconds) return;
            // The rate is bytes per second since the last report. 500,000 bytes over 250 ms gives
            // 2,000,000 B/s.
            Job.CurrentBytesPerSecond = (bytesThisSession - _lastReportBytes) * 1000.0 / (now - _lastReportAt);
            _lastReportAt = now;
            _lastReportBytes = bytesThisSession;
            owner.ReportProgress(Job);
        }

        public void CloseWriter()
        {
            Writer?.Dispose();
            Writer = null;
            WriterIndex = -1;
        }

        public async Task CloseAsync()
        {
            // Cancelling first stops the send loop's pending waits. The writer is closed next, and
            // the transport last.
            Cancellation.Cancel();
            CloseWriter();
            if (Transport is { } transport)
            {
                await transport.CloseAsync();
            }
        }
    }
}
