/*
 * Builds a full app installation per test device as a dependency-injection container whose stores
 * all live under one TempDir, and gives static helpers for accounts, pairing and polling. A device
 * is created, then StartAsync signs in, registers it, writes settings and starts the services,
 * waiting for signaling to authenticate. RestartAsync stops the services and rebuilds the
 * container over the same folder, so any state the stores persist survives it while in-memory
 * objects are replaced. Accounts creates accounts by reading the verification code from the
 * server's outbox, pairs two accounts through their session managers, and polls asynchronous
 * conditions.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using NorneLio.Api;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Configuration;
using NorneLio.Core.Models;
using NorneLio.Core.Services;
using NorneLio.PeerServer;
using NorneLio.PersonalCloud;
using NorneLio.Signaling;
using NorneLio.Storage;
using NorneLio.Streaming;
using NorneLio.Transfer;

namespace NorneLio.Tests;

/// <summary>
/// One installation of the app, its services composed as App.BuildHost composes them, talking to
/// the peer server stand-in on 127.0.0.1.
/// </summary>
public sealed class TestDevice : IAsyncDisposable
{
    private readonly PeerServerHost _server;
    /// <summary>
    /// This is not readonly because RestartAsync swaps in a fresh container.
    /// </summary>
    private ServiceProvider _services;

    public TestDevice(PeerServerHost server)
    {
        _server = server;
        Storage = new TempDir();
        _services = Compose();
    }

    private ServiceProvider Compose()
    {
        var services = new ServiceCollection();
        // Both the API and signaling settings point at the in-process server's URLs.
        services.AddSingleton(Options.Create(new ServerConfig { BaseUrl = _server.BaseUrl, WebSocketUrl = _server.SignalingUrl }));
        services.AddSingleton(Options.Create(new SignalingConfig { Host = _server.SignalingUrl }));
        // The path is copied into a local so each store factory captures it; each singleton is
        // created lazily on its first resolve.
        var storageDirectory = Storage.Path;
        services.AddSingleton<IIdentityStore>(_ => new SecureIdentityStore(storageDirectory));
        services.AddSingleton<ISessionStore>(_ => new SecureSessionStore(storageDirectory));
        services.AddSingleton<IAppSettingsStore>(_ => new LocalAppSettingsStore(storageDirectory));
        services.AddSingleton<IAppLogger>(_ => new RollingFileLogger(Path.Combine(storageDirectory, "logs")));
        services.AddSingleton<IFileHashService, Sha256FileHashService>();
        services.AddSingleton<ITransferStore>(_ => new SqliteTransferStore(storageDirectory));
        services.AddSingleton<IPersonalCloudRootStore>(_ => new LocalPersonalCloudRootStore(storageDirectory));
        services.AddSingleton<ISyncRuleStore>(_ => new LocalSyncRuleStore(storageDirectory));
        services.AddSingleton<IShareLinkStore>(_ => new LocalShareLinkStore(storageDirectory));
        services.AddSingleton<IDeviceStore>(_ => new LocalDeviceStore(storageDirectory));
        services.AddSingleton<IDeviceNicknameStore>(_ => new LocalDeviceNicknameStore(storageDirectory));
        // AddHttpClient registers a typed client, which is transient, so successive Api reads may
        // return different instances.
        services.AddHttpClient<IPeerApiClient, PeerApiClient>();
        services.AddSingleton<IPeerSignalingClient, PeerWebSocketClient>();
        services.AddSingleton<IPeerSessionManager, PeerSessionManager>();
        services.AddSingleton<IPeerDeviceRegistrar, PeerDeviceRegistrar>();
        services.AddSingleton<IPeerConnectionManager, PeerConnectionManager>();
        services.AddSingleton<IPeerWebRtcTransportFactory, SipSorceryWebRtcTransportFactory>();
        services.AddSingleton<IPeerTransferManager, PeerTransferManager>();
        services.AddSingleton<IPersonalCloudManager, PersonalCloudManager>();
        services.AddSingleton<IPersonalCloudRemoteService, PersonalCloudRemoteService>();
        services.AddSingleton<IPeerStreamingService, PeerStreamingService>();
        services.AddSingleton<IBackupSyncManager, BackupSyncManager>();
        services.AddSingleton<ISharingManager, SharingManager>();
        // This is built by hand from its five dependencies rather than through constructor
        // discovery.
        services.AddSingleton<IPeerSearchService>(sp => new PeerSearchService(
            sp.GetRequiredService<IPeerSignalingClient>(),
            sp.GetRequiredService<IPersonalCloudManager>(),
            sp.GetRequiredService<IPeerApiClient>(),
            sp.GetRequiredService<IPeerSessionManager>(),
            sp.GetRequiredService<IAppLogger>()));
        return services.BuildServiceProvider();
    }

    public TempDir Storage { get; }

    /// <summary>
    /// GetRequiredService throws InvalidOperationException for an unregistered type.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public IPeerApiClient Api => Get<IPeerApiClient>();

    public IIdentityStore Identity => Get<IIdentityStore>();

    public IPeerSignalingClient Signaling => Get<IPeerSignalingClient>();

    /// <summary>
    /// This is only meaningful after RegisterAsync; the ! silences the compiler but does not stop a
    /// null from being returned before registration.
    /// </summary>
    public string DeviceId => Identity.RegisteredDeviceId!;

    /// <summary>
    /// This stays 0 until StartServicesAsync has seen auth_ok, and it is set again on each restart.
    /// </summary>
    public long UserId { get; private set; }

    /// <summary>Signs in as LoginViewModel does and keeps the session.</summary>
    public async Task SignInAsync(string email, string password)
    {
        // A saved device name is used if present; otherwise the login reports "Test PC".
        var session = await Api.LoginAsync(email, password, Identity.InstallationId, Identity.SavedDeviceName() ?? "Test PC");
        Get<ISessionStore>().Save(session);
    }

    /// <summary>Signs in, names and registers this PC, then starts what MainWindow starts for a registered user.</summary>
    public async Task StartAsync(string email, string password, string deviceName, bool personalCloud = true)
    {
        await SignInAsync(email, password);
        await Get<IPeerDeviceRegistrar>().RegisterAsync(deviceName);
        var settings = Get<IAppSettingsStore>();
        // The with-expression keeps the other settings and creates the Received and Backups
        // folders under this device's storage.
        settings.Save(settings.Get() with { PersonalCloudEnabled = personalCloud, ReceiveFolder = Storage.Sub("Received"), BackupFolder = Storage.Sub("Backups") });
        await StartServicesAsync();
    }

    /// <summary>Closes the app and opens it again: a new composition over the same storage folder.</summary>
    public async Task RestartAsync()
    {
        // Services are stopped before the container is disposed, and the new container reads the
        // same storage directory.
        await StopServicesAsync();
        await _services.DisposeAsync();
        _services = Compose();
        await StartServicesAsync();
    }

    private async Task StartServicesAsync()
    {
        await Get<IPeerTransferManager>().StartAsync();
        await Get<IPersonalCloudRemoteService>().StartAsync();
        await Get<IPeerStreamingService>().StartAsync();
        // This is resolved only so that the singleton gets constructed; nothing is called on it
        // here.
        Get<IPeerSearchService>();
        var authenticated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before the connection manager starts, so an early auth_ok cannot
        // be missed.
        Signaling.EventReceived += (_, e) => { if (e.Event == "auth_ok") authenticated.TrySetResult(); };
        Get<IPeerConnectionManager>().Start();
        // If auth_ok does not arrive within 15 seconds, WaitAsync throws a TimeoutException.
        await authenticated.Task.WaitAsync(TimeSpan.FromSeconds(15));
        // This depends on the registered signaling client being PeerWebSocketClient; the cast or
        // .Value throws if it is not, or if no user id was set.
        UserId = ((PeerWebSocketClient)Signaling).AuthenticatedUserId!.Value;
    }

    /// <summary>This account's entry for another device, as the app's device list has it.</summary>
    public async Task<PeerDevice> TrustedAsync(TestDevice other) =>
        (await Api.ListTrustedDevicesAsync(Get<ISessionStore>().AccessToken())).Single(d => d.DeviceId == other.DeviceId);

    /// <summary>
    /// Each permission flag is forwarded as given, nulls included, using the current session's
    /// access token.
    /// </summary>
    public async Task GrantAsync(TestDevice other, bool? browse = null, bool? backup = null, bool? stream = null, bool? remoteManage = null, bool? upload = null) =>
        await Api.UpdateTrustedDevicePermissionsAsync(Get<ISessionStore>().AccessToken(), other.DeviceId,
            browse: browse, backup: backup, stream: stream, remoteManage: remoteManage, upload: upload);

    public async ValueTask DisposeAsync()
    {
        // The folder is deleted last, after the container that owns the stores has been disposed.
        await StopServicesAsync();
        await _services.DisposeAsync();
        Storage.Dispose();
    }

    private async Task StopServicesAsync()
    {
        // The connection manager stops first, ahead of the services that use connections.
        await Get<IPeerConnectionManager>().StopAsync();
        await Get<IPeerTransferManager>().StopAsync();
        await Get<IPersonalCloudRemoteService>().StopAsync();
        await Get<IPeerStreamingService>().StopAsync();
    }
}

/// <summary>Accounts and pairing on the peer server stand-in, through the app's own API client.</summary>
public static class Accounts
{
    /// <summary>
    /// Interlocked keeps numbers distinct across parallel tests, and the Guid keeps addresses
    /// distinct across runs.
    /// </summary>
    private static int _next;

    public static string NewEmail() => $"user{Interlocked.Increment(ref _next)}.{Guid.NewGuid():N}@example.test";

    /// <summary>Registers, verifies with the mailed code and claims a username, as RegisterViewModel does.</summary>
    public static async Task<PeerAuthSession> CreateAsync(PeerServerHost server, IPeerApiClient api, string email, string password)
    {
        await api.RegisterAsync(email, password, "Test User", "en-US", "UTC", "Test PC");
        // The code is taken from the latest message in the server outbox addressed to this email.
        await api.VerifyEmailAsync(email, server.Outbox.Last(m => m.To == email).Code);
        // The username is "u" plus 12 hex characters from a new Guid.
        return await api.CompleteRegistrationAsync(email, password, "u" + Guid.NewGuid().ToString("N")[..12], "setup", "Test PC");
    }

    /// <summary>Pairs two signed-in devices through the calls PairingViewModel makes.</summary>
    public static async Task PairAsync(TestDevice host, TestDevice guest)
    {
        var hostSession = host.Get<IPeerSessionManager>();
        var guestSession = guest.Get<IPeerSessionManager>();
        // Each call goes through the session manager, which supplies the access token t and the
        // cancellation token c.
        var created = await hostSession.ExecuteAsync((t, c) => host.Api.CreatePairingAsync(t, "code", c));
        // The guest joins by the short code from the host's create step, and then both sides
        // confirm the same pairing id.
        await guestSession.ExecuteAsync((t, c) => guest.Api.JoinPairingByCodeAsync(t, created.ShortCode!, c));
        await hostSession.ExecuteAsync((t, c) => host.Api.ConfirmPairingAsync(t, created.Pairing.PairingId, c));
        await guestSession.ExecuteAsync((t, c) => guest.Api.ConfirmPairingAsync(t, created.Pairing.PairingId, c));
    }

    /// <summary>Two devices of two accounts, started and paired.</summary>
    public static async Task<(TestDevice A, TestDevice B)> PairedAsync(PeerServerHost server)
    {
        // Accounts are created before StartAsync, since StartAsync signs in with these
        // credentials; the first device plays host, named Desk PC, and the second is Laptop.
        var a = new TestDevice(server);
        var b = new TestDevice(server);
        var (emailA, emailB) = (NewEmail(), NewEmail());
        await CreateAsync(server, a.Api, emailA, "password-a1");
        await CreateAsync(server, b.Api, emailB, "password-b1");
        await a.StartAsync(emailA, "password-a1", "Desk PC");
        await b.StartAsync(emailB, "password-b1", "Laptop");
        await PairAsync(a, b);
        return (a, b);
    }

    /// <summary>Polls until the condition holds (the relay and transfers are asynchronous).</summary>
    public static async Task EventuallyAsync(Func<bool> condition, int seconds = 20)
    {
        // The condition is checked before the deadline, so a condition that already holds returns
        // at once; with the default 20 seconds this is about 400 polls at 50 ms each.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
        }
    }
}
