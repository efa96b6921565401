using NorneLio.Core.Models;
using NorneLio.Core.Abstractions;
using SIPSorcery.Net;

namespace NorneLio.Streaming;

/// <summary>
/// WebRTC data channel transport for file streaming. Wraps SIPSorcery
/// to implement <see cref="IPeerWebRtcTransport"/>. Creates offer/answer
/// with peer configs from TURN credentials.
/// </summary>
public sealed class StreamingWebRtcTransport : IPeerWebRtcTransport
{
    /// <summary>
    /// The offering side creates the channel under this label; the answering side takes whatever
    /// channel arrives through ondatachannel and does not check its label.
    /// </summary>
    private const string ChannelLabel = "peer-streaming";

    private RTCPeerConnection? _peer;
    private RTCDataChannel? _channel;
    private string? _selectedTransport;
    /// <summary>
    /// Once a candidate of either kind has been gathered, its flag stays true for the life of this
    /// transport.
    /// </summary>
    private bool _hasRelay, _hasSrflx;
    private bool _closed;
    private bool _remoteDescriptionSet;
    private readonly List<RTCIceCandidateInit> _pendingRemoteIce = new();

    /// <summary>
    /// Grace timer that fires <see cref="Closed"/> if the peer stays disconnected
    /// or failed for longer than the configured timeout. Cancelled when the peer
    /// transitions to <see cref="RTCPeerConnectionState.connected"/> or when the
    /// transport is closed explicitly.
    /// </summary>
    private System.Threading.Timer? _disconnectGraceTimer;
    private readonly object _graceLock = new();
    private RTCPeerConnectionState _lastConnectionState;

    public event EventHandler<byte[]>? BinaryMessageReceived;
    public event EventHandler<string>? TextMessageReceived;
    public event EventHandler? DataChannelOpen;
    public event EventHandler<PeerIceCandidateGeneratedEventArgs>? LocalIceCandidateGenerated;
    public event EventHandler<string>? Closed;
    public event EventHandler<string>? ConnectionStateChanged;

    /// <summary>
    /// Stays null until the first local candidate is gathered; the null-forgiving operator does not
    /// change that.
    /// </summary>
    public string SelectedTransport => _selectedTransport!;
    public long BufferedAmount => (long)(_channel?.bufferedAmount ?? 0);

    public async Task<string> CreateOfferAsync(
        IReadOnlyList<PeerIceServer> servers,
        CancellationToken ct = default)
    {
        var peer = Initialise(servers);
        // Ordered delivery is required: the receiver writes each binary chunk into the file opened
        // by the preceding file_start text message.
        var channel = await peer.createDataChannel(ChannelLabel, new RTCDataChannelInit { ordered = true });
        _channel = channel;
        Wire(_channel);
        // The channel is created before the offer so that the offer's SDP describes it.
        var offer = peer.createOffer();
        await peer.setLocalDescription(offer);
        return offer.sdp;
    }

