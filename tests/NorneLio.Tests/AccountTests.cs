/*
 * Exercises account flows against the peer server: creating an account and signing in, a
 * registration still pending, a password reset, completing a verified account that has no
 * username, and refreshing or expiring a session. Each test builds its own TestDevice and takes a
 * new email from Accounts.NewEmail. Verification and reset codes are read from Server.Outbox as
 * the latest message sent to that email. The token test starts its own server with a one-second
 * access token lifetime, so it does not touch the shared one.
 */
using Microsoft.Extensions.Options;
using NorneLio.Api;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Configuration;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;
using NorneLio.Core.Services;
using NorneLio.PeerServer;

namespace NorneLio.Tests;

/// <summary>
/// Through IClassFixture, xUnit creates one PeerServerFixture and shares its server across every
/// test in this class.
/// </summary>
public class AccountTests(PeerServerFixture fixture) : IClassFixture<PeerServerFixture>
{
    private PeerServerHost Server => fixture.Server;

    [Fact]
    public async Task ACreatedAccountSignsIn()
    {
        await using var device = new TestDevice(Server);
        var email = Accounts.NewEmail();
        var created = await Accounts.CreateAsync(Server, device.Api, email, "first-password");

        await device.SignInAsync(email, "first-password");

        Assert.NotEmpty(created.AccessToken);
        Assert.NotEmpty(device.Get<ISessionStore>().RefreshToken());
        // A token saved by a fresh sign-in should not yet be due for refresh.
        Assert.False(device.Get<ISessionStore>().ShouldRefreshAccessToken());
    }

    [Fact]
    public async Task ARegistrationThatIsStillPendingRefusesTheSameEmailAndTakesAResentCode()
    {
        await using var device = new TestDevice(Server);
        var email = Accounts.NewEmail();
        await device.Api.RegisterAsync(email, "pending-password", "Pending", "en-US", "UTC", "PC");
        // Registering the same email again while the first registration is unverified must fail
        // with identity_taken.
        var taken = await Assert.ThrowsAsync<PeerApiException>(() =>
            device.Api.RegisterAsync(email, "pending-password", "Pending", "en-US", "UTC", "PC"));
        Assert.Equal("identity_taken", taken.ErrorCode);

        // Last takes the newest message to this email, so after the resend it yields the new code;
        // verifying with that code, and it differing from the first, shows the resend issued a
        // fresh code.
        var first = Server.Outbox.Last(m => m.To == email).Code;
        await device.Api.ResendVerificationAsync(email, "en-US");
        var resent = Server.Outbox.Last(m => m.To == email).Code;
        await device.Api.VerifyEmailAsync(email, resent);
        Assert.NotEqual(first, resent);
    }

    [Fact]
    public async Task AResetPasswordSignsInAndTheOldOneNoLonger()
    {
        await using var device = new TestDevice(Server);
        var email = Accounts.NewEmail();
        await Accounts.CreateAsync(Server, device.Api, email, "old-password");

        await device.Api.RequestPasswordResetAsync(email, "en-US");
        await device.Api.ResetPasswordAsync(email, Server.Outbox.Last(m => m.To == email).Code, "new-password");

        await device.SignInAsync(email, "new-password");
        var refused = await Assert.ThrowsAsync<PeerApiException>(() => device.SignInAsync(email, "old-password"));
        // After the reset, the old password is refused with HTTP 401.
        Assert.Equal(401, refused.HttpStatusCode);
    }

    [Fact]
    public async Task AVerifiedAccountWithoutAUsernameIsCompletedAtSignIn()
    {
        await using var device = new TestDevice(Server);
        var email = Accounts.NewEmail();
        await device.Api.RegisterAsync(email, "verified-password", "Verified", "en-US", "UTC", "PC");
        await device.Api.VerifyEmailAsync(email, Server.Outbox.Last(m => m.To == email).Code);

        // Verified but without a username, sign-in fails with registration_incomplete.
        var incomplete = await Assert.ThrowsAsync<PeerApiException>(() => device.SignInAsync(email, "verified-password"));
        Assert.Equal("registration_incomplete", incomplete.ErrorCode);

        // What LoginViewModel does on registration_incomplete.
        var session = await device.Api.CompleteRegistrationAsync(email, "verified-password",
            "user" + Random.Shared.Next(100_000, 1_000_000), device.Identity.InstallationId, "PC");
        // Sign-in succeeds only once the session from completion is stored.
        device.Get<ISessionStore>().Save(session);
        await device.SignInAsync(email, "verified-password");
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndARefusedRefreshSignsOut()
    {
        await using var server = await PeerServerHost.StartAsync(new PeerServerOptions { AccessTokenLifetime = TimeSpan.FromSeconds(1) });
        await using var device = new TestDevice(server);
        var email = Accounts.NewEmail();
        await Accounts.CreateAsync(server, device.Api, email, "session-password");
        await device.SignInAsync(email, "session-password");
        var store = device.Get<ISessionStore>();
        var sessions = device.Get<IPeerSessionManager>();
        var first = store.AccessToken();
        // Waiting 1.5 s outlasts the one-second lifetime, so the first access token has expired.
        await Task.Delay(1500);

        // The call succeeds and the stored access token changes, which shows ExecuteAsync
        // refreshed it; the new account has no devices yet.
        var devices = await sessions.ExecuteAsync((token, ct) => device.Api.ListDevicesAsync(token, ct));
        Assert.Empty(devices);
        Assert.NotEqual(first, store.AccessToken());

        var expired = 0;
        sessions.SessionExpired += (_, _) => expired++;
        // An empty access token with a refresh token the server refuses must raise SessionExpired
        // exactly once, throw SessionExpiredException and clear the stored refresh token.
        store.Save(new PeerAuthSession { AccessToken = "", RefreshToken = "refused" });
        await Assert.ThrowsAsync<SessionExpiredException>(() => sessions.ExecuteAsync((token, ct) => device.Api.ListDevicesAsync(token, ct)));
        Assert.Equal(1, expired);
        Assert.Equal("", store.RefreshToken());

        // A refresh the server fails to answer (503) keeps the session for the next try.
        store.Save(new PeerAuthSession { AccessToken = "", RefreshToken = "kept" });
        // This manager's HttpClient answers every request with 503, so the refresh fails with
        // PeerApiException rather than a session expiry.
        var unavailable = new PeerSessionManager(new PeerApiClient(Options.Create(new ServerConfig { BaseUrl = server.BaseUrl }), new HttpClient(new ServiceUnavailable())), store, device.Get<IAppLogger>());
        await Assert.ThrowsAsync<PeerApiException>(() => unavailable.ExecuteAsync((token, ct) => device.Api.ListDevicesAsync(token, ct)));
        Assert.Equal("kept", store.RefreshToken());
    }

    /// <summary>
    /// Answers every request with 503 and an error body whose code is unavailable, without touching
    /// the network.
    /// </summary>
    private sealed class ServiceUnavailable : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable) { Content = new StringContent("""{"success":false,"error":{"code":"unavailable","message":"Try again later."}}""") });
    }
}
