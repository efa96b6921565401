/*
 * Holds immutable application preferences. Any property left unset keeps the default from its
 * initializer.
 */
namespace NorneLio.Core.Models;

public sealed record AppSettings
{
    public string? ReceiveFolder { get; init; }
    public string? BackupFolder { get; init; }
    public bool AutoAcceptFromTrusted { get; init; }
    /// <summary>
    /// The default is 200 × 1024 × 1024 = 209,715,200 bytes (200 MiB). The threshold below defaults
    /// to 1 GiB, which is 1,073,741,824 bytes.
    /// </summary>
    public long AutoAcceptMaxSizeBytes { get; init; } = 200L * 1024 * 1024;
    public long LowStorageThresholdBytes { get; init; } = 1L * 1024 * 1024 * 1024;
    public int BandwidthLimitKBps { get; init; }
    public bool ConfirmHistoryDeletion { get; init; } = true;
    public bool PersonalCloudEnabled { get; init; }
    public string MediaStreamingTransport { get; init; } = "http";
}
