using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using System.Text.Json;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// A remote user asked this computer to send local files to one of the
/// remote user's devices.
/// </summary>
public sealed class RemoteSendRequestedEventArgs(
    string senderDeviceId,
    string transferId,
    long recipientUserId,
    string recipientDeviceId,
    string rootId,
    string relativePath) : EventArgs
{
    public string SenderDeviceId { get; } = senderDeviceId;

    /// <summary>
    /// Identifies the request; echoed back in the answer.
    /// </summary>
    public string TransferId { get; } = transferId;

    /// <summary>
    /// The recipient user and device are on the remote side: files go there, not back to the
    /// sender.
    /// </summary>
    public long RecipientUserId { get; } = recipientUserId;
    public string RecipientDeviceId { get; } = recipientDeviceId;

    public string RootId { get; } = rootId;

    /// <summary>
    /// Read together with RootId, which names the root that holds this path.
    /// </summary>
    public string RelativePath { get; } = relativePath;
}

/// <summary>
/// A locally generated ICE candidate.
/// </summary>
public sealed class PeerIceCandidateGeneratedEventArgs(
    string candidate,
    string sdpMid,
    int sdpMLineIndex) : EventArgs
{
    /// <summary>
    /// SdpMid and SdpMLineIndex identify the SDP media section that the candidate belongs to.
    /// </summary>
    public string Candidate { get; } = candidate;
    public string SdpMid { get; } = sdpMid;
    public int SdpMLineIndex { get; } = sdpMLineIndex;
}
