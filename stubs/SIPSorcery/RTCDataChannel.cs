// Stand-in for the SIPSorcery WebRTC library, written for NorneLio's tests and local runs; not SIPSorcery's code.
// A data channel: the one channel carried by its RTCPeerConnection's loopback TCP link.

using System.Text;

namespace SIPSorcery.Net;

public class RTCDataChannel
{
    private readonly RTCPeerConnection _owner;
    private volatile int _state = (int)RTCDataChannelState.connecting;
    private int _closeRaised;

    internal RTCDataChannel(RTCPeerConnection owner, string label, bool ordered)
    {
        _owner = owner;
        this.label = label;
        this.ordered = ordered;
    }

    public string label { get; }
    public bool ordered { get; }
    public RTCDataChannelState readyState => (RTCDataChannelState)_state;

    /// <summary>Payload bytes handed to send that are not yet written to the socket.</summary>
    public ulong bufferedAmount => _owner.BufferedAmount;

    public event Action? onopen;
    public event Action? onclose;
    public event OnDataChannelMessageDelegate? onmessage;

    public void send(string message)
    {
        var bytes = Encoding.UTF8.GetBytes(message ?? "");
        Send(bytes.Length == 0 ? DataChannelPayloadProtocols.WebRTC_String_Empty : DataChannelPayloadProtocols.WebRTC_String,
            bytes, 0, bytes.Length);
    }

    public void send(byte[] data) => send(data, 0, data?.Length ?? 0);

    public void send(byte[] data, int offset, int length)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (offset < 0 || length < 0 || offset > data.Length - length)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "offset/length fall outside the buffer.");
        }

        Send(length == 0 ? DataChannelPayloadProtocols.WebRTC_Binary_Empty : DataChannelPayloadProtocols.WebRTC_Binary,
            data, offset, length);
    }

    /// <summary>Closes the channel, and with it the peer connection (the stand-in carries one channel).</summary>
    public void close() => _owner.close();

    private void Send(DataChannelPayloadProtocols protocol, byte[] data, int offset, int length)
    {
        if (readyState != RTCDataChannelState.open)
        {
            throw new InvalidOperationException($"The data channel is {readyState}; it can only send when open.");
        }

        _owner.SendFrame((byte)protocol, data, offset, length);
    }

    // The methods below run on the owner's event thread (except the Mark* ones).
    internal void RaiseOpen()
    {
        if (Interlocked.CompareExchange(ref _state, (int)RTCDataChannelState.open, (int)RTCDataChannelState.connecting)
            == (int)RTCDataChannelState.connecting)
        {
            onopen?.Invoke();
        }
    }

    internal void RaiseMessage(DataChannelPayloadProtocols protocol, byte[] data) => onmessage?.Invoke(this, protocol, data);

    internal void RaiseClose()
    {
        MarkClosed();
        if (Interlocked.Exchange(ref _closeRaised, 1) == 0)
        {
            onclose?.Invoke();
        }
    }

    internal void MarkClosing() =>
        Interlocked.CompareExchange(ref _state, (int)RTCDataChannelState.closing, (int)RTCDataChannelState.open);

    internal void MarkClosed() => _state = (int)RTCDataChannelState.closed;
}
