/*
 * Tests registration, recovery, revocation, device listings, pairing by code and signaling
 * reconnects against the shared peer server. SignedInAsync creates a new account, or signs into an
 * existing one when an email is given. Owned and Trusted read the account's device list and trust
 * list by passing the API call through the session manager's ExecuteAsync. IsThisPc turns a
 * device's saved identity into the predicate that DeviceLists.Build uses to leave out the local
 * PC. Most tests register each device before they list, pair or revoke anything.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;
using NorneLio.PeerServer;

namespace NorneLio.Tests;

public class DeviceTests(PeerServerFixture fixture) : IClassFixture<PeerServerFixture>
{
    private PeerServerHost Server => fixture.Server;

    /// <summary>
    /// A listed device counts as this PC when PeerDeviceIdentity.IsLocal matches it against the
    /// registered id, installation id and key fingerprint.
    /// </summary>
    private static Func<PeerDevice, bool> IsThisPc(TestDevice device) => d => PeerDeviceIdentity.IsLocal(
        d, device.Identity.RegisteredDeviceId, device.Identity.InstallationId, device.Identity.PublicKeyFingerprint);

    private static Task<IReadOnlyList<PeerDevice>> Owned(TestDevice d) =>
        d.Get<IPeerSessionManager>().ExecuteAsync((t, c) => d.Api.ListDevicesAsync(t, c));

    private static Task<IReadOnlyList<PeerDevice>> Trusted(TestDevice d) =>
        d.Get<IPeerSessionManager>().ExecuteAsync((t, c) => d.Api.ListTrustedDevicesAsync(t, c));

    /// <summary>
    /// With an email given, no account is created and the device signs in to that account; every
    /// device uses the same password, so this works only for accounts made here.
    /// </summary>
    private async Task<(TestDevice Device, string Email)> SignedInAsync(string? email = null)
    {
        var device = new TestDevice(Server);
        if (email is null)
        {
            email = Accounts.NewEmail();
            await Accounts.CreateAsync(Server, device.Api, email, "device-password");
        }
        await device.SignInAsync(email, "device-password");
        return (device, email);
    }

    [Fact]
    public async Task ARegisteredPcIsRecognisedAsThisPcByItsKey()
    {
        var (pc, _) = await SignedInAsync();
        await using var _pc = pc;
        // The name is passed with spaces around it, and the saved name is expected without them.
        await pc.Get<IPeerDeviceRegistrar>().RegisterAsync("  Office PC  ");

        var listed = Assert.Single(await Owned(pc));
        Assert.Equal("Office PC", pc.Identity.SavedDeviceName());
        Assert.Equal(pc.DeviceId, listed.DeviceId);
        // The id and installation are passed as null, so this shows the fingerprint alone is
        // enough to recognise the device.
        Assert.True(PeerDeviceIdentity.IsLocal(listed, null, null, pc.Identity.PublicKeyFingerprint));
        // The only owned device is this PC, and Build leaves it out of AccountDevices, which
        // therefore ends up empty.
        Assert.Empty(DeviceLists.Build(await Owned(pc), await Trusted(pc), IsThisPc(pc)).AccountDevices);
    }

    [Fact]
    public async Task AListedDeviceIsRestoredOnANewInstallation()
    {
        var (old, email) = await SignedInAsync();
        await using var _old = old;
        await old.Get<IPeerDeviceRegistrar>().RegisterAsync("Old PC");
        // A second device on the same account stands for a new installation, and it starts with
        // its own identity.
        var (fresh, _) = await SignedInAsync(email);
        await using var _fresh = fresh;

        var recoverable = await fresh.Get<IPeerDeviceRegistrar>().GetRecoverableDevicesAsync();
        // Reclaiming takes over the old registration, so the fresh device ends up with the old
        // DeviceId and matches the listing as this PC.
        await fresh.Get<IPeerDeviceRegistrar>().ReclaimAsync(recoverable.Single().DeviceId!, "Old PC");

        Assert.Equal(old.DeviceId, fresh.DeviceId);
        Assert.True(IsThisPc(fresh)(Assert.Single(await Owned(fresh))));
    }

    [Fact]
    public async Task ARevokedPcRegistersAgainAsANewDevice()
    {
        var (pc, _) = await SignedInAsync();
        await using var _pc = pc;
        var registrar = pc.Get<IPeerDeviceRegistrar>();
        await registrar.RegisterAsync("Revoked PC");
        var (oldId, oldInstallation) = (pc.DeviceId, pc.Identity.InstallationId);
        // The revoke goes through the server only, so the device's saved identity still holds the
        // old id.
        await pc.Get<IPeerSessionManager>().ExecuteAsync((t, c) => pc.Api.RevokeDeviceAsync(t, oldId, c));

        // EnsureRegisteredAsync finds the revoked registration and registers again, with a new
        // DeviceId and installation id but the saved name kept.
        await registrar.EnsureRegisteredAsync();

        Assert.NotEqual(oldId, pc.DeviceId);
        Assert.NotEqual(oldInstallation, pc.Identity.InstallationId);
        Assert.Equal("Revoked PC", pc.Identity.SavedDeviceName());
        var listing = DeviceLists.Build(await Owned(pc), await Trusted(pc), IsThisPc(pc));
        Assert.Empty(listing.AccountDevices);
    }

    [Fact]
    public async Task OwnAndPairedDevicesLandInTheirListsUntilRemovedOrRevoked()
    {
        var (pc, email) = await SignedInAsync();
        // The laptop shares pc's account, while friend has an account of its own.
        var (laptop, _) = await SignedInAsync(email);
        var (friend, _) = await SignedInAsync();
        await using var _pc = pc;
        await using var _laptop = laptop;
        await using var _friend = friend;
        await pc.Get<IPeerDeviceRegistrar>().RegisterAsync("PC");
        await laptop.Get<IPeerDeviceRegistrar>().RegisterAsync("Laptop");
        await friend.Get<IPeerDeviceRegistrar>().RegisterAsync("Friend");
        await Accounts.PairAsync(pc, friend);

        var listing = DeviceLists.Build(await Owned(pc), await Trusted(pc), IsThisPc(pc));
        // The laptop is owned but was never paired, so it is listed as untrusted, and Sendable
        // below holds only friend.
        Assert.Equal(laptop.DeviceId, Assert.Single(listing.AccountDevices).Device.DeviceId);
        Assert.False(listing.AccountDevices[0].IsTrusted);
        Assert.Equal(friend.DeviceId, Assert.Single(listing.OtherAccountDevices).DeviceId);
        Assert.Equal(friend.DeviceId, Assert.Single(listing.Sendable).DeviceId);

        // Only browse is granted, and the other permissions are expected to stay off.
        await pc.GrantAsync(friend, browse: true);
        var granted = await pc.TrustedAsync(friend);
        Assert.True(granted.CanBrowse);
        Assert.False(granted.CanStream);
        Assert.False(granted.CanUpload);

        // Removing the trust and revoking the laptop empties both lists.
        await pc.Get<IPeerSessionManager>().ExecuteAsync((t, c) => pc.Api.RemoveTrustedDeviceAsync(t, friend.DeviceId, c));
        await pc.Get<IPeerSessionManager>().ExecuteAsync((t, c) => pc.Api.RevokeDeviceAsync(t, laptop.DeviceId, c));
        listing = DeviceLists.Build(await Owned(pc), await Trusted(pc), IsThisPc(pc));
        Assert.Empty(listing.AccountDevices);
        Assert.Empty(listing.OtherAccountDevices);
    }

    [Fact]
    public async Task PairingByCodeTrustsBothWaysAndACancelledPairingCannotBeConfirmed()
    {
        var (host, _) = await SignedInAsync();
        var (guest, _) = await SignedInAsync();
        await using var _host = host;
        await using var _guest = guest;
        await host.Get<IPeerDeviceRegistrar>().RegisterAsync("Host");
        await guest.Get<IPeerDeviceRegistrar>().RegisterAsync("Guest");
        var hostSession = host.Get<IPeerSessionManager>();
        var guestSession = guest.Get<IPeerSessionManager>();

        // A pairing created in "code" mode returns a ShortCode that the guest joins with, and
        // after the join both sides see each other as counterpart.
        var created = await hostSession.ExecuteAsync((t, c) => host.Api.CreatePairingAsync(t, "code", c));
        var joined = await guestSession.ExecuteAsync((t, c) => guest.Api.JoinPairingByCodeAsync(t, created.ShortCode!, c));
        var status = await hostSession.ExecuteAsync((t, c) => host.Api.GetPairingStatusAsync(t, created.Pairing.PairingId, c));
        Assert.Equal("joined", status.State);
        Assert.Equal(guest.DeviceId, status.CounterpartDevice?.DeviceId);
        Assert.Equal(host.DeviceId, joined.CounterpartDevice?.DeviceId);
        // Both sides confirm, and only after that is the state "confirmed" with trust in both
        // directions.
        await hostSession.ExecuteAsync((t, c) => host.Api.ConfirmPairingAsync(t, created.Pairing.PairingId, c));
        await guestSession.ExecuteAsync((t, c) => guest.Api.ConfirmPairingAsync(t, created.Pairing.PairingId, c));

        status = await guestSession.ExecuteAsync((t, c) => guest.Api.GetPairingStatusAsync(t, created.Pairing.PairingId, c));
        Assert.Equal("confirmed", status.State);
        Assert.Equal(guest.DeviceId, (await host.TrustedAsync(guest)).DeviceId);
        Assert.Equal(host.DeviceId, (await guest.TrustedAsync(host)).DeviceId);

        var cancelled = await hostSession.ExecuteAsync((t, c) => host.Api.CreatePairingAsync(t, "code", c));
        await guestSession.ExecuteAsync((t, c) => guest.Api.JoinPairingByCodeAsync(t, cancelled.ShortCode!, c));
        // Cancelling after the join leaves the pairing unconfirmable, and the server reports it
        // with the ErrorCode "pairing_not_confirmable".
        await hostSession.ExecuteAsync((t, c) => host.Api.CancelPairingAsync(t, cancelled.Pairing.PairingId, c));
        var refused = await Assert.ThrowsAsync<PeerApiException>(() =>
            guestSession.ExecuteAsync((t, c) => guest.Api.ConfirmPairingAsync(t, cancelled.Pairing.PairingId, c)));
        Assert.Equal("pairing_not_confirmable", refused.ErrorCode);
    }

    [Fact]
    public async Task TheSignalingConnectionAuthenticatesWithATicketAndComesBackAfterADrop()
    {
        var (pc, _) = await SignedInAsync();
        await using var _pc = pc;
        await pc.Get<IPeerDeviceRegistrar>().RegisterAsync("PC");
        // The handler can run on another thread than the test, so the counter is raised with
        // Interlocked.
        var authenticated = 0;
        pc.Signaling.EventReceived += (_, e) => { if (e.Event == "auth_ok") Interlocked.Increment(ref authenticated); };

        // Start opens the signaling connection, and its first "auth_ok" brings the count to 1.
        pc.Get<IPeerConnectionManager>().Start();
        await Accounts.EventuallyAsync(() => authenticated == 1 && pc.Signaling.IsConnected);
        // The server drops every connection, and the test waits, with 5 as the polling argument,
        // until the client sees it is disconnected.
        await Server.DropConnectionsAsync();
        await Accounts.EventuallyAsync(() => !pc.Signaling.IsConnected, 5);

        // A second "auth_ok" shows the client connected and authenticated again without any
        // further call.
        await Accounts.EventuallyAsync(() => authenticated == 2 && pc.Signaling.IsConnected);
    }
}
