/*
 * Tests the personal cloud in four ways: local file operations inside roots, share links, remote
 * access by a paired device under its granted permissions, and where transfers and backups land.
 * Local tests build PersonalCloudManager and SharingManager over a TempDir. They build a second
 * manager over the same store to show that roots and links are saved. Remote tests pair two
 * devices on the shared server, grant permissions and then call IPersonalCloudRemoteService or
 * send tagged transfers. Many assertions check that a path reaching outside a root or another
 * device's backup folder is refused.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using NorneLio.PeerServer;
using NorneLio.PersonalCloud;
using NorneLio.Storage;

namespace NorneLio.Tests;

public class PersonalCloudTests(PeerServerFixture fixture) : IClassFixture<PeerServerFixture>
{
    private PeerServerHost Server => fixture.Server;

    [Fact]
    public void TheCloudOnThisPcManagesFilesInsideItsRoots()
    {
        using var dir = new TempDir();
        // The roots are saved under "store", so the second manager built over the same folder
        // below reads the root back with its name trimmed.
        var manager = new PersonalCloudManager(new LocalPersonalCloudRootStore(dir.Sub("store")));
        var root = manager.AddRoot(dir.Sub("Cloud"), " Photos ");
        File.WriteAllText(Path.Combine(root.LocalPath, "a.txt"), "hello");

        // These steps leave only Copy/b.txt in the root, 5 bytes long from "hello", because Trips
        // is deleted after it is copied.
        manager.CreateFolder(root.RootId, "", "Trips");
        manager.Rename(root.RootId, "a.txt", "b.txt");
        manager.Move(root.RootId, "b.txt", "Trips/b.txt");
        manager.Copy(root.RootId, "Trips", "Copy");
        manager.Delete(root.RootId, "Trips");

        Assert.Equal("Photos", Assert.Single(new PersonalCloudManager(new LocalPersonalCloudRootStore(dir.Path + "/store")).GetRoots()).DisplayName);
        Assert.Equal(["Copy"], manager.ListEntries(root.RootId, "").Select(e => e.Name));
        var copied = Assert.Single(manager.ListEntries(root.RootId, "Copy"));
        Assert.Equal(("Copy/b.txt", 5L), (copied.RelativePath, copied.Size));
        Assert.True(manager.GetStorageInfo(root.RootId).FreeBytes > 0);
        // "../store" resolves outside the root and is refused.
        Assert.Throws<UnauthorizedAccessException>(() => manager.ListEntries(root.RootId, "../store"));
        // Roots cannot nest: a root inside an existing root and a root holding one are both
        // refused.
        Assert.Throws<InvalidOperationException>(() => manager.AddRoot(Path.Combine(root.LocalPath, "Copy"), "Inside"));
        Assert.Throws<InvalidOperationException>(() => manager.AddRoot(dir.Path, "Around"));
        // An empty path is the root itself, so it cannot be renamed, and "Copy/.." resolves to the
        // root as well.
        Assert.Throws<UnauthorizedAccessException>(() => manager.Rename(root.RootId, "", "Moved"));
        Assert.Throws<UnauthorizedAccessException>(() => manager.Delete(root.RootId, "Copy/.."));
        // Copying a folder into itself fails, and the next line shows Copy is left as it was.
        Assert.Throws<IOException>(() => manager.Copy(root.RootId, "Copy", "Copy/Inner"));
        Assert.Equal(["b.txt"], manager.ListEntries(root.RootId, "Copy").Select(e => e.Name));
        manager.RemoveRoot(root.RootId);
        Assert.Empty(manager.GetRoots());
    }

    [Fact]
    public void ShareLinksAreCreatedInsideARootAndRevoked()
    {
        using var dir = new TempDir();
        var cloud = new PersonalCloudManager(new LocalPersonalCloudRootStore(dir.Path));
        var root = cloud.AddRoot(dir.Sub("Cloud"), "Cloud");
        // SharingManager is given the cloud manager, and the asserts below show an unknown root
        // and a path outside the root are refused.
        var sharing = new SharingManager(new LocalShareLinkStore(dir.Path), cloud);
        var expires = DateTimeOffset.UtcNow.AddDays(7);

        var guarded = sharing.CreateLink(root.RootId, "docs/report.pdf", "s3cret", expires, 3);
        var open = sharing.CreateLink(root.RootId, "", null, null, null);
        var again = sharing.CreateLink(root.RootId, "docs/report.pdf", "s3cret", null, null);
        sharing.Revoke(open.LinkId);

        Assert.Equal((expires, 3), (guarded.ExpiresAt!.Value, guarded.MaxDownloads!.Value));
        Assert.DoesNotContain("s3cret", guarded.PasswordHash);
        // Two links with the same password get different hashes, and neither hash contains the
        // password text.
        Assert.NotEqual(guarded.PasswordHash, again.PasswordHash);
        Assert.Null(open.PasswordHash);
        Assert.True(guarded.LinkId.Length >= 22);
        // A new manager over the same folder reads all three links back; Revoke marks the link and
        // keeps it.
        var links = new SharingManager(new LocalShareLinkStore(dir.Path), cloud).GetLinks();
        Assert.Equal(3, links.Count);
        Assert.True(links.Single(l => l.LinkId == open.LinkId).Revoked);
        Assert.False(links.Single(l => l.LinkId == guarded.LinkId).Revoked);
        Assert.Throws<UnauthorizedAccessException>(() => sharing.CreateLink(root.RootId, "../../etc/passwd", null, null, null));
        Assert.Throws<InvalidOperationException>(() => sharing.CreateLink("no-such-root", "a.txt", null, null, null));
    }

    [Fact]
    public async Task ATrustedDeviceBrowsesAndManagesThisPcsCloudOnlyWithItsPermissions()
    {
        var (host, guest) = await Accounts.PairedAsync(Server);
        await using var _host = host;
        await using var _guest = guest;
        var root = host.Get<IPersonalCloudManager>().AddRoot(host.Storage.Sub("Shared"), "Shared");
        File.WriteAllText(Path.Combine(root.LocalPath, "readme.txt"), "hi");
        var remote = guest.Get<IPersonalCloudRemoteService>();

        // With nothing granted, even listing roots fails.
        await Assert.ThrowsAsync<IOException>(() => remote.ListRootsRemoteAsync(host.UserId, host.DeviceId));
        await host.GrantAsync(guest, browse: true);
        await Task.Delay(5100); // the host keeps trusted-device permissions for five seconds
        Assert.Equal("Shared", Assert.Single(await remote.ListRootsRemoteAsync(host.UserId, host.DeviceId)).DisplayName);
        Assert.Equal("readme.txt", Assert.Single(await remote.ListRemoteAsync(host.UserId, host.DeviceId, root.RootId, "")).Name);
        // Browse alone does not cover creating or deleting, and the error text carries "Permission
        // denied".
        var refused = await Assert.ThrowsAsync<IOException>(() => remote.CreateFolderRemoteAsync(host.UserId, host.DeviceId, root.RootId, "", "New"));
        Assert.Contains("Permission denied", refused.Message);
        await Assert.ThrowsAsync<IOException>(() => remote.DeleteRemoteAsync(host.UserId, host.DeviceId, root.RootId, "readme.txt"));

        await host.GrantAsync(guest, remoteManage: true);
        await Task.Delay(5100);
        // After remoteManage is granted and the delay passes, creating, renaming and deleting all
        // work, and readme.txt is left untouched.
        await remote.CreateFolderRemoteAsync(host.UserId, host.DeviceId, root.RootId, "", "New");
        await remote.RenameRemoteAsync(host.UserId, host.DeviceId, root.RootId, "New", "Renamed");
        Assert.True(Directory.Exists(Path.Combine(root.LocalPath, "Renamed")));
        await remote.DeleteRemoteAsync(host.UserId, host.DeviceId, root.RootId, "Renamed");
        Assert.False(Directory.Exists(Path.Combine(root.LocalPath, "Renamed")));
        Assert.True(File.Exists(Path.Combine(root.LocalPath, "readme.txt")));
    }

    [Fact]
    public async Task DownloadsUploadsAndBackupsMoveThroughTransfersIntoTheirFolders()
    {
        var (host, guest) = await Accounts.PairedAsync(Server);
        await using var _host = host;
        await using var _guest = guest;
        var root = host.Get<IPersonalCloudManager>().AddRoot(host.Storage.Sub("Shared"), "Shared");
        Directory.CreateDirectory(Path.Combine(root.LocalPath, "docs"));
        File.WriteAllText(Path.Combine(root.LocalPath, "docs", "plan.txt"), "the plan");
        // Permissions are granted both ways, since both the host and the guest send files to each
        // other below.
        await host.GrantAsync(guest, browse: true, upload: true, backup: true);
        await guest.GrantAsync(host, browse: true);
        var remote = guest.Get<IPersonalCloudRemoteService>();

        // A requested download arrives silently in the guest's receive folder.
        await remote.RequestDownloadAsync(host.UserId, host.DeviceId, root.RootId, "docs/plan.txt");
        var downloaded = Path.Combine(guest.Storage.Path, "Received", "plan.txt");
        await Accounts.EventuallyAsync(() => File.Exists(downloaded));
        Assert.Equal("the plan", File.ReadAllText(downloaded));

        // One nobody asked for is rejected.
        var pushed = await host.Get<IPeerTransferManager>().SendFilesAsync(guest.UserId, guest.DeviceId, "Laptop",
            [Path.Combine(root.LocalPath, "docs", "plan.txt")],
            new PersonalCloudTransferTag { RootId = root.RootId, RelativePath = "docs/plan.txt", Mode = PersonalCloudTransferMode.Download });
        await Accounts.EventuallyAsync(() => pushed.State == TransferState.Rejected);

        // An upload lands in the named cloud folder.
        var local = Path.Combine(guest.Storage.Sub("Out"), "notes.md");
        File.WriteAllText(local, "# notes");
        await remote.RequestUploadAsync(host.UserId, host.DeviceId, "Desk PC", root.RootId, "docs/notes.md", local);
        await Accounts.EventuallyAsync(() => File.Exists(Path.Combine(root.LocalPath, "docs", "notes.md")));
        // The upload target's parent folder "missing" does not exist, so the request fails with an
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => remote.RequestUploadAsync(host.UserId, host.DeviceId, "Desk PC", root.RootId, "missing/notes.md", local));

        // A backup lands in the guest's own device folder, which only the guest lists and deletes.
        var backup = await guest.Get<IPeerTransferManager>().SendFilesAsync(host.UserId, host.DeviceId, "Desk PC", [local],
            new PersonalCloudTransferTag { RootId = "_backup", RelativePath = "Documents/notes.md", Mode = PersonalCloudTransferMode.Backup });
        await Accounts.EventuallyAsync(() => backup.State == TransferState.Completed);
        // A backup is stored under Backups in a folder named after the sender, Laptop, and not
        // under any cloud root.
        Assert.True(File.Exists(Path.Combine(host.Storage.Path, "Backups", "Laptop", "Documents", "notes.md")));
        // The "_backup" root lists only the guest's own folder, and the guest may delete files
        // inside it.
        var folder = Assert.Single(await remote.ListRemoteAsync(host.UserId, host.DeviceId, "_backup", ""));
        Assert.Equal("Laptop", folder.Name);
        Assert.Equal("Laptop/Documents", Assert.Single(await remote.ListRemoteAsync(host.UserId, host.DeviceId, "_backup", "Laptop")).RelativePath);
        await remote.DeleteRemoteAsync(host.UserId, host.DeviceId, "_backup", "Laptop/Documents/notes.md");
        Assert.False(File.Exists(Path.Combine(host.Storage.Path, "Backups", "Laptop", "Documents", "notes.md")));

        // A Complete backup names its session and lands in that session's snapshot folder.
        var session = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var snapshot = await guest.Get<IPeerTransferManager>().SendFilesAsync(host.UserId, host.DeviceId, "Desk PC", [local],
            new PersonalCloudTransferTag { RootId = "_backup", RelativePath = "Documents/notes.md", Mode = PersonalCloudTransferMode.Backup, BackupSession = session });
        await Accounts.EventuallyAsync(() => snapshot.State == TransferState.Completed);
        // The snapshot folder is the sender's name, a space and the session's local time as
        // "dd-MM-yyyy HH-mm" in invariant culture; both devices run on this machine, so the time
        // zone matches.
        var when = DateTimeOffset.FromUnixTimeSeconds(session).ToLocalTime().ToString("dd-MM-yyyy HH-mm", System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(File.Exists(Path.Combine(host.Storage.Path, "Backups", $"Laptop {when}", "Documents", "notes.md")));
        // The snapshot is not also written to the plain Laptop folder, which the delete above
        // emptied.
        Assert.False(File.Exists(Path.Combine(host.Storage.Path, "Backups", "Laptop", "Documents", "notes.md")));
    }

    [Fact]
    public void ABackupFolderServesOnlyTheDeviceItBelongsTo()
    {
        using var dir = new TempDir();
        // dev-a is the first device named Phone and gets the plain "Phone" folder; dev-b has the
        // same name and gets "Phone (dev-b)".
        var mine = PersonalCloudRemoteService.ResolveBackupDestination(dir.Path, "dev-a", "Phone", null, "Photos/1.jpg");
        Directory.CreateDirectory(Path.GetDirectoryName(mine)!);
        File.WriteAllText(mine, "jpeg");
        var theirs = PersonalCloudRemoteService.ResolveBackupDestination(dir.Path, "dev-b", "Phone", null, "x.txt");

        Assert.Equal(Path.Combine(dir.Path, "Phone (dev-b)", "x.txt"), theirs);
        Assert.Equal(["Phone"], BackupStore.List(dir.Path, "dev-a").Select(f => f.Name));
        Assert.Equal(["Phone (dev-b)"], BackupStore.List(dir.Path, "dev-b").Select(f => f.Name));
        // dev-b cannot list or delete inside dev-a's folder, dev-a cannot reach dev-b's folder
        // through "..", and a destination outside the base is refused.
        Assert.Throws<UnauthorizedAccessException>(() => BackupStore.ListEntries(dir.Path, "dev-b", "Phone"));
        Assert.Throws<UnauthorizedAccessException>(() => BackupStore.Delete(dir.Path, "dev-b", "Phone/Photos/1.jpg"));
        Assert.Throws<UnauthorizedAccessException>(() => BackupStore.Delete(dir.Path, "dev-a", "Phone/../Phone (dev-b)"));
        Assert.Throws<UnauthorizedAccessException>(() => PersonalCloudRemoteService.ResolveBackupDestination(dir.Path, "dev-a", "Phone", null, "../escape.txt"));
        // The owning device can delete its own file.
        BackupStore.Delete(dir.Path, "dev-a", "Phone/Photos/1.jpg");
        Assert.False(File.Exists(mine));
    }
}
