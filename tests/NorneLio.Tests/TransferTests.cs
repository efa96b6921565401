/*
 * Runs file transfers end to end between two paired devices. The cases are a folder send, sending
 * to many recipients, a reject followed by a retry after a restart, pause and resume, cancel, a
 * checksum mismatch, and a sender that stops mid-file. Random file contents let byte-for-byte
 * comparison prove delivery. The sender's bandwidth limit is lowered where the test must act while
 * a file is still in flight. Job states change asynchronously, so the tests wait on them through
 * Accounts.EventuallyAsync and look jobs up in active jobs or history through Job.
 */
using System.Security.Cryptography;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using NorneLio.PeerServer;
using NorneLio.Transfer;

namespace NorneLio.Tests;

public class TransferTests(PeerServerFixture fixture) : IClassFixture<PeerServerFixture>
{
    private PeerServerHost Server => fixture.Server;

    /// <summary>Accepts every offer into the receive folder, as MainWindow does with auto-receive.</summary>
    private static void AcceptIntoReceiveFolder(TestDevice device)
    {
        var manager = device.Get<IPeerTransferManager>();
        manager.IncomingTransferOffered += (_, e) =>
            _ = manager.AcceptAsync(e.Job.TransferId, device.Get<IAppSettingsStore>().Get().ReceiveFolder!);
    }

    private static string WriteFile(string folder, string name, int size)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    private static TransferJob? Job(TestDevice device, string transferId) =>
        device.Get<IPeerTransferManager>().ActiveJobs.FirstOrDefault(j => j.TransferId == transferId)
        ?? device.Get<IPeerTransferManager>().GetHistoryAsync().Result.SingleOrDefault(j => j.TransferId == transferId);

    [Fact]
    public async Task AFolderIsSentVerifiedAndReported()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        AcceptIntoReceiveFolder(b);
        var source = a.Storage.Sub("Album");
        // The source is 5,000 bytes here plus 70,000 in the subfolder, which is the 75,000
        // transferred bytes asserted below.
        WriteFile(source, "cover.jpg", 5_000);
        WriteFile(Path.Combine(source, "disc 1"), "track.mp3", 70_000);
        var states = new List<TransferState>();
        // The lock is needed because TransferUpdated may be raised on other threads while the
        // assertion reads the list.
        a.Get<IPeerTransferManager>().TransferUpdated += (_, e) => { lock (states) states.Add(e.Job.State); };

        var (files, folders) = FolderSendPlan.Build(source);
        var sent = await a.Get<IPeerTransferManager>().SendFilesAsync(b.UserId, b.DeviceId, "Laptop", files, folders);

