// Stand-in for the SIPSorcery WebRTC library, written for NorneLio's tests and local runs; not SIPSorcery's code.
// One loopback TCP connection per peer connection: the offerer listens on 127.0.0.1 and names that endpoint
// (plus a session token) in its offer and its host candidate; the answerer connects when its local description
// is set and says hello with the token; the offerer answers "ready" once it has both the connection and the
// remote answer. Every event of one peer connection is raised, in order, on that connection's own event loop.
// Wire frame: 1 byte kind (a payload protocol, or a control kind below) + 4-byte big-endian length + payload.

using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace SIPSorcery.Net;

/// <summary>
/// Swaps SIPSorcery's ICE, DTLS and SCTP stack for a plain socket, so none of the real class's
/// configuration, media SDP or candidate handling applies. Calls must come in order. On the
/// offerer, createDataChannel goes before createOffer if the answerer is to get a channel, and
/// createOffer goes before setLocalDescription. On the answerer, setRemoteDescription goes before
/// createAnswer and setLocalDescription, and a description out of order fails. State changes happen
/// under _gate, handlers and message delivery run one at a time on the event loop, and Teardown
/// ends the link only once, whichever side triggers it.
/// </summary>
public class RTCPeerConnection : IDisposable
{
    private const byte FrameClose = 0, FrameHello = 1, FrameReady = 2;
    private const int MaxPayload = 512 * 1024 * 1024;

    private readonly record struct Frame(byte[] Bytes, int PayloadLength, bool IsClose);

    private readonly object _gate = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly Channel<Action> _events = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
    private readonly TaskCompletionSource _closedRaised = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly long _sessionId = Random.Shared.NextInt64(1, long.MaxValue);
    private volatile int _eventThread = -1;
    private volatile bool _dropMessages;
    private bool _closedEventsRaised; // touched on the event loop only

    // guarded by _gate
    private bool _isOfferer, _remoteOfferSet, _answerSet, _localSet, _opened, _closing, _tornDown;
    private string? _token, _remoteLabel;
    private int _port;
    private IPEndPoint? _remoteEndpoint;
    private TcpListener? _listener;
    private TcpClient? _client;
    private Task? _writerTask;
    private volatile Channel<Frame>? _outbox;
    private volatile RTCDataChannel? _channel;
    private long _buffered;

