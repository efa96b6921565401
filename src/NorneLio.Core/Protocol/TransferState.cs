/*
 * Transfer lifecycle states and the two directions. TransferFormat maps each state to a label and
 * decides which actions show.
 */
namespace NorneLio.Core.Protocol;

public enum TransferState
{
    Created,
    WaitingReceiver,
    Negotiating,
    Connecting,
    Authenticating,
    Ready,
    Transferring,
    Verifying,
    Completed,
    Paused,
    WaitingNetwork,
    WaitingDevice,
    Migrating,
    Cancelled,
    Failed,
    Expired,
    AwaitingAccept,
    PeerOffline,
    PeerUnreachable,
    Rejected,
    CancelledBySender,
    CancelledByReceiver
}

public enum TransferDirection
{
    Send,
    Receive
}
