namespace NorneLio.Streaming;

/// <summary>
/// Streamed access to a peer's file with byte-range support.
/// </summary>
public interface IPeerMediaStream : IAsyncDisposable
{
    long TotalSize { get; }
    string MimeType { get; }
    /// <summary>
    /// Reads length bytes starting at offset within the peer's file.
    /// </summary>
    Task<byte[]> ReadRangeAsync(long offset, int length, CancellationToken ct = default);
}
