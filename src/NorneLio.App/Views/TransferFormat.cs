/*
 * Turns transfer data into display text and visibility flags for the transfer list and offer
 * dialog. Bytes and Progress build size text in binary units, and StateLabel picks a localized
 * label for each state. The Can* members map a state to Visible or Collapsed through ToVisibility,
 * and CanCancel rests on IsTerminal, so every state outside that terminal set keeps the cancel
 * action. All text comes from Loc keys except the two arrows and the enum-name fallback.
 */
using Microsoft.UI.Xaml;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;

namespace NorneLio.App.Views;

// How a transfer reads in the transfer list and the incoming offer dialog, and which of its
// actions are offered in each state the transfer engine moves it through.
internal static class TransferFormat
{
    /// <summary>
    /// Each branch tests the smallest unit the value stays under, in powers of 1024. For example,
    /// 1536 fails &lt; 1024 but passes &lt; 1048576, and Scaled(1536, 1) gives 1.5 for Format_KB.
    /// Values under 1024, negatives included, show as whole bytes, and anything from 1024^4 up
    /// shows in TB however large.
    /// </summary>
    public static string Bytes(long bytes) => bytes switch
    {
        < 1024 => Loc.Format("Format_Bytes", bytes),
        < 1024 * 1024 => Loc.Format("Format_KB", Scaled(bytes, 1)),
        < 1024L * 1024 * 1024 => Loc.Format("Format_MB", Scaled(bytes, 2)),
        < 1024L * 1024 * 1024 * 1024 => Loc.Format("Format_GB", Scaled(bytes, 3)),
        _ => Loc.Format("Format_TB", Scaled(bytes, 4)),
    };

    /// <summary>
    /// Any direction other than Send gets the down arrow.
    /// </summary>
    public static string DirectionArrow(TransferDirection direction) =>
        direction == TransferDirection.Send ? "↑" : "↓";

    /// <summary>
    /// A single file shows its own name. Any other count, including an empty list, goes through the
    /// plural key with that count, so files[0] is read only when it exists.
    /// </summary>
    public static string FileSummary(IReadOnlyList<TransferFileProgress> files) =>
        files.Count == 1 ? files[0].Metadata.Name : Loc.Plural("Transfers_Files", files.Count);

    public static string PeerLabel(TransferDirection direction, string peerName) =>
        direction == TransferDirection.Send
            ? Loc.Format("Transfers_ToPeer", peerName)
            : Loc.Format("Transfers_FromPeer", peerName);

    /// <summary>
    /// Direction changes the wording only for Transferring, Completed, Rejected and the two
    /// cancelled-by states. The side that did the cancelling sees plain Cancelled, while the other
    /// side sees who cancelled. An unlisted value falls back to its enum name.
    /// </summary>
    public static string StateLabel(TransferState state, TransferDirection direction)
    {
        var sending = direction == TransferDirection.Send;
        return state switch
        {
            TransferState.Created => Loc.Get("Transfers_State_Created"),
            TransferState.WaitingReceiver => Loc.Get("Transfers_State_WaitingReceiver"),
            TransferState.Negotiating => Loc.Get("Transfers_State_Negotiating"),
            TransferState.Connecting => Loc.Get("Transfers_State_Connecting"),
            TransferState.Authenticating => Loc.Get("Transfers_State_Authenticating"),
            TransferState.Ready => Loc.Get("Transfers_State_Ready"),
            TransferState.Transferring => sending ? Loc.Get("Transfers_State_Sending") : Loc.Get("Transfers_State_Receiving"),
            TransferState.Verifying => Loc.Get("Transfers_State_Verifying"),
            TransferState.Completed => sending ? Loc.Get("Transfers_State_Sent") : Loc.Get("Transfers_State_Received"),
            TransferState.Paused => Loc.Get("Transfers_State_Paused"),
            TransferState.WaitingNetwork => Loc.Get("Transfers_State_WaitingNetwork"),
            TransferState.WaitingDevice => Loc.Get("Transfers_State_WaitingDevice"),
            TransferState.Migrating => Loc.Get("Transfers_State_Migrating"),
            TransferState.Cancelled => Loc.Get("Transfers_State_Cancelled"),
            TransferState.Failed => Loc.Get("Transfers_State_Failed"),
            TransferState.Expired => Loc.Get("Transfers_State_Expired"),
            TransferState.AwaitingAccept => Loc.Get("Transfers_State_AwaitingAccept"),
            TransferState.PeerOffline => Loc.Get("Transfers_State_PeerOffline"),
            TransferState.PeerUnreachable => Loc.Get("Transfers_State_PeerUnreachable"),
            TransferState.Rejected => sending ? Loc.Get("Transfers_State_RejectedByReceiver") : Loc.Get("Transfers_State_Rejected"),
            TransferState.CancelledBySender => sending ? Loc.Get("Transfers_State_Cancelled") : Loc.Get("Transfers_State_CancelledBySender"),
            TransferState.CancelledByReceiver => sending ? Loc.Get("Transfers_State_CancelledByReceiver") : Loc.Get("Transfers_State_Cancelled"),
            _ => state.ToString(),
        };
    }

    public static string Progress(long transferredBytes, long totalBytes) =>
        Loc.Format("Transfers_Progress", Bytes(transferredBytes), Bytes(totalBytes));

    public static Visibility HasError(string? errorMessage) => ToVisibility(!string.IsNullOrEmpty(errorMessage));

    /// <summary>
    /// Connecting counts as pausable along with Transferring.
    /// </summary>
    public static Visibility CanPause(TransferState state) =>
        ToVisibility(state is TransferState.Transferring or TransferState.Connecting);

    public static Visibility CanResume(TransferState state) => ToVisibility(state is TransferState.Paused);

    /// <summary>
    /// Rejected is also in IsTerminal, so a rejected transfer offers Retry but not Cancel.
    /// PeerOffline and PeerUnreachable are not terminal, so they offer both.
    /// </summary>
    public static Visibility CanRetry(TransferState state) =>
        ToVisibility(state is TransferState.Failed or TransferState.PeerOffline
            or TransferState.PeerUnreachable or TransferState.Rejected);

    public static Visibility CanCancel(TransferState state) => ToVisibility(!IsTerminal(state));

    public static Visibility CanOpenFolder(TransferState state) => ToVisibility(state is TransferState.Completed);

    // The same states TransfersViewModel.RemovableHistory clears from the log.
    public static Visibility CanRemoveHistory(bool isHistoryItem, TransferState state) =>
        ToVisibility(isHistoryItem && (state is TransferState.Completed or TransferState.CancelledBySender
            or TransferState.CancelledByReceiver or TransferState.Failed));

    private static bool IsTerminal(TransferState state) =>
        state is TransferState.Completed or TransferState.CancelledBySender or TransferState.CancelledByReceiver
            or TransferState.Rejected or TransferState.Failed or TransferState.Cancelled or TransferState.Expired;

    /// <summary>
    /// Divides by 1024 raised to power and keeps at most one decimal, in the current culture's
    /// number format. At power 1, 1536 gives 1.5 and 2048 gives 2.
    /// </summary>
    private static string Scaled(long bytes, int power) => (bytes / Math.Pow(1024, power)).ToString("0.#");

    private static Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}
