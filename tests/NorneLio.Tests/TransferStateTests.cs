/*
 * Checks every TransferState value in two ways. First, its wire name must map back to the same
 * value. Second, after one job per state is saved to a fresh SQLite store, the active query must
 * return exactly the non-terminal states while history returns every job.
 */
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using NorneLio.Storage;

namespace NorneLio.Tests;

public class TransferStateTests
{
    [Fact]
    public void EveryStateRoundTripsThroughTheWireName()
    {
        foreach (var state in Enum.GetValues<TransferState>())
        {
            Assert.Equal(state, TransferStateWire.FromWire(state.ToWire()));
        }
    }

    [Fact]
    public async Task TerminalStatesAreNotActiveInTheStore()
    {
        using var dir = new TempDir();
        var store = new SqliteTransferStore(dir.Path);
        foreach (var state in Enum.GetValues<TransferState>())
        {
            // Using the state's name as TransferId gives each job a distinct id, so no save
            // replaces another.
            await store.SaveAsync(new TransferJob
            {
                TransferId = state.ToString(),
                Direction = TransferDirection.Send,
                PeerUserId = 1,
                PeerDeviceId = "d",
                PeerDeviceName = "D",
                Files = [],
                State = state,
                CreatedAt = DateTimeOffset.UtcNow,
            });
        }

        var active = (await store.GetActiveAsync()).Select(j => j.State).ToHashSet();
        // These seven states must be absent from GetActiveAsync, and every other state must be
        // present.
        TransferState[] terminal = [TransferState.Completed, TransferState.Cancelled, TransferState.Failed, TransferState.Expired,
            TransferState.Rejected, TransferState.CancelledBySender, TransferState.CancelledByReceiver];
        Assert.Equal(Enum.GetValues<TransferState>().Except(terminal).ToHashSet(), active);
        // History counts one job per state, whether or not it is terminal.
        Assert.Equal(Enum.GetValues<TransferState>().Length, (await store.GetHistoryAsync()).Count);
    }
}
