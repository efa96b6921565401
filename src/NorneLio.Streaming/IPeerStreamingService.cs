namespace NorneLio.Streaming;

/// <summary>
/// Serves peer file streams for preview/download. Clients open read-only
/// streams by shared root ID and relative path.
/// </summary>
public interface IPeerStreamingService : IAsyncDisposable
{
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
    /// <summary>
    /// Path is relative to shared root rootId on the target user's device.
    /// </summary>
    Task<IPeerMediaStream> OpenStreamAsync(long targetUserId, string targetDeviceId,
        string rootId, string path, CancellationToken ct = default);
}
