using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// One WebRTC peer connection with a single ordered data channel.
/// </summary>
public interface IPeerWebRtcTransport : IAsyncDisposable
{
    event EventHandler<byte[]>? BinaryMessageReceived;
    event EventHandler<string>? TextMessageReceived;
    event EventHandler? DataChannelOpen;
    event EventHandler<PeerIceCandidateGeneratedEventArgs>? LocalIceCandidateGenerated;
    event EventHandler<string>? Closed;

    /// <summary>"lan", "direct" or "server" (relayed).</summary>
    string SelectedTransport { get; }
    /// <summary>
    /// Bytes queued on the data channel but not yet sent. A sender can watch it to pace its writes.
    /// </summary>
    long BufferedAmount { get; }

    Task<string> CreateOfferAsync(IReadOnlyList<PeerIceServer> servers, CancellationToken ct = default);
    Task<string> CreateAnswerAsync(string remoteSdp, IReadOnlyList<PeerIceServer> servers, CancellationToken ct = default);
    Task SetRemoteAnswerAsync(string remoteSdp, CancellationToken ct = default);
    /// <summary>
    /// mid and index name the media line the candidate belongs to, as IceCandidateSignal carries
    /// them.
    /// </summary>
    Task AddRemoteIceCandidateAsync(string candidate, string? mid, int index, CancellationToken ct = default);
    Task SendBinaryAsync(byte[] data, CancellationToken ct = default);
    Task SendTextAsync(string text, CancellationToken ct = default);
    Task CloseAsync();
}

/// <summary>Makes a fresh transport for each connection attempt.</summary>
public interface IPeerWebRtcTransportFactory
{
    /// <summary>
    /// Every call returns a new transport, so a closed one is never handed out again.
    /// </summary>
    IPeerWebRtcTransport Create();
}
