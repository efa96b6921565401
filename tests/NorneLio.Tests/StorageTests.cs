/*
 * Checks that the file-backed stores move a store file they cannot parse aside rather than losing
 * it, and that the identity store does the same with an identity file it cannot read. Each case
 * writes a bad file into a fresh TempDir, lets a store read it, and then expects the original text
 * in a sibling file with a .corrupt suffix.
 */
using NorneLio.Storage;

namespace NorneLio.Tests;

public class StorageTests
{
    [Theory]
    [InlineData("devices.json")]
    [InlineData("settings.json")]
    [InlineData("share_links.json")]
    [InlineData("sync_rules.json")]
    [InlineData("personal_cloud_roots.json")]
    public void AStoreFileThatCannotBeParsedIsKeptAsideBeforeTheNextSave(string file)
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, file);
        // This is truncated JSON, so no store can parse it, and the same text must come back byte
        // for byte from the .corrupt file.
        File.WriteAllText(path, "[{\"Name\":\"kept");
        // Each case reads and then saves, so the bad file must already be kept aside by the time
        // the save writes new content to the same path.
        Action readAndSave = file switch
        {
            "devices.json" => () => { var s = new LocalDeviceStore(dir.Path); s.Save(s.GetAll()); },
            "settings.json" => () => { var s = new LocalAppSettingsStore(dir.Path); s.Save(s.Get()); },
            "share_links.json" => () => { var s = new LocalShareLinkStore(dir.Path); s.Save(s.GetAll()); },
            "sync_rules.json" => () => { var s = new LocalSyncRuleStore(dir.Path); s.Save(s.GetAll()); },
            _ => () => { var s = new LocalPersonalCloudRootStore(dir.Path); s.Save(s.GetAll()); },
        };

        readAndSave();

        Assert.Equal("[{\"Name\":\"kept", File.ReadAllText(path + ".corrupt"));
    }

    [Fact]
    public void AnIdentityFileThatCannotBeReadIsNotOverwrittenByANewIdentity()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "identity.dat");
        File.WriteAllText(path, "saved identity");

        // Holding the file open with FileShare.None makes the store's read fail during
        // construction, so constructing the store alone must set the old content aside.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            _ = new SecureIdentityStore(dir.Path);

        Assert.Equal("saved identity", File.ReadAllText(path + ".corrupt"));
    }
}
