using SIPSorcery.Net;

namespace NorneLio.Core.Services;

/// <summary>
/// Widens a peer connection's send window so long runs of data-channel messages keep the
/// link busy instead of stalling on a small window.
/// </summary>
public static class SctpPacing
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    public const uint SendWindowBytes = 4 * 1024 * 1024;

    /// <summary>Applies the wider window and returns a line naming what was set.</summary>
    public static string Relax(RTCPeerConnection peer)
    {
        var previous = peer.sctp.SendBufferSize;
        // A window that is already larger is never shrunk.
        if (previous >= SendWindowBytes)
        {
            return $"send window kept at {previous} bytes";
        }

        peer.sctp.SendBufferSize = SendWindowBytes;
        return $"send window {previous} -> {SendWindowBytes} bytes";
    }
}