    public async Task<string> CreateAnswerAsync(
        string remoteSdp,
        IReadOnlyList<PeerIceServer> servers,
        CancellationToken ct = default)
    {
        var peer = Initialise(servers);
        // Subscribed before the remote offer is applied, so the channel the offerer announces is
        // not missed.
        peer.ondatachannel += channel =>
        {
            Wire(channel);
        };
        var remote = new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = remoteSdp };
        var result = peer.setRemoteDescription(remote);
        if (result != SetDescriptionResultEnum.OK)
            throw new InvalidOperationException($"Could not apply the remote connection offer ({result}).");
        ApplyPendingRemoteIce(peer);
        var answer = peer.createAnswer();
        await peer.setLocalDescription(answer);
        return answer.sdp;
    }

    public Task SetRemoteAnswerAsync(string remoteSdp, CancellationToken ct = default)
    {
        var peer = _peer ?? throw new InvalidOperationException("The peer connection has not been initialised.");
        var remote = new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = remoteSdp };
        var result = peer.setRemoteDescription(remote);
        if (result != SetDescriptionResultEnum.OK)
            throw new InvalidOperationException($"Could not apply the remote connection answer ({result}).");
        ApplyPendingRemoteIce(peer);
        return Task.CompletedTask;
    }

    public Task AddRemoteIceCandidateAsync(string candidate, string? mid, int index, CancellationToken ct = default)
    {
        var init = new RTCIceCandidateInit
        {
            candidate = candidate,
            sdpMid = mid,
            sdpMLineIndex = (ushort)Math.Clamp(index, 0, ushort.MaxValue),
        };
        lock (_pendingRemoteIce)
        {
            // A candidate can overtake the remote description; keep it until that is set.
            if (!_remoteDescriptionSet)
            {
                _pendingRemoteIce.Add(init);
                return Task.CompletedTask;
            }
        }
        _peer?.addIceCandidate(init);
        return Task.CompletedTask;
    }

    /// <summary>Marks the remote description set and applies the candidates that arrived before it.</summary>
    private void ApplyPendingRemoteIce(RTCPeerConnection peer)
    {
        // The flag is set in the same lock as the queue is emptied, so a concurrent candidate is
        // either drained here or added directly, never left behind.
        List<RTCIceCandidateInit> pending;
        lock (_pendingRemoteIce)
        {
            _remoteDescriptionSet = true;
            pending = _pendingRemoteIce.ToList();
            _pendingRemoteIce.Clear();
        }
        foreach (var candidate in pending)
        {
            peer.addIceCandidate(candidate);
        }
    }

    public Task SendBinaryAsync(byte[] data, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        RequireOpenChannel().send(data, 0, data.Length);
        return Task.CompletedTask;
    }

    public Task SendTextAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var channel = RequireOpenChannel();
        channel.send(text);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the open channel or throws — never lets us call <c>send</c> on a
    /// <c>null</c> (or a channel that just closed).
    /// </summary>
    private RTCDataChannel RequireOpenChannel()
    {
        var channel = _channel;
        if (channel is null || channel.readyState != RTCDataChannelState.open)
            throw new System.IO.IOException("The WebRTC data channel is not open.");
        return channel;
    }

    public Task CloseAsync()
    {
        // _closed is set before anything is closed, so the close callbacks see it and do not raise
        // Closed a second time.
        if (_closed) return Task.CompletedTask;
        _closed = true;
        CancelDisconnectGrace();
        try
        {
            _channel?.close();
            _peer?.close();
        }
        catch { }
        Closed?.Invoke(this, "client closed");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await CloseAsync();

    private RTCPeerConnection Initialise(IReadOnlyList<PeerIceServer> servers)
    {
        var config = new RTCConfiguration
        {
            // Non-loopback-only so the browser candidate exchange includes wired/Wi-Fi LAN
            // addresses, not just 127.*.
            X_ICEIncludeAllInterfaceAddresses = true,
            iceServers = servers
                .SelectMany(server => server.Urls.Select(url => new RTCIceServer
                {
                    urls = url,
                    username = server.Username,
                    credential = server.Credential,
                    credentialType = RTCIceCredentialType.password,
                }))
                .ToList(),
        };
        var peer = new RTCPeerConnection(config);
        _peer = peer;
        peer.onicecandidate += candidate =>
        {
            // Classify the candidate kind.
            var lowered = candidate.candidate?.ToLowerInvariant() ?? "";
            if (lowered.Contains("typ relay")) _hasRelay = true;
            else if (lowered.Contains("typ srflx")) _hasSrflx = true;
            // Reflects the local candidate kinds gathered so far, ranked relay, then srflx, then
            // anything else; it is not read from the pair ICE selects.
            UpdateSelectedTransport();
            var line = WithCandidatePrefix(candidate.candidate ?? "");
            // A null or blank candidate only updates the classification and is not forwarded.
            if (line.Length == 0) return;
            LocalIceCandidateGenerated?.Invoke(
                this,
                new PeerIceCandidateGeneratedEventArgs(line, candidate.sdpMid, candidate.sdpMLineIndex));
        };
        peer.onconnectionstatechange += state =>
        {
            // Recorded first so the grace timer, when it fires, reads the latest state rather than
            // the one that armed it.
            _lastConnectionState = state;
            ConnectionStateChanged?.Invoke(this, state.ToString());
            if (state == RTCPeerConnectionState.closed)
            {
                CancelDisconnectGrace();
                if (!_closed) Closed?.Invoke(this, "connection closed");
                return;
            }
            if (state is RTCPeerConnectionState.disconnected or RTCPeerConnectionState.failed)
            {
                // Defer Closed() for a while: wide-area network paths can lose ICE
                // connectivity for several seconds without the peer actually going away.
                // Cancel the grace timer if reconnection succeeds (→ connected) or if
                // we're closed explicitly. Differentiate the two failure modes: a
                // 'failed' state means the remote unambiguously gave up — fire fast;
                // 'disconnected' might recover within the window.
                var graceSeconds = state == RTCPeerConnectionState.failed ? 3 : 8;
                var gracePeriod = TimeSpan.FromSeconds(graceSeconds);
                lock (_graceLock)
                {
                    // A later disconnected or failed state replaces the running timer, so the
                    // window restarts: disconnected, then failed 2 s later, fires 3 s after the
                    // failure.
                    _disconnectGraceTimer?.Dispose();
                    _disconnectGraceTimer = new System.Threading.Timer(_ =>
                    {
                        // The state is checked again at fire time; a reconnect in between has
                        // normally cancelled the timer already.
                        var finalState = _lastConnectionState;
                        if (_closed) return;
                        if (finalState == RTCPeerConnectionState.disconnected ||
                            finalState == RTCPeerConnectionState.failed)
                            Closed?.Invoke(this, $"connection {finalState}");
                    }, null, gracePeriod, System.Threading.Timeout.InfiniteTimeSpan);
                }
                return;
            }
            if (state == RTCPeerConnectionState.connected)
            {
                // Reconnected within the grace window — don't fire Closed().
                CancelDisconnectGrace();
            }
        };
        return peer;
    }

    /// <summary>
    /// Ensures a browser ICE candidate string carries the <c>candidate:</c> token SIPSorcery expects.
    /// </summary>
    internal static string WithCandidatePrefix(string line)
    {
        // Trimmed first; "abc" becomes "candidate:abc", "Candidate:abc" is left alone
        // (case-insensitive) and a blank line becomes "".
        var raw = line.Trim();
        return raw.Length == 0 || raw.StartsWith("candidate:", StringComparison.OrdinalIgnoreCase)
            ? raw
            : "candidate:" + raw;
    }

    private void UpdateSelectedTransport()
    {
        _selectedTransport = _hasRelay ? "server" : _hasSrflx ? "direct" : "lan";
    }

    private void CancelDisconnectGrace()
    {
        lock (_graceLock)
        {
            _disconnectGraceTimer?.Dispose();
            _disconnectGraceTimer = null;
        }
    }

    private void Wire(RTCDataChannel channel)
    {
        _channel = channel;
        // One flag per wired channel; Interlocked makes onopen and the readyState check below
        // raise DataChannelOpen once even if they race.
        var openRaised = 0;
        void RaiseOpen()
        {
            if (Interlocked.Exchange(ref openRaised, 1) != 0) return;
            var peerAtOpen = _peer;
            if (peerAtOpen is not null)
            {
                ConnectionStateChanged?.Invoke(
                    this,
                    $"sctp: {NorneLio.Core.Services.SctpPacing.Relax(peerAtOpen)}"
                );
            }
            DataChannelOpen?.Invoke(this, EventArgs.Empty);
        }
        channel.onopen += RaiseOpen;
        // Closed can also come from the connection state handler, so subscribers must tolerate
        // more than one Closed.
        channel.onclose += () => { if (!_closed) Closed?.Invoke(this, "data_channel_closed"); };
        channel.onmessage += (sender, protocol, data) =>
        {
            // PPID 51 = WebRTC String, 56 = WebRTC String Empty. PPID 53 (WebRTC
            // Binary) is always binary, whatever its first byte; anything else
            // is binary unless it starts with '{'. Route the string form to
            // TextMessageReceived so the streaming service can parse the JSON
            // control envelope.
            var isText = protocol == DataChannelPayloadProtocols.WebRTC_String
                      || protocol == DataChannelPayloadProtocols.WebRTC_String_Empty
                      || (protocol != DataChannelPayloadProtocols.WebRTC_Binary && data.Length > 0 && data[0] == (byte)'{');
            if (isText) TextMessageReceived?.Invoke(this, System.Text.Encoding.UTF8.GetString(data));
            else BinaryMessageReceived?.Invoke(this, data);
        };
        // The channel may already be open when wired; raise the open event once in that case.
        if (channel.readyState == RTCDataChannelState.open) RaiseOpen();
    }
}
