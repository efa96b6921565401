namespace NorneLio.Core.Configuration;

/// <summary>
/// Root configuration object.
///
/// Every section has defaults so the app can start even when settings are
/// absent or incomplete.
/// </summary>
public sealed class AppConfig
{
    public ServerConfig Server { get; set; } = new();
    public SignalingConfig Signaling { get; set; } = new();
    public DatabaseConfig Database { get; set; } = new();
    public StorageConfig Storage { get; set; } = new();
    public TransferConfig Transfer { get; set; } = new();
    public LoggingConfig Logging { get; set; } = new();
}

/// <summary>
/// The REST API and the WebSocket signaling endpoint.
/// </summary>
public sealed class ServerConfig
{
    /// <summary>Base URL for the REST API, without a trailing slash.</summary>
    public string BaseUrl { get; set; } = "https://api.peerhub.example/v1";

    /// <summary>Signaling endpoint the WebSocket client connects to.</summary>
    public string WebSocketUrl { get; set; } = "wss://ws.peerhub.example/peer";

    public int RequestTimeoutSeconds { get; set; } = 30;

    public int MaxRetryAttempts { get; set; } = 3;

    public string Platform { get; set; } = "windows";
}

/// <summary>
/// Host defaults to the same URL as ServerConfig.WebSocketUrl, but the two are set independently:
/// changing one leaves the other as it was.
/// </summary>
public sealed class SignalingConfig
{
    /// <summary>WebSocket URL of the signaling endpoint.</summary>
    public string Host { get; set; } = "wss://ws.peerhub.example/peer";

    public int KeepAliveIntervalSeconds { get; set; } = 30;

    public int KeepAliveTimeoutSeconds { get; set; } = 30;

    public int HeartbeatIntervalSeconds { get; set; } = 20;

    /// <summary>First reconnect delay.</summary>
    public int ReconnectBaseDelaySeconds { get; set; } = 2;

    /// <summary>
    /// Upper bound for the reconnect delay, which starts at ReconnectBaseDelaySeconds (2 s); keep
    /// it no smaller than the base.
    /// </summary>
    public int ReconnectMaxDelaySeconds { get; set; } = 60;
}

public sealed class DatabaseConfig
{
    /// <summary>
    /// A relative Data Source puts the database file relative to the process working directory.
    /// </summary>
    public string ConnectionString { get; set; } = "Data Source=nornelio.db";

    public int CommandTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Dev-only: include parameter values in logs/exceptions. Must stay
    /// false outside debugging — parameters can contain tokens and file paths.
    /// </summary>
    public bool EnableSensitiveDataLogging { get; set; } = false;
}

/// <summary>
/// LowStorageThresholdBytes defaults to 1 GiB, that is 1,073,741,824 bytes.
/// </summary>
public sealed class StorageConfig
{
    /// <summary>
    /// Default root path; empty = no default.
    /// </summary>
    public string DefaultRootPath { get; set; } = "";

    /// <summary>Free-space threshold on the receive volume.</summary>
    public long LowStorageThresholdBytes { get; set; } = 1L * 1024 * 1024 * 1024;

    /// <summary>Upload cap in KB/s; 0 = unlimited.</summary>
    public int BandwidthLimitKBps { get; set; } = 0;
}

public sealed class TransferConfig
{
    /// <summary>4 MiB.</summary>
    public int ChunkSizeBytes { get; set; } = 4 * 1024 * 1024;

    public int ChunkAckTimeoutSeconds { get; set; } = 30;

    public int DataChannelBackpressureTimeoutSeconds { get; set; } = 15;

    public int NegotiationTimeoutSeconds { get; set; } = 45;

    /// <summary>
    /// Minutes, unlike the second-based timeouts around it; CompletionTimeoutMinutes is in minutes
    /// too.
    /// </summary>
    public int OfferTimeoutMinutes { get; set; } = 5;

    public int CompletionTimeoutMinutes { get; set; } = 2;

    /// <summary>
    /// 1 MiB, that is 1,048,576 bytes.
    /// </summary>
    public int MaxMessageBytes { get; set; } = 1024 * 1024;

    public int MaxOpenAttempts { get; set; } = 100;

    /// <summary>
    /// With MaxOpenAttempts at 100, 200 ms per attempt gives about 20 s of waiting in total.
    /// </summary>
    public int OpenAttemptDelayMs { get; set; } = 200;
}

/// <summary>
/// Retention bounds rolled files at roughly 31 × 10 MiB = 310 MiB.
/// </summary>
public sealed class LoggingConfig
{
    /// <summary>Trace | Debug | Information | Warning | Error.</summary>
    public string MinimumLevel { get; set; } = "Information";

    public bool EnableConsole { get; set; } = true;

    public bool EnableFile { get; set; } = true;

    public string LogDirectory { get; set; } = "logs";

    /// <summary>Number of rolled log files to keep.</summary>
    public int RetainedFileCountLimit { get; set; } = 31;

    /// <summary>Per-file size cap before rolling, in bytes (10 MB).</summary>
    public long FileSizeLimitBytes { get; set; } = 10L * 1024 * 1024;
}
