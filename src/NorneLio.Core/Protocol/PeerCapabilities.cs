namespace NorneLio.Core.Protocol;

/// <summary>
/// What this device supports, as advertised at device registration and signaling auth.
/// </summary>
public sealed class PeerCapabilities
{
    public bool Transfer { get; init; } = true;
    public bool Resume { get; init; } = true;
    public bool Chunks { get; init; } = true;
    /// <summary>
    /// This is the only capability that is off by default. new PeerCapabilities() advertises all
    /// the others.
    /// </summary>
    public bool AdaptiveChunks { get; init; }
    public bool Lan { get; init; } = true;
    public bool WebRtc { get; init; } = true;
    public bool Turn { get; init; } = true;
}
