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
    event EventHandler Opened;
    event EventHandler<Exception?>? Closed;
    event EventHandler<PeerSignalingEventArgs>? PeerEvent;

    Task ConnectAsync(string accessToken, PeerCapabilities capabilities, CancellationToken ct = default);
    Task CloseAsync(CancellationToken ct = default);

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

    Task SendRouteAsync(JsonElement payload, CancellationToken ct = default);

    Task SendBadgeUpdateAsync(int count, CancellationToken ct = default);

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