    /// <summary>
    /// The configuration is ignored: ICE servers, certificates and other settings have no effect
    /// here, whereas SIPSorcery uses them for candidate gathering and DTLS.
    /// </summary>
    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
        sctp = new RTCSctpTransport(this);
        _ = Task.Run(EventLoopAsync);
    }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCIceGatheringState>? onicegatheringstatechange;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;

    public RTCSctpTransport sctp { get; }
    public RTCPeerConnectionState connectionState { get; private set; }
    public RTCIceConnectionState iceConnectionState { get; private set; }
    public RTCIceGatheringState iceGatheringState { get; private set; }

    internal ulong BufferedAmount => (ulong)Math.Max(0, Interlocked.Read(ref _buffered));

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        lock (_gate)
        {
            if (_closing) throw new InvalidOperationException("The peer connection is closed.");
            // SIPSorcery lets either side create several data channels; this stub refuses a second
            // channel and any channel on the side that applied a remote offer.
            if (_channel != null || _remoteOfferSet)
                throw new NotSupportedException("This stand-in carries exactly one data channel, created by the offerer.");
            _channel = new RTCDataChannel(this, label ?? "", init?.ordered ?? true);
            return Task.FromResult(_channel);
        }
    }

    public RTCSessionDescriptionInit createOffer()
    {
        lock (_gate)
        {
            if (_closing) throw new InvalidOperationException("The peer connection is closed.");
            if (_remoteOfferSet) throw new InvalidOperationException("This side already applied a remote offer.");
            if (!_isOfferer)
            {
                _isOfferer = true;
                _token = RandomNumberGenerator.GetHexString(32, lowercase: true);
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start(4);
                _port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _ = AcceptLoopAsync(_listener, _token);
            }
            var channel = _channel != null ? $"a=x-stub-channel:{_channel.label}\r\n" : "";
            return new RTCSessionDescriptionInit
            {
                type = RTCSdpType.offer,
                sdp = Sdp("offer") + $"a=x-stub-endpoint:127.0.0.1 {_port}\r\n" + channel,
            };
        }
    }

    public RTCSessionDescriptionInit createAnswer()
    {
        lock (_gate)
        {
            if (!_remoteOfferSet) throw new InvalidOperationException("No remote offer has been applied.");
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = Sdp("answer") };
        }
    }

    private string Sdp(string role) =>
        $"v=0\r\no=- {_sessionId} 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=x-stub-role:{role}\r\na=x-stub-token:{_token}\r\n";

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        bool offerer;
        lock (_gate)
        {
            if (_closing) return Task.FromException(new InvalidOperationException("The peer connection is closed."));
            offerer = _isOfferer;
            var fits = description?.type == RTCSdpType.offer ? offerer : description?.type == RTCSdpType.answer && _remoteOfferSet;
            if (!fits) return Task.FromException(new InvalidOperationException("The description does not fit this side's state."));
            if (_localSet) return Task.CompletedTask;
            _localSet = true;
        }

        Post(() => SetGathering(RTCIceGatheringState.gathering));
        // The offerer's host candidate names its listening endpoint; the answerer's is an ICE-TCP
        // "active" one (port 9: it only dials out) and is informational, like any peer's host candidate.
        var candidate = new RTCIceCandidate
        {
            candidate = offerer
                ? $"candidate:1 1 tcp 2130706431 127.0.0.1 {_port} typ host tcptype passive"
                : "candidate:1 1 tcp 2130706431 127.0.0.1 9 typ host tcptype active",
            sdpMid = "0",
            sdpMLineIndex = 0,
        };
        Post(() => onicecandidate?.Invoke(candidate));
        Post(() => SetGathering(RTCIceGatheringState.complete));
        if (!offerer) _ = Task.Run(ConnectAsync);
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        // Only a=x-stub- lines are read, so a standard SDP from a real peer has no token and gives
        // Error here, where SIPSorcery would parse its media, ICE and fingerprint attributes.
        var fields = ParseSdp(description?.sdp);
        fields.TryGetValue("token", out var token);
        lock (_gate)
        {
            if (_closing || string.IsNullOrEmpty(token)) return SetDescriptionResultEnum.Error;
            if (description!.type == RTCSdpType.offer)
            {
                if (_isOfferer || _remoteOfferSet || !fields.TryGetValue("endpoint", out var endpoint)) return SetDescriptionResultEnum.Error;
                var parts = endpoint.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out var address) || !IPAddress.IsLoopback(address) ||
                    !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
                    return SetDescriptionResultEnum.Error;
                _remoteEndpoint = new IPEndPoint(address, port);
                _token = token;
                _remoteLabel = fields.GetValueOrDefault("channel");
                _remoteOfferSet = true;
                return SetDescriptionResultEnum.OK;
            }
            if (description.type != RTCSdpType.answer || !_isOfferer || _answerSet || token != _token) return SetDescriptionResultEnum.Error;
            _answerSet = true;
        }
        TryOpenOfferer();
        return SetDescriptionResultEnum.OK;
    }

    private static Dictionary<string, string> ParseSdp(string? sdp)
    {
        var fields = new Dictionary<string, string>();
        foreach (var raw in (sdp ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var colon = line.IndexOf(':');
            if (line.StartsWith("a=x-stub-", StringComparison.Ordinal) && colon > 9) fields[line[9..colon]] = line[(colon + 1)..];
        }
        return fields;
    }

    /// <summary>Accepted and ignored: the offer already names the one endpoint.</summary>
    public void addIceCandidate(RTCIceCandidateInit candidateInit) { }

    /// <summary>Sends the close frame (after what is already queued), closes the socket, and raises
    /// the channel's onclose and the closed state once; on return those events have usually run.</summary>
    public void close()
    {
        Channel<Frame>? outbox;
        Task? writer;
        lock (_gate)
        {
            if (_closing) return;
            _closing = true;
            outbox = _outbox;
            writer = _writerTask;
        }
        _dropMessages = true;
        var channel = _channel;
        channel?.MarkClosing();
        if (outbox != null && writer != null && outbox.Writer.TryWrite(new Frame(Header(FrameClose, 0), 0, true)))
        {
            outbox.Writer.TryComplete();
            try { writer.Wait(TimeSpan.FromSeconds(2)); } catch { /* the link died; tear down anyway */ }
        }
        Teardown();
        channel?.MarkClosed();
        if (Environment.CurrentManagedThreadId != _eventThread) _closedRaised.Task.Wait(TimeSpan.FromSeconds(1));
    }

    public void Dispose() => close();

    internal void ApplySendBufferSize()
    {
        TcpClient? client;
        lock (_gate) client = _client;
        if (client != null) Configure(client);
    }

    private void Configure(TcpClient client)
    {
        try
        {
            client.NoDelay = true;
            if (sctp.SendBufferSize > 0) client.Client.SendBufferSize = (int)Math.Min(sctp.SendBufferSize, int.MaxValue);
        }
        catch { /* socket already gone */ }
    }

    internal void SendFrame(byte kind, byte[] data, int offset, int length)
    {
        var bytes = Header(kind, length, length);
        Buffer.BlockCopy(data, offset, bytes, 5, length);
        var outbox = _outbox;
        if (outbox == null) return; // the link just died: the message is lost, as on a dropped path
        Interlocked.Add(ref _buffered, length);
        if (!outbox.Writer.TryWrite(new Frame(bytes, length, false))) Interlocked.Add(ref _buffered, -length);
    }

    private static byte[] Header(byte kind, int length, int capacity = 0)
    {
        var bytes = new byte[5 + capacity];
        bytes[0] = kind;
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1), length);
        return bytes;
    }

    // ---- offerer: take the one connection that says hello with the token; open once the answer is set too ----

    private async Task AcceptLoopAsync(TcpListener listener, string token)
    {
        try
        {
            while (true) _ = CheckHelloAsync(await listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false), token);
        }
        catch { /* listener stopped */ }
    }

    private async Task CheckHelloAsync(TcpClient client, string token)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var header = new byte[5];
            await client.GetStream().ReadExactlyAsync(header, timeout.Token).ConfigureAwait(false);
            var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
            if (header[0] != FrameHello || length is <= 0 or > 256) throw new InvalidDataException();
            var hello = new byte[length];
            await client.GetStream().ReadExactlyAsync(hello, timeout.Token).ConfigureAwait(false);
            TcpListener? listener = null;
            lock (_gate)
            {
                if (Encoding.ASCII.GetString(hello) == token && _client == null && !_closing)
                {
                    (listener, _listener, _client) = (_listener, null, client);
                }
            }
            if (listener != null)
            {
                listener.Stop();
                Configure(client);
                TryOpenOfferer();
                return;
            }
        }
        catch { /* not our answerer */ }
        client.Dispose();
    }

    private void TryOpenOfferer()
    {
        TcpClient client;
        lock (_gate)
        {
            if (!_isOfferer || !_answerSet || _client == null || _opened || _closing) return;
            _opened = true;
            client = _client;
            StartWriter(client).Writer.TryWrite(new Frame(Header(FrameReady, 0), 0, false));
        }
        PostIce(RTCIceConnectionState.checking);
        PostState(RTCPeerConnectionState.connecting);
        PostIce(RTCIceConnectionState.connected);
        PostState(RTCPeerConnectionState.connected);
        Post(() => _channel?.RaiseOpen());
        _ = Task.Run(() => ReadLoopAsync(client));
    }

    // ---- answerer: connect, say hello, open when the offerer says ready ----

    private async Task ConnectAsync()
    {
        PostIce(RTCIceConnectionState.checking);
        PostState(RTCPeerConnectionState.connecting);
        var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await client.ConnectAsync(_remoteEndpoint!, timeout.Token).ConfigureAwait(false);
            Configure(client);
            lock (_gate)
            {
                if (_closing) throw new OperationCanceledException();
                _client = client;
                var hello = Header(FrameHello, _token!.Length, _token.Length);
                Encoding.ASCII.GetBytes(_token, hello.AsSpan(5));
                StartWriter(client).Writer.TryWrite(new Frame(hello, 0, false));
            }
        }
        catch
        {
            client.Dispose();
            if (!_closing)
            {
                PostIce(RTCIceConnectionState.failed);
                PostState(RTCPeerConnectionState.failed);
            }
            return;
        }
        await ReadLoopAsync(client).ConfigureAwait(false);
    }

    private void OnReady()
    {
        PostIce(RTCIceConnectionState.connected);
        PostState(RTCPeerConnectionState.connected);
        Post(() =>
        {
            if (_remoteLabel == null || _closedEventsRaised) return;
            RTCDataChannel channel;
            lock (_gate)
            {
                if (_channel != null) return;
                _channel = channel = new RTCDataChannel(this, _remoteLabel, ordered: true);
            }
            ondatachannel?.Invoke(channel);
        });
        Post(() => _channel?.RaiseOpen());
    }

    // ---- the link: one writer loop, one reader loop ----

    private Channel<Frame> StartWriter(TcpClient client) // under _gate
    {
        var outbox = Channel.CreateUnbounded<Frame>(new UnboundedChannelOptions { SingleReader = true });
        _outbox = outbox;
        _writerTask = Task.Run(() => WriteLoopAsync(client, outbox.Reader));
        return outbox;
    }

    private async Task WriteLoopAsync(TcpClient client, ChannelReader<Frame> frames)
    {
        try
        {
            var output = new BufferedStream(client.GetStream(), 65536);
            while (await frames.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
            {
                while (frames.TryRead(out var frame))
                {
                    await output.WriteAsync(frame.Bytes, _cts.Token).ConfigureAwait(false);
                    Interlocked.Add(ref _buffered, -frame.PayloadLength);
                    if (!frame.IsClose) continue;
                    await output.FlushAsync(_cts.Token).ConfigureAwait(false);
                    client.Client.Shutdown(SocketShutdown.Send);
                    return;
                }
                await output.FlushAsync(_cts.Token).ConfigureAwait(false);
            }
        }
        catch { Teardown(); }
    }

    private async Task ReadLoopAsync(TcpClient client)
    {
        try
        {
            var input = new BufferedStream(client.GetStream(), 65536);
            var header = new byte[5];
            while (true)
            {
                await input.ReadExactlyAsync(header, _cts.Token).ConfigureAwait(false);
                var kind = header[0];
                var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
                if (length is < 0 or > MaxPayload) break;
                var payload = length == 0 ? Array.Empty<byte>() : new byte[length];
                if (length > 0) await input.ReadExactlyAsync(payload, _cts.Token).ConfigureAwait(false);
                if (kind == FrameClose) break;
                if (kind == FrameReady && !_isOfferer) OnReady();
                else if (kind is 51 or 53 or 56 or 57)
                {
                    var protocol = (DataChannelPayloadProtocols)kind;
                    Post(() => { if (!_dropMessages && !_closedEventsRaised) _channel?.RaiseMessage(protocol, payload); });
                }
            }
        }
        catch { /* peer gone, or we closed */ }
        Teardown();
    }

    /// <summary>Ends the link (either side, once) and queues onclose and the closed states behind earlier events.</summary>
    private void Teardown()
    {
        TcpListener? listener;
        TcpClient? client;
        lock (_gate)
        {
            if (_tornDown) return;
            _tornDown = _closing = true;
            (listener, client, _listener) = (_listener, _client, null);
            _outbox?.Writer.TryComplete();
            _outbox = null;
        }
        try { _cts.Cancel(); } catch { }
        try { listener?.Stop(); } catch { }
        try { client?.Dispose(); } catch { }

        Post(() =>
        {
            if (_closedEventsRaised) return;
            _closedEventsRaised = true;
            _channel?.RaiseClose();
        });
        PostIce(RTCIceConnectionState.closed);
        PostState(RTCPeerConnectionState.closed);
        Post(() => _closedRaised.TrySetResult());
        _events.Writer.TryComplete();
    }

    // ---- events: one ordered loop per peer connection; a throwing handler never stops it ----

    private void Post(Action action) => _events.Writer.TryWrite(action);

    private void PostState(RTCPeerConnectionState state) => Post(() =>
    {
        if (connectionState == RTCPeerConnectionState.closed || connectionState == state) return;
        connectionState = state;
        onconnectionstatechange?.Invoke(state);
    });

    private void PostIce(RTCIceConnectionState state) => Post(() =>
    {
        if (iceConnectionState == RTCIceConnectionState.closed || iceConnectionState == state) return;
        iceConnectionState = state;
        oniceconnectionstatechange?.Invoke(state);
    });

    private void SetGathering(RTCIceGatheringState state)
    {
        if (iceGatheringState == state || connectionState == RTCPeerConnectionState.closed) return;
        iceGatheringState = state;
        onicegatheringstatechange?.Invoke(state);
    }

    private async Task EventLoopAsync()
    {
        try
        {
            while (await _events.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (_events.Reader.TryRead(out var action))
                {
                    _eventThread = Environment.CurrentManagedThreadId;
                    try { action(); }
                    catch { /* a handler threw; keep delivering */ }
                    finally { _eventThread = -1; }
                }
            }
        }
        catch { /* never into the thread pool */ }
    }
}
