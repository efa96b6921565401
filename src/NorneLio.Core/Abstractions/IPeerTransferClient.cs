/*
 * Declares peer file-transfer contracts: senders return result records, a receiver raises incoming
 * and progress events carrying a TransferJob, and signaling events wrap raw JSON.
 */
using NorneLio.Core.Models;
using System.Text.Json;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// Carries one signaling event as its name and unparsed JSON payload.
/// </summary>
public sealed class PeerSignalingEventArgs(string eventName, JsonElement payload) : EventArgs
{
    public string Event => eventName;
    public JsonElement Payload => payload;
}

/// <summary>
/// Initiator side: sends a file to a trusted peer.
/// </summary>
public interface IPeerFileSender
{
    /// <summary>
    /// The result pairs the target id with the job and a nullable error.
    /// </summary>
    Task<SendResult> SendAsync(
        string targetDeviceId, SendablePath source, CancellationToken ct = default);
}

public interface IUploadPeerSender
{
    Task<UploadResult> SendAsync(Upload upload, CancellationToken ct = default);
}


/// <summary>
/// Receiver side: raises incoming-transfer and progress events.
/// </summary>
public interface IPeerFileReceiver
{
    event EventHandler<IncomingTransferEventArgs>? IncomingTransfer;
    event EventHandler<TransferProgressEventArgs>? Progress;
}

/// <summary>Publishes transfer lifecycle notifications.</summary>
public interface IPeerTransferNotificationService
{
    void StartListening();
}

public sealed record SendResult(string TargetDeviceId, TransferJob Job, Exception? Error);

public sealed class IncomingTransferEventArgs(TransferJob job) : EventArgs
{
    public TransferJob Job => job;
}

/// <summary>
/// Progress events expose the whole job rather than a separate byte count.
/// </summary>
public sealed class TransferProgressEventArgs(TransferJob job) : EventArgs
{
    public TransferJob Job => job;
}
