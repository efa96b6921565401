namespace NorneLio.Streaming;

/// <summary>
/// Event name constants for the peer-to-peer file streaming channel.
/// </summary>
public static class StreamingEvents
{
    /// <summary>
    /// Values travel between peers as event names; changing one breaks peers still using the old
    /// string.
    /// </summary>
    public const string StreamOpenRequest      = "fs_stream_open";
    public const string StreamOpenResult       = "fs_stream_open_result";
    public const string StreamClose            = "fs_stream_close";
    public const string SignalOffer            = "stream_signal_offer";
    public const string SignalAnswer           = "stream_signal_answer";
    public const string IceCandidate           = "stream_ice_candidate";
}
