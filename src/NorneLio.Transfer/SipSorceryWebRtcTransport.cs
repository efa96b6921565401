/*
 * Wraps a WebRTC peer connection and one ordered data channel behind the peer transport interface.
 * The offering side calls CreateOfferAsync and then SetRemoteAnswerAsync, while the answering side
 * calls CreateAnswerAsync. Both paths go through Initialise, which builds the connection from the
 * ICE server list and hooks up logging, forwarding of local candidates and connection-state
 * tracking. Wire attaches whichever channel exists, whether created locally or received from the
 * remote side, and turns its open, close and message callbacks into the class events. Local
 * candidate types decide SelectedTransport, and failed or disconnected states arm a grace timer
 * that raises Closed only if recovery does not follow.
 */
using System.Text;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Services;
using SIPSorcery.Net;

namespace NorneLio.Transfer;

/// <summary>
/// WebRTC data-channel transport backed by SIPSorcery. ICE runs with the supplied relay servers
/// and ALL local interface addresses (including docker0/tailscale0,
/// matching SIPSorcery's FullTest); peers on one LAN connect through their LAN addresses
/// without leaving the network.
/// </summary>
public sealed class SipSorceryWebRtcTransport : IPeerWebRtcTransport, IAsyncDisposable
{
    /// <summary>
    /// Label for the channel the offering side creates; the answering side wires whatever channel
    /// the remote peer opens.
    /// </summary>
    private const string ChannelLabel = "peer-transfer";

    /// <summary>
    /// Set by Initialise; SetRemoteAnswerAsync throws without it, while AddRemoteIceCandidateAsync
    /// skips silently.
    /// </summary>
    private RTCPeerConnection? _peer;
    private RTCDataChannel? _channel;
    /// <summary>
    /// Stays unset until the first local candidate is gathered; UpdateSelectedTransport then writes
    /// "server", "direct" or "lan".
    /// </summary>
    private string _selectedTransport = null!;
    /// <summary>
    /// These two flags are never cleared, so a relay candidate seen once keeps the result at
    /// "server" for the rest of the connection.
    /// </summary>
    private bool _hasRelay;
    private bool _hasSrflx;
    /// <summary>
    /// Set once by CloseAsync; suppresses the data-channel close event and the grace-timer Closed
    /// event afterwards.
    /// </summary>
    private bool _closed;
    private Timer? _disconnectGraceTimer;
    /// <summary>
    /// The timer reads this when it fires, so it acts on the newest state rather than the state
    /// that armed it.
    /// </summary>
    private RTCPeerConnectionState _lastConnectionState;
    /// <summary>
    /// Serialises replacing and disposing the grace timer between the state handler and
    /// CancelDisconnectGrace.
    /// </summary>
    private readonly object _graceLock = new();
    private readonly IAppLogger? _logger;

    public SipSorceryWebRtcTransport(IAppLogger? logger = null)
    {
        _logger = logger;
    }

    public event EventHandler<byte[]>? BinaryMessageReceived;
    public event EventHandler<string>? TextMessageReceived;
    public event EventHandler? DataChannelOpen;
    public event EventHandler<PeerIceCandidateGeneratedEventArgs>? LocalIceCandidateGenerated;
    public event EventHandler<string>? Closed;

    public string SelectedTransport => _selectedTransport;
    /// <summary>
    /// The unsigned buffered count is cast to long, and reads as 0 before any channel exists.
    /// </summary>
    public long BufferedAmount => (long)(_channel?.bufferedAmount ?? 0UL);

    public async Task<string> CreateOfferAsync(
        IReadOnlyList<PeerIceServer> servers,
        CancellationToken ct = default)
    {
        var peer = Initialise(servers);
        // Ordered delivery keeps messages in send order on the channel.
        _channel = await peer.createDataChannel(ChannelLabel, new RTCDataChannelInit { ordered = true });
        // Wired before the offer goes out, so the open callback is attached before the channel can
        // open.
        Wire(_channel);

        var offer = peer.createOffer();
        await peer.setLocalDescription(offer);
        // Only the SDP is returned; candidates reach the other side separately through
        // LocalIceCandidateGenerated.
        return offer.sdp;
    }

    public async Task<string> CreateAnswerAsync(
        string remoteSdp,
        IReadOnlyList<PeerIceServer> servers,
        CancellationToken ct = default)
    {
        var peer = Initialise(servers);
        // The answering side learns of the channel only when the remote offerer's channel arrives.
        peer.ondatachannel += channel => Wire(channel);

        // The offer must be applied before createAnswer, because the answer is derived from the
        // remote description.
        var result = peer.setRemoteDescription(new RTCSessionDescriptionInit
        {
            sdp = remoteSdp,
            type = RTCSdpType.offer
        });
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException($"Could not apply the remote connection offer ({result}).");
        }

