using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using System.Text.Json;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// WebSocket signaling client.
///
/// Other server events are surfaced as raw name + payload.
/// </summary>
public interface IPeerSignalingClient : IAsyncDisposable
{
    event EventHandler? Connected;
    event EventHandler<string>? Disconnected;
    event EventHandler<PeerSignalingEventArgs>? EventReceived;

    /// <summary>
    /// The bool-returning sends below report false instead of throwing when this is false.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>Connects with a one-time ticket, as the device with this installation id.</summary>
    Task ConnectAsync(string installationId, string oneTimeTicket, PeerCapabilities capabilities, CancellationToken ct = default);
    Task CloseAsync();

    /// <summary>Sends one event; false when not connected or the send failed.</summary>
    Task<bool> SendAsync(string eventName, object? payload = null, CancellationToken ct = default);

    /// <summary>
    /// Every send addresses one device of one user by user id plus device id, and is tied to one
    /// transfer.
    /// </summary>
    Task<bool> SendSignalAsync<TSignal>(string eventName, long targetUserId, string targetDeviceId, string transferId, TSignal signal, CancellationToken ct = default);

    /// <summary>
    /// Lists the offered files. The cloud tag and the source and initiator device ids are optional,
    /// and each defaults to null.
    /// </summary>
    Task<bool> SendTransferOfferAsync(long targetUserId, string targetDeviceId, string transferId, IReadOnlyList<PeerFileMetadata> files, PersonalCloudTransferTag? cloudTag = null, string? sourceDeviceId = null, string? initiatorDeviceId = null, CancellationToken ct = default);

    /// <summary>
    /// Asks the target device to send the file at rootId plus relativePath to a third device, the
    /// recipient.
    /// </summary>
    Task<bool> SendRemoteSendRequestAsync(long targetUserId, string targetDeviceId, string transferId, long recipientUserId, string recipientDeviceId, string rootId, string relativePath, CancellationToken ct = default);

    /// <summary>Sends a transfer_* control event to one peer device.</summary>
    Task<bool> SendTransferResponseAsync(string eventName, long targetUserId, string targetDeviceId, string transferId, CancellationToken ct = default);

    /// <summary>
    /// Tells the sender which file and byte offset to continue from. acceptedIndices defaults to
    /// null.
    /// </summary>
    Task<bool> SendTransferAcceptAsync(long targetUserId, string targetDeviceId, string transferId, int resumeFileIndex, long resumeFromBytes, IReadOnlyList<int>? acceptedIndices = null, CancellationToken ct = default);

    Task<bool> SendTransferStateAsync(long targetUserId, string targetDeviceId, string transferId, TransferState state, bool? verified = null, CancellationToken ct = default);

    Task<bool> SendPairingConfirmCodeAsync(long targetUserId, string targetDeviceId, string pairingId, string code, CancellationToken ct = default);

    /// <summary>
    /// Unlike the sends above, these name only a target device id, with no user id, and return no
    /// success flag.
    /// </summary>
    Task SendOfferAsync(
        string targetDeviceId, string transferId, string sdp, CancellationToken ct = default);

    /// <summary>Offer variant with a prebuilt payload.</summary>
    Task SendOfferAsync(
        string targetDeviceId, string transferId, JsonElement payload, CancellationToken ct = default);

    /// <summary>
    /// Answer to an offer.
    /// </summary>
    Task SendAnswerAsync(
        string targetDeviceId, string transferId, string sdp,
        string? selectedCapabilitiesHash, CancellationToken ct = default);

    Task SendIceCandidateAsync(
        string targetDeviceId, string transferId, string candidate,
        string sdpMid, int sdpMLineIndex, CancellationToken ct = default);

    Task SendTransferRejectAsync(
        string targetDeviceId, string transferId, string reason, CancellationToken ct = default);

    Task SendWebRtcCloseAsync(string targetDeviceId, string transferId, CancellationToken ct = default);

    /// <summary>
    /// The payload is passed through as a prebuilt JSON element.
    /// </summary>
    Task SendRouteAsync(JsonElement payload, CancellationToken ct = default);

    Task SendBadgeUpdateAsync(int count, CancellationToken ct = default);

    /// <summary>
    /// User ids are strings here, while the transfer sends above use long.
    /// </summary>
    Task SendChatMessageAsync(
        string recipientUserId, string conversationId,
        string message, CancellationToken ct = default);

    Task SendChatConversationReadAsync(
        string otherUserId, long? through = null, CancellationToken ct = default);

    /// <summary>
    /// Sends a policy ask for a transfer. Returns the transfer id used.
    /// </summary>
    Task<string> SendPolicyAskAsync(
        string targetDeviceId, string policy, string rootId, string relativePath,
        string? conflictResolution = null, string? deviceName = null,
        string? transferId = null, CancellationToken ct = default);

    /// <summary>
    /// Answers a policy ask: approved, or denied with an optional reason.
    /// </summary>
    Task SendPolicyResultAsync(
        string targetDeviceId, string transferId, bool approved,
        string? denyReason = null, PeerResolvedSpec? resolvedSpec = null,
        CancellationToken ct = default);
}
