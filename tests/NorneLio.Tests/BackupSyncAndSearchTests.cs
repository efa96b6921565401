/*
 * Tests backup-sync rules and peer search against the peer server that the fixture starts once and
 * shares across this class. Each test builds its devices with the Accounts helpers and writes real
 * files into their storage folders. It then drives IBackupSyncManager or IPeerSearchService and
 * checks the files that arrive and the run records the manager keeps. Transfers finish in the
 * background, so arrivals are awaited with Accounts.EventuallyAsync, and each device is disposed
 * through await using.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.PeerServer;

namespace NorneLio.Tests;

public class BackupSyncAndSearchTests(PeerServerFixture fixture) : IClassFixture<PeerServerFixture>
{
    private PeerServerHost Server => fixture.Server;

    [Fact]
    public async Task ARuleRunOnceSendsItsFilesToThePeerAndRecordsTheRun()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        var receiver = b.Get<IPeerTransferManager>();
        // Files only arrive once the receiver accepts the offer, so every offered transfer is
        // accepted into b's Received folder; the returned task is discarded.
        receiver.IncomingTransferOffered += (_, e) => _ = receiver.AcceptAsync(e.Job.TransferId, b.Storage.Sub("Received"));
        var folder = a.Storage.Sub("Docs");
        File.WriteAllText(Path.Combine(folder, "report.docx"), "report");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
        File.WriteAllText(Path.Combine(folder, "draft.tmp"), "scratch");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "sub", "old.docx.bak"), "backup copy");
        var manager = a.Get<IBackupSyncManager>();
        // Although all four patterns are listed, the assertions below expect only notes.txt and
        // report.docx to arrive, so draft.tmp and sub/old.docx.bak are left out of the run.
        var rule = manager.AddRule("Documents", SyncMode.OneWay, folder, ["*.docx", "*.txt", "*.tmp", "*.bak"], [], await a.TrustedAsync(b));

        await manager.RunOnceAsync(rule.RuleId);

        var received = Path.Combine(b.Storage.Path, "Received");
        // A file still being written ends in .part, so only finished files are counted, and the
        // wait ends when exactly two are present.
        await Accounts.EventuallyAsync(() => Directory.EnumerateFiles(received).Count(f => !f.EndsWith(".part")) == 2);
        // The names are sorted before comparing, so the check does not depend on the order in
        // which the directory is enumerated.
        Assert.Equal(["notes.txt", "report.docx"], Directory.EnumerateFiles(received).Select(Path.GetFileName).Order());
        var ran = Assert.Single(manager.GetRules());
        Assert.Equal(1, ran.RunCount);
        Assert.NotNull(ran.LastRunAt);
        // LastResult is the run summary as text; a OneWay rule only sends, so two uploads and no
        // downloads are expected.
        Assert.Equal("Uploaded=2, Downloaded=0, Conflicts=0", ran.LastResult);
        Assert.Equal(ran.LastRunAt, manager.GetHealth().LastRunAt);
        Assert.Empty(manager.GetHealth().RecentErrors);

        // RunCount stays at 1 after this call, so running a disabled rule does not count as a run.
        manager.SetEnabled(rule.RuleId, false);
        await manager.RunOnceAsync(rule.RuleId);
        Assert.Equal(1, Assert.Single(manager.GetRules()).RunCount);
        manager.RemoveRule(rule.RuleId);
        Assert.Empty(manager.GetRules());
    }

    [Fact]
    public async Task APeerSearchGathersTheFilesOfEveryDeviceThatAnswersWithThatDevicesIdAndName()
    {
        var (a, b) = await Accounts.PairedAsync(Server);
        await using var _a = a;
        await using var _b = b;
        // c has its own account and is paired only with a, so a's search reaches both b and c.
        await using var c = new TestDevice(Server);
        var email = Accounts.NewEmail();
        await Accounts.CreateAsync(Server, c.Api, email, "password-c1");
        await c.StartAsync(email, "password-c1", "Tablet");
        await Accounts.PairAsync(a, c);
        // Both roots hold one name containing "holiday" in some letter case, so the search is
        // expected to find two entries, and other.txt is not among them.
        var root = b.Get<IPersonalCloudManager>().AddRoot(b.Storage.Sub("Cloud"), "Cloud");
        Directory.CreateDirectory(Path.Combine(root.LocalPath, "Trips"));
        File.WriteAllText(Path.Combine(root.LocalPath, "Trips", "Holiday-Map.pdf"), "map");
        File.WriteAllText(Path.Combine(root.LocalPath, "other.txt"), "other");
        var tablet = c.Get<IPersonalCloudManager>().AddRoot(c.Storage.Sub("Cloud"), "Cloud");
        File.WriteAllText(Path.Combine(tablet.LocalPath, "holiday.jpg"), "photo");

        var results = await a.Get<IPeerSearchService>().SearchAsync("holiday");

        Assert.Equal(2, results.Count);
        var found = Assert.Single(results, r => r.DeviceId == b.DeviceId);
        Assert.Equal((b.DeviceId, "Laptop", root.RootId), (found.DeviceId, found.DeviceName, found.RootId));
        // RelativePath is built with forward slashes and starts at the root, and Size 3 is the
        // length of "map".
        Assert.Equal(("Holiday-Map.pdf", "Trips/Holiday-Map.pdf", 3L), (found.Entry.Name, found.Entry.RelativePath, found.Entry.Size));
        found = Assert.Single(results, r => r.DeviceId == c.DeviceId);
        Assert.Equal(("Tablet", tablet.RootId, "holiday.jpg"), (found.DeviceName, found.RootId, found.Entry.RelativePath));
    }

    [Fact]
    public async Task AnUploadThatFailsIsRecordedAsTheRunsErrorAndNotAsASuccess()
    {
        // Never signed in, so the signaling channel is down and each upload throws.
        await using var offline = new TestDevice(Server);
        var folder = offline.Storage.Sub("Docs");
        File.WriteAllText(Path.Combine(folder, "report.docx"), "report");
        var manager = offline.Get<IBackupSyncManager>();
        // This peer was never paired and the device never signed in, so the only possible outcome
        // is a failed upload.
        var rule = manager.AddRule("Documents", SyncMode.OneWay, folder, [], [], new PeerDevice { DeviceId = "dev_peer", Name = "Laptop", TargetUserId = 2 });

        await manager.RunOnceAsync(rule.RuleId);

        var ran = Assert.Single(manager.GetRules());
        // A failed upload is left out of the Uploaded count, keeps LastSuccessAt null, raises
        // ErrorCount and puts an error that names the file into the health report.
        Assert.Equal("Uploaded=0, Downloaded=0, Conflicts=0", ran.LastResult);
        Assert.Null(ran.LastSuccessAt);
        Assert.Equal(1, ran.ErrorCount);
        Assert.Contains("report.docx", Assert.Single(manager.GetHealth().RecentErrors));
    }
}