        await Accounts.EventuallyAsync(() => sent.State == TransferState.Completed);
        var received = Path.Combine(b.Storage.Path, "Received", "Album");
        // This relies on FolderSendPlan.Build listing cover.jpg first and track.mp3 second, and on
        // the receiver keeping the Album folder with its subfolder.
        Assert.Equal(File.ReadAllBytes(files[0]), File.ReadAllBytes(Path.Combine(received, "cover.jpg")));
        Assert.Equal(File.ReadAllBytes(files[1]), File.ReadAllBytes(Path.Combine(received, "disc 1", "track.mp3")));
        await Accounts.EventuallyAsync(() => Job(b, sent.TransferId)?.State == TransferState.Completed);
        Assert.Equal("Desk PC", Job(b, sent.TransferId)!.PeerDeviceName);
        Assert.Equal("lan", sent.SelectedTransport);
        Assert.Equal(75_000, sent.TransferredBytes);
        lock (states) Assert.Contains(TransferState.Transferring, states);
        // The server must also have recorded a completed two-file transfer for the receiving
        // device.
        await Accounts.EventuallyAsync(() => Server.CompletedTransfers.Any(t => t.RecipientDeviceId == b.DeviceId && t.FileCount == 2));
        // No .part file may remain anywhere under the received folder once the transfer has
        // completed.
        Assert.Empty(Directory.EnumerateFiles(received, "*.part", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task SendingToManyGivesEachRecipientItsJobAndAnOfflineOneEndsPeerOffline()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        AcceptIntoReceiveFolder(b);
        var file = WriteFile(a.Storage.Sub("Out"), "note.txt", 1_000);

        var results = await a.Get<IPeerTransferManager>().SendFilesToManyAsync(
            [(b.UserId, b.DeviceId, "Laptop"), (b.UserId, "dev_nowhere", "Gone")], [file]);

        Assert.Equal(2, results.Count);
        // Neither result carries an error, so an unreachable recipient still gets a job, and that
        // job ends in PeerOffline.
        Assert.All(results, r => Assert.Null(r.Error));
        await Accounts.EventuallyAsync(() => results[0].Job.State == TransferState.Completed);
        await Accounts.EventuallyAsync(() => results[1].Job.State == TransferState.PeerOffline);
    }

    [Fact]
    public async Task ARejectedSendIsRetriedFromHistoryAfterTheSenderRestartsAndThenCompletes()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        var receiver = b.Get<IPeerTransferManager>();
        var offers = 0;
        receiver.IncomingTransferOffered += (_, e) =>
            _ = ++offers == 1 ? receiver.RejectAsync(e.Job.TransferId) : receiver.AcceptAsync(e.Job.TransferId, b.Storage.Sub("Received"));
        var file = WriteFile(a.Storage.Sub("Out"), "report.pdf", 3_000);

        var job = await a.Get<IPeerTransferManager>().SendFilesAsync(b.UserId, b.DeviceId, "Laptop", [file]);
        await Accounts.EventuallyAsync(() => job.State == TransferState.Rejected);
        await a.RestartAsync();
        // After the restart, the job must still appear in history, loaded by the new container.
        var listed = Assert.Single(await a.Get<IPeerTransferManager>().GetHistoryAsync(), j => j.TransferId == job.TransferId);
        await a.Get<IPeerTransferManager>().RetryAsync(listed.TransferId);

        // The job object returned earlier belongs to the old container, so the sender's state is
        // looked up again through Job.
        await Accounts.EventuallyAsync(() => Job(a, job.TransferId)?.State == TransferState.Completed
            && Job(b, job.TransferId)?.State == TransferState.Completed);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(b.Storage.Path, "Received", "report.pdf")));
    }

    [Fact]
    public async Task APausedTransferResumesFromTheBytesAlreadyReceived()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        AcceptIntoReceiveFolder(b);
        var settings = a.Get<IAppSettingsStore>();
        // The 600,000-byte file takes several seconds at 200 KBps, which leaves time to pause
        // after the first 100,000 bytes.
        settings.Save(settings.Get() with { BandwidthLimitKBps = 200 });
        var file = WriteFile(a.Storage.Sub("Out"), "movie.mp4", 600_000);
        var subtitles = WriteFile(Path.Combine(a.Storage.Sub("Out"), "subs"), "movie.srt", 2_000);
        var sender = a.Get<IPeerTransferManager>();

        var (files, folders) = FolderSendPlan.Build(a.Storage.Sub("Out"));
        var job = await sender.SendFilesAsync(b.UserId, b.DeviceId, "Laptop", files, folders);
        // The receiver pauses the transfer, and the sender's job must follow it into Paused.
        await Accounts.EventuallyAsync(() => Job(b, job.TransferId)?.TransferredBytes > 100_000);
        await b.Get<IPeerTransferManager>().PauseAsync(job.TransferId);
        await Accounts.EventuallyAsync(() => job.State == TransferState.Paused);
        var part = Path.Combine(b.Storage.Path, "Received", "Out", "movie.mp4.part");
        var kept = new FileInfo(part).Length;
        // The partial file must have grown past 100,000 bytes without being complete.
        Assert.InRange(kept, 100_000, 599_999);

        settings.Save(settings.Get() with { BandwidthLimitKBps = 0 });
        long firstAfterResume = -1;
        sender.TransferUpdated += (_, e) =>
        {
            // CompareExchange keeps only the byte count of the first Transferring update after the
            // resume.
            if (e.Job.State == TransferState.Transferring) Interlocked.CompareExchange(ref firstAfterResume, e.Job.TransferredBytes, -1);
        };
        await b.Get<IPeerTransferManager>().ResumeAsync(job.TransferId);

        await Accounts.EventuallyAsync(() => job.State == TransferState.Completed);
        // A first count of at least the kept length shows the resume continued from the part file
        // and did not start again from zero.
        Assert.True(firstAfterResume >= kept);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(b.Storage.Path, "Received", "Out", "movie.mp4")));
        // The file not begun before the pause lands in its own folder, not a nested copy.
        Assert.Equal(File.ReadAllBytes(subtitles), File.ReadAllBytes(Path.Combine(b.Storage.Path, "Received", "Out", "subs", "movie.srt")));
    }

    [Fact]
    public async Task ACancelEndsBothSidesAndRemovesThePartialFile()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        AcceptIntoReceiveFolder(b);
        var settings = a.Get<IAppSettingsStore>();
        // At 100 KBps the 400,000-byte file is still in flight when the receiver cancels after
        // 20,000 bytes.
        settings.Save(settings.Get() with { BandwidthLimitKBps = 100 });
        var file = WriteFile(a.Storage.Sub("Out"), "big.iso", 400_000);

        var job = await a.Get<IPeerTransferManager>().SendFilesAsync(b.UserId, b.DeviceId, "Laptop", [file]);
        await Accounts.EventuallyAsync(() => job.TransferredBytes > 20_000);
        await b.Get<IPeerTransferManager>().CancelAsync(job.TransferId);

        await Accounts.EventuallyAsync(() => job.State == TransferState.CancelledByReceiver);
        Assert.Equal(TransferState.CancelledByReceiver, Job(b, job.TransferId)?.State);
        // The top level of Received must be empty, so the partial file is gone.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(b.Storage.Path, "Received")));
        Assert.DoesNotContain(a.Get<IPeerTransferManager>().ActiveJobs, j => j.TransferId == job.TransferId);
    }

    [Fact]
    public async Task AChecksumMismatchFailsBothSidesWithTheReason()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        var file = WriteFile(a.Storage.Sub("Out"), "changed.txt", 2_000);
        var receiver = b.Get<IPeerTransferManager>();
        receiver.IncomingTransferOffered += (_, e) =>
        {
            // The source bytes are replaced before the accept, so the received content cannot
            // match the checksum expected for the offer.
            File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(2_000)); // changed after it was offered
            _ = receiver.AcceptAsync(e.Job.TransferId, b.Storage.Sub("Received"));
        };

        var job = await a.Get<IPeerTransferManager>().SendFilesAsync(b.UserId, b.DeviceId, "Laptop", [file]);

        await Accounts.EventuallyAsync(() => job.State == TransferState.Failed);
        var received = Job(b, job.TransferId)!;
        Assert.Equal(TransferState.Failed, received.State);
        Assert.Contains("Checksum mismatch", received.ErrorMessage);
        // On the sender side only some error message is required, not the receiver's exact
        // wording.
        Assert.NotNull(job.ErrorMessage);
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(b.Storage.Path, "Received")));
    }

    [Fact]
    public async Task ASenderThatStopsMidFileIsRetriedAfterARestartAndTheReceiverContinuesThePart()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        var receiver = b.Get<IPeerTransferManager>();
        TransferState? reofferedIn = null;
        receiver.IncomingTransferOffered += (_, e) =>
        {
            // MainWindow: a first offer goes to the receive folder; one partly received again
            // goes into the folder that holds the part.
            var part = e.Job.Files.FirstOrDefault(f => f.BytesTransferred > 0 && f.LocalPath.Length > 0)?.LocalPath;
            // This records the state a re-offer carries; the test expects AwaitingAccept.
            if (part is not null) reofferedIn = e.Job.State;
            _ = receiver.AcceptAsync(e.Job.TransferId, part is null ? b.Storage.Sub("Received") : Path.GetDirectoryName(part)!);
        };
        var settings = a.Get<IAppSettingsStore>();
        settings.Save(settings.Get() with { BandwidthLimitKBps = 200 });
        var file = WriteFile(a.Storage.Sub("Out"), "backup.zip", 500_000);
        var sender = a.Get<IPeerTransferManager>();
        var job = await sender.SendFilesAsync(b.UserId, b.DeviceId, "Laptop", [file]);
        await Accounts.EventuallyAsync(() => job.TransferredBytes > 50_000);

        // Only the transfer manager stops, not the whole device, and the receiver must then mark
        // the job PeerUnreachable.
        await sender.StopAsync();
        await Accounts.EventuallyAsync(() => Job(b, job.TransferId)?.State == TransferState.PeerUnreachable);
        settings.Save(settings.Get() with { BandwidthLimitKBps = 0 });
        await sender.StartAsync();
        // StartAsync reloads jobs from the store as new objects, so from here on the test waits on
        // the reloaded job rather than the original.
        var reloaded = sender.ActiveJobs.Single(j => j.TransferId == job.TransferId);
        Assert.Equal(TransferState.PeerUnreachable, reloaded.State);
        await sender.RetryAsync(job.TransferId);

        await Accounts.EventuallyAsync(() => reloaded.State == TransferState.Completed);
        Assert.Equal(TransferState.AwaitingAccept, reofferedIn);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(b.Storage.Path, "Received", "backup.zip")));

        // Deleting the entry must remove it from the history that GetHistoryAsync returns.
        await sender.DeleteHistoryAsync(job.TransferId);
        Assert.DoesNotContain(await sender.GetHistoryAsync(), j => j.TransferId == job.TransferId);
    }
}
