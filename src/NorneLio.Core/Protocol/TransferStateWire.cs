/*
 * Converts transfer states to and from lowercase snake_case strings for the wire. The two switches
 * are exact inverses over the same twenty-two states, so a state added to one must also be added
 * to the other, or the round trip breaks.
 */
namespace NorneLio.Core.Protocol;

public static class TransferStateWire
{
    /// <summary>
    /// Extension method on TransferState. For example, WaitingNetwork becomes "waiting_network".
    /// Any value not listed here, such as an unlisted enum member or an arbitrary integer cast to
    /// TransferState, throws ArgumentOutOfRangeException instead of producing a string.
    /// </summary>
    public static string ToWire(this TransferState state) => state switch
    {
        TransferState.Created => "created",
        TransferState.WaitingReceiver => "waiting_receiver",
        TransferState.Negotiating => "negotiating",
        TransferState.Connecting => "connecting",
        TransferState.Authenticating => "authenticating",
        TransferState.Ready => "ready",
        TransferState.Transferring => "transferring",
        TransferState.Verifying => "verifying",
        TransferState.Completed => "completed",
        TransferState.Paused => "paused",
        TransferState.WaitingNetwork => "waiting_network",
        TransferState.WaitingDevice => "waiting_device",
        TransferState.Migrating => "migrating",
        TransferState.Cancelled => "cancelled",
        TransferState.Failed => "failed",
        TransferState.Expired => "expired",
        TransferState.AwaitingAccept => "awaiting_accept",
        TransferState.PeerOffline => "peer_offline",
        TransferState.PeerUnreachable => "peer_unreachable",
        TransferState.Rejected => "rejected",
        TransferState.CancelledBySender => "cancelled_by_sender",
        TransferState.CancelledByReceiver => "cancelled_by_receiver",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, null)
    };

    /// <summary>
    /// Matching is exact and case-sensitive. "peer_offline" returns PeerOffline, but "Peer_Offline"
    /// or " peer_offline" throws ArgumentException. A null input matches no constant either, so it
    /// also reaches the throwing default arm.
    /// </summary>
    public static TransferState FromWire(string value) => value switch
    {
        "created" => TransferState.Created,
        "waiting_receiver" => TransferState.WaitingReceiver,
        "negotiating" => TransferState.Negotiating,
        "connecting" => TransferState.Connecting,
        "authenticating" => TransferState.Authenticating,
        "ready" => TransferState.Ready,
        "transferring" => TransferState.Transferring,
        "verifying" => TransferState.Verifying,
        "completed" => TransferState.Completed,
        "paused" => TransferState.Paused,
        "waiting_network" => TransferState.WaitingNetwork,
        "waiting_device" => TransferState.WaitingDevice,
        "migrating" => TransferState.Migrating,
        "cancelled" => TransferState.Cancelled,
        "failed" => TransferState.Failed,
        "expired" => TransferState.Expired,
        "awaiting_accept" => TransferState.AwaitingAccept,
        "peer_offline" => TransferState.PeerOffline,
        "peer_unreachable" => TransferState.PeerUnreachable,
        "rejected" => TransferState.Rejected,
        "cancelled_by_sender" => TransferState.CancelledBySender,
        "cancelled_by_receiver" => TransferState.CancelledByReceiver,
        _ => throw new ArgumentException("Unknown transfer state: " + value, nameof(value))
    };
}
