/*
 * Builds the app's startup: the constructor applies any stored interface language, loads the
 * markup, then builds a generic host whose configuration comes from optional JSON files beside the
 * executable and whose container holds every store, service and view model. The container is
 * published through the static Services property, which other code such as DeviceNames reads to
 * resolve stores. OnLaunched then creates the one main window and keeps it in MainWindowInstance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.UI.Xaml;
using Microsoft.Windows.Globalization;
using NorneLio.Api;
using NorneLio.App.ViewModels;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Configuration;
using NorneLio.Core.Services;
using NorneLio.PersonalCloud;
using NorneLio.Signaling;
using NorneLio.Storage;
using NorneLio.Streaming;
using NorneLio.Transfer;

namespace NorneLio.App;

public partial class App : Application
{
    private Window? _window;

    /// <summary>
    /// Assigned only in the constructor, so the non-nullable type holds only after construction; a
    /// read before that sees null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;
    public static IHost Host { get; private set; } = null!;
    /// <summary>
    /// Stays null until OnLaunched has run.
    /// </summary>
    public static Window? MainWindowInstance { get; private set; }

    public App()
    {
        // Runs before InitializeComponent and before the host exists, which is why the tag is read
        // straight from LanguagePreference's file and not from any registered store.
        ApplyStoredLanguage();
        InitializeComponent();
        // Once the host is built, every registration below can be resolved, and the constructor
        // returns with Services ready.
        Host = BuildHost();
        Services = Host.Services;
    }

    // WinUI resolves markup strings and the RTL layout direction from the
    // process override while the window comes up, before any of our own
    // startup code has run - so the override has to go in here or a language
    // switch only ever applied on the following launch.
    private static void ApplyStoredLanguage()
    {
        var tag = LanguagePreference.Get();
        // No stored tag leaves the system's own language choice in effect.
        if (string.IsNullOrEmpty(tag))
            return;
        try
        {
            ApplicationLanguages.PrimaryLanguageOverride = tag;
        }
        catch
        {
            // An unsupported tag must not stop the app from starting.
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The window is created only here, after the constructor has built the host, so its code
        // can already resolve services.
        _window = new MainWindow();
        MainWindowInstance = _window;
        _window.Activate();
    }

    private static IHost BuildHost()
    {
        return Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((context, config) =>
            {
                // Anchoring to the executable's folder finds the JSON files whatever the working
                // directory is.
                config.SetBasePath(AppContext.BaseDirectory);
                config.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                // With ASPNETCORE_ENVIRONMENT set to Development, appsettings.Development.json is
                // loaded after the base file, so its keys override the base file's. With the
                // variable unset, the Production file is used. Both files are optional, so a
                // missing one is not an error.
                var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production";
                config.AddJsonFile($"appsettings.{env}.json", optional: true);
            })
            .ConfigureServices((context, services) =>
            {
                var cfg = context.Configuration;
                // AppConfig binds to the configuration root, while each of the other options binds
                // to its own named section.
                services.Configure<AppConfig>(cfg);
                services.Configure<ServerConfig>(cfg.GetSection("Server"));
                services.Configure<SignalingConfig>(cfg.GetSection("Signaling"));
                services.Configure<DatabaseConfig>(cfg.GetSection("Database"));
                services.Configure<StorageConfig>(cfg.GetSection("Storage"));
                services.Configure<TransferConfig>(cfg.GetSection("Transfer"));
                services.Configure<LoggingConfig>(cfg.GetSection("Logging"));

                // This is the same LocalApplicationData folder that LanguagePreference writes
                // language.txt into. It is created here, during registration, so the folder exists
                // before any store factory below receives it.
                var storageDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "NorneLio");
                Directory.CreateDirectory(storageDirectory);

                // Factory lambdas are needed because these stores take the folder path in their
                // constructors. As singletons, each is built on first resolve and then shared.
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

                // BaseUrl is turned into a Uri when the client is configured, so an empty or
                // malformed value throws at that point. RequestTimeoutSeconds is read as seconds,
                // so a value of 30 gives a 30-second timeout.
                services.AddHttpClient<IPeerApiClient, PeerApiClient>((sp, client) =>
                {
                    var serverCfg = sp.GetRequiredService<IOptions<ServerConfig>>().Value;
                    client.BaseAddress = new Uri(serverCfg.BaseUrl);
                    client.Timeout = TimeSpan.FromSeconds(serverCfg.RequestTimeoutSeconds);
                    client.DefaultRequestHeaders.Add("X-App-Id", "peer");
                });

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
                // This is an explicit factory that resolves its five dependencies from the
                // container and passes them to the constructor in order.
                services.AddSingleton<IPeerSearchService>(sp => new PeerSearchService(
                    sp.GetRequiredService<IPeerSignalingClient>(),
                    sp.GetRequiredService<IPersonalCloudManager>(),
                    sp.GetRequiredService<IPeerApiClient>(),
                    sp.GetRequiredService<IPeerSessionManager>(),
                    sp.GetRequiredService<IAppLogger>()));

                // View models are transient, so each resolve gets a fresh instance, while the
                // singleton services they take are shared by all of them.
                services.AddTransient<LoginViewModel>();
                services.AddTransient<RegisterViewModel>();
                services.AddTransient<ForgotPasswordViewModel>();
                services.AddTransient<DeviceSetupViewModel>();
                services.AddTransient<DevicesViewModel>();
                services.AddTransient<PairingViewModel>();
                services.AddTransient<SettingsViewModel>();
                services.AddTransient<AppSettingsViewModel>();
                services.AddTransient<TransfersViewModel>();
                services.AddTransient<PersonalCloudViewModel>();
                services.AddTransient<BackupSyncViewModel>();
                services.AddTransient<SharingViewModel>();
                services.AddTransient<SyncRuleViewModel>();
                services.AddTransient<ShareLinkViewModel>();
                services.AddTransient<CloudEntryViewModel>();
            })
            .Build();
    }
}