        var answer = peer.createAnswer();
        await peer.setLocalDescription(answer);
        return answer.sdp;
    }

    public Task SetRemoteAnswerAsync(string remoteSdp, CancellationToken ct = default)
    {
        // Valid only after CreateOfferAsync has built the connection.
        var peer = _peer ?? throw new InvalidOperationException("The peer connection has not been initialised.");
        var result = peer.setRemoteDescription(new RTCSessionDescriptionInit
        {
            sdp = remoteSdp,
            type = RTCSdpType.answer
        });
        if (result != SetDescriptionResultEnum.OK)
        {
            throw new InvalidOperationException($"Could not apply the remote connection answer ({result}).");
        }

        return Task.CompletedTask;
    }

    public Task AddRemoteIceCandidateAsync(string candidate, string? mid, int index, CancellationToken ct = default)
    {
        _logger?.Info("WebRTC", "Remote candidate: " + candidate);
        // Candidates that arrive before Initialise are dropped without error.
        _peer?.addIceCandidate(new RTCIceCandidateInit
        {
            candidate = candidate,
            sdpMid = mid,
            sdpMLineIndex = (ushort)Math.Clamp(index, 0, ushort.MaxValue)
        });
        return Task.CompletedTask;
    }

    public Task SendBinaryAsync(byte[] data, CancellationToken ct = default)
    {
        // The token is checked only before sending; the send call itself is synchronous.
        ct.ThrowIfCancellationRequested();
        var ch = RequireOpenChannel();
        ch.send(data, 0, data.Length);
        return Task.CompletedTask;
    }

    public Task SendTextAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var ch = RequireOpenChannel();
        ch.send(text);
        return Task.CompletedTask;
    }

    private RTCDataChannel RequireOpenChannel()
    {
        var ch = _channel;
        // Throws both when no channel exists yet and when it is still connecting or already
        // closing.
        if (ch == null || ch.readyState != RTCDataChannelState.open)
        {
            throw new IOException("The WebRTC data channel is not open.");
        }

        return ch;
    }

    public Task CloseAsync()
    {
        // Makes repeated calls, including through DisposeAsync, return without closing again or
        // raising Closed a second time.
        if (_closed)
        {
            return Task.CompletedTask;
        }

        // Set before closing the channel so its onclose handler does not also raise
        // data_channel_closed.
        _closed = true;
        CancelDisconnectGrace();
        try
        {
            _channel?.close();
            _peer?.close();
        }
        catch
        {
            // Closing races with PeerConnection disposal; ignore.
        }

        // Raised even when closing threw, because the catch swallows the exception.
        Closed?.Invoke(this, "client closed");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
    }

    private RTCPeerConnection Initialise(IReadOnlyList<PeerIceServer> servers)
    {
        var peerConfig = new RTCConfiguration
        {
            // Like SIPSorcery's own FullTest, gather candidates on EVERY local
            // interface (docker0, tailscale0, all of them) so the pair can hit the
            // LAN address when both peers are on the same network.
            X_ICEIncludeAllInterfaceAddresses = true,
            iceServers = servers.SelectMany(server => server.Urls.Select(url => new RTCIceServer
            {
                urls = url,
                username = server.Username,
                credential = server.Credential,
                credentialType = RTCIceCredentialType.password
            })).ToList()
        };

        var peer = new RTCPeerConnection(peerConfig);
        // Stored before the handlers are attached so later calls and handlers find this
        // connection.
        _peer = peer;
        _logger?.Info("WebRTC", peerConfig.iceServers.Count == 0
            ? "New peer connection with NO ICE servers - only direct paths are possible."
            : "New peer connection; ICE servers: " + string.Join(", ", peerConfig.iceServers.Select(s => s.urls)));
        peer.oniceconnectionstatechange += state =>
            _logger?.Info("WebRTC", $"ICE connection state: {state}");
        peer.onicegatheringstatechange += state =>
            _logger?.Info("WebRTC", $"ICE gathering state: {state}");
        peer.onicecandidate += candidate =>
        {
            // A missing candidate string becomes an empty line, which is logged but not forwarded.
            var candidateLine = WithCandidatePrefix(candidate.candidate ?? "");
            _logger?.Info("WebRTC", "Local candidate: " + candidateLine);
            // Lowercased so the candidate type matches regardless of case.
            var gathered = candidate.candidate?.ToLowerInvariant() ?? "";
            if (gathered.Contains("typ relay"))
            {
                _hasRelay = true;
            }
            else if (gathered.Contains("typ srflx"))
            {
                _hasSrflx = true;
            }
            // Recomputed on every candidate: host then srflx gives "lan" then "direct", and any
            // later relay gives "server".
            UpdateSelectedTransport();
            if (candidateLine.Length > 0)
            {
                LocalIceCandidateGenerated?.Invoke(this, new PeerIceCandidateGeneratedEventArgs(
                    candidateLine, candidate.sdpMid, candidate.sdpMLineIndex));
            }
        };
        peer.onconnectionstatechange += state =>
        {
            _logger?.Info("WebRTC", $"Connection state: {state}");
            // Stored for the grace timer, which checks it at expiry.
            _lastConnectionState = state;
            if (state == RTCPeerConnectionState.closed)
            {
                // Terminal: the data channel can never come back.
                CancelDisconnectGrace();
                Closed?.Invoke(this, "connection closed");
            }
            else if (state is RTCPeerConnectionState.failed or RTCPeerConnectionState.disconnected)
            {
                // ICE keeps retrying after these events and recovers on its own when
                // the underlying transport returns (e.g. Wi-Fi handoff on mobile).
                // Tearing down here kills a download the instant the link flaps, so
                // wait out a grace period and only give up if no recovery happened.
                var grace = state == RTCPeerConnectionState.failed
                    ? TimeSpan.FromSeconds(3)
                    : TimeSpan.FromSeconds(8);
                // Any pending timer is disposed first, so a failed state after a disconnected one
                // restarts the wait with the shorter 3-second grace.
                lock (_graceLock)
                {
                    _disconnectGraceTimer?.Dispose();
                    _disconnectGraceTimer = new Timer(_ =>
                    {
                        var current = _lastConnectionState;
                        // If the state moved to connected in the meantime, or CloseAsync ran,
                        // expiry does nothing.
                        if (!_closed && (current == RTCPeerConnectionState.failed ||
                                         current == RTCPeerConnectionState.disconnected))
                        {
                            Closed?.Invoke(this, $"connection {current}");
                        }
                    }, null, grace, Timeout.InfiniteTimeSpan);
                }
            }
            else if (state == RTCPeerConnectionState.connected)
            {
                // Recovery cancels the pending grace timer.
                CancelDisconnectGrace();
            }
        };
        return peer;
    }

    /// <summary>
    /// The browser signalling channel delivers candidate lines WITHOUT the leading
    /// "candidate:" keyword (the W3C addIceCandidate convention), but SIPSorcery's
    /// IceCandidate.ParseIceCandidate expects "candidate:"-prefixed lines. Normalize
    /// here - idempotent for lines that already carry the keyword.
    /// </summary>
    internal static string WithCandidatePrefix(string line)
    {
        // Examples: "1 1 udp ..." becomes "candidate:1 1 udp ...", "CANDIDATE:1 ..." is kept
        // because the check ignores case, and whitespace-only input returns "".
        var trimmed = line.Trim();
        if (trimmed.Length == 0)
        {
            return trimmed;
        }

        return trimmed.StartsWith("candidate:", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : "candidate:" + trimmed;
    }

    private void UpdateSelectedTransport()
    {
        // Priority is relay over server-reflexive over host-only, based on candidates gathered so
        // far.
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
        // Each Wire call gets its own flag, so every channel raises open at most once.
        var openRaised = 0;
        void RaiseOpen()
        {
            // The atomic exchange lets only the first caller proceed when the onopen callback and
            // the readyState check below both fire.
            if (Interlocked.Exchange(ref openRaised, 1) == 1)
            {
                return;
            }

            // Large stream batches on one SCTP channel churn its congestion window;
            // this brings throughput back in line on good links (see SctpPacing).
            var peer = _peer;
            if (peer != null)
            {
                // Logs whatever the pacing call reports for this connection.
                _logger?.Info("WebRTC", "SCTP pacing: " + SctpPacing.Relax(peer));
            }

            DataChannelOpen?.Invoke(this, EventArgs.Empty);
        }

        channel.onopen += RaiseOpen;
        channel.onclose += () =>
        {
            // Skipped once CloseAsync has run, since that call already raised Closed.
            if (!_closed)
            {
                Closed?.Invoke(this, "data_channel_closed");
            }
        };
        channel.onmessage += (_, ppid, data) =>
        {
            // String payload identifiers, or a payload whose first byte is '{', go to the text
            // event, so JSON sent as binary is still treated as text.
            if (ppid == DataChannelPayloadProtocols.WebRTC_String ||
                ppid == DataChannelPayloadProtocols.WebRTC_String_Empty ||
                data.Length > 0 && data[0] == (byte)'{')
            {
                TextMessageReceived?.Invoke(this, Encoding.UTF8.GetString(data));
                return;
            }

            BinaryMessageReceived?.Invoke(this, data);
        };

        // A channel received from the remote side may already be open, so open is raised here too;
        // the flag prevents a duplicate.
        if (channel.readyState == RTCDataChannelState.open)
        {
            RaiseOpen();
        }
    }
}

/// <summary>Factory producing a fresh SIPSorcery transport per connection attempt.</summary>
public sealed class SipSorceryWebRtcTransportFactory : IPeerWebRtcTransportFactory
{
    private readonly IAppLogger _logger;

    public SipSorceryWebRtcTransportFactory(IAppLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A new instance per call keeps flags, timer and closed state from carrying over between
    /// attempts.
    /// </summary>
    public IPeerWebRtcTransport Create() => new SipSorceryWebRtcTransport(_logger);
}
