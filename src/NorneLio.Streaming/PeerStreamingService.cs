/*
 * Brokers media streaming between paired devices in two roles. As the watcher, OpenStreamAsync
 * sends fs_stream_open over signaling and waits for the matching fs_stream_open_result. It then
 * negotiates a WebRTC data channel with signed SDP and relayed ICE candidates, and returns a
 * ClientSession that asks for byte ranges as JSON and reassembles fragmented binary replies. As
 * the host, the signaling handlers check the requester's trusted-device permissions, open the file
 * into a HostSession keyed by a generated connect id, answer the offer and serve ranges; the same
 * session can also be fetched from the LAN HTTPS server with its token. Signaling events are only
 * handled after StartAsync subscribes to them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;

namespace NorneLio.Streaming;

/// <summary>
/// Live media streaming between paired devices: the watching device asks the signaling relay to
/// open a stream of a file on another device, negotiates a <see cref="StreamingWebRtcTransport"/>
/// with that host, and then pulls byte ranges of the file out of the data channel on demand.
/// The host side can alternatively expose the file over a local HTTPS server.
/// </summary>
/// <remarks>
/// Signaling events <c>fs_stream_*</c>/<c>stream_signal_*</c>/<c>stream_ice_candidate</c> arrive
/// through <see cref="HandleSignalingEventAsync"/>; callers only see the <see cref="IPeerMediaStream"/>
/// handed back by <see cref="OpenStreamAsync"/>.
/// </remarks>
public sealed class PeerStreamingService : IPeerStreamingService, IAsyncDisposable
{
    /// <summary>
    /// How long OpenStreamAsync waits for the host's fs_stream_open_result before its pending task
    /// is cancelled.
    /// </summary>
    private static readonly TimeSpan OpenRequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Applied separately to each of the two negotiation waits in OpenStreamAsync: the remote
    /// answer, then the data channel opening.
    /// </summary>
    private static readonly TimeSpan NegotiationTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Cap on concurrent host sessions per requesting device. HandleStreamOpenAsync enforces it by
    /// evicting the oldest sessions before it adds a new one.
    /// </summary>
    private const int MaxOpenHostSessionsPerDevice = 4;

    /// <summary>
    /// Upper bound on a single range request's length; larger requests are dropped without a reply.
    /// </summary>
    private const int MaxRangeLength = 65532;
    /// <summary>
    /// Each range reply is split into binary frames carrying at most this many payload bytes, each
    /// after a FragmentHeaderSize header of three big-endian 32-bit fields.
    /// </summary>
    private const int FragmentSize = 888;
    private const int FragmentHeaderSize = 12;

    private readonly IPeerSignalingClient _signaling;
    private readonly IPeerApiClient _api;
    private readonly IPeerSessionManager _sessionManager;
    private readonly IIdentityStore _identityStore;
    private readonly IPersonalCloudManager _localCloud;
    private readonly IAppSettingsStore _settingsStore;
    private readonly IAppLogger _logger;

    /// <summary>
    /// Open requests waiting for their fs_stream_open_result, keyed by the request id that
    /// OpenStreamAsync generated.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<StreamOpenResultWire>> _pendingOpens = new(StringComparer.Ordinal);
    /// <summary>
    /// Streams this device is hosting, keyed by the connect id it generated in
    /// HandleStreamOpenAsync. A session stays here until it is evicted, closed by signaling or
    /// transport, or StopAsync runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, HostSession> _hostSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Streams this device is watching, keyed by the connect id the host returned; answer and ICE
    /// handlers look sessions up here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientSession> _clientSessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Makes StartAsync and StopAsync idempotent; it is only set once the settings allow the
    /// service to run.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Null when the LAN server could not start; the http_* fields of open replies are then null.
    /// </summary>
    private LanHttpsStreamServer? _lanServer;
    /// <summary>
    /// Bytes sent since _sentWindowStart, which is a tick count in milliseconds; RecordSent reads
    /// and resets both with Interlocked operations.
    /// </summary>
    private long _sentBytes;
    private long _sentWindowStart = Environment.TickCount64;

    public PeerStreamingService(
        IPeerSignalingClient signaling,
        IPeerApiClient api,
        IPeerSessionManager sessionManager,
        IIdentityStore identityStore,
        IPersonalCloudManager localCloud,
        IAppSettingsStore settingsStore,
        IAppLogger logger)
    {
        _signaling = signaling;
        _api = api;
        _sessionManager = sessionManager;
        _identityStore = identityStore;
        _localCloud = localCloud;
        _settingsStore = settingsStore;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // A second call does nothing, so the signaling handler is never subscribed twice.
        if (_started)
        {
            return Task.CompletedTask;
        }

        // With PersonalCloud disabled, _started stays false, so a later call re-reads the setting.
        if (!_settingsStore.Get().PersonalCloudEnabled)
        {
            _logger.Info("Streaming", "PersonalCloud is disabled in settings; streaming service not started.");
            return Task.CompletedTask;
        }

        _started = true;
        _signaling.EventReceived += OnSignalingEvent;
        try
        {
            // A failed LAN server start is logged and swallowed, so WebRTC streaming still runs
            // without it.
            _lanServer = new LanHttpsStreamServer(ResolveLanResource, message => _logger.Info("StreamingHTTP", message));
            _lanServer.Start();
            _logger.Info("StreamingHTTP", $"LAN HTTPS server listening on port {_lanServer.Port}; addresses={string.Join(",", _lanServer.Addresses)}");
        }
        catch (Exception ex)
        {
            _logger.Warn("Streaming", "LAN HTTPS server unavailable: " + ex.Message);
            _lanServer = null;
        }
        _logger.Info("Streaming", "Streaming service started.");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!_started)
        {
            return;
        }

        _started = false;
        _signaling.EventReceived -= OnSignalingEvent;

        // Cancelling each waiting request makes its OpenStreamAsync throw instead of waiting out
        // its 20-second timeout.
        foreach (var pending in _pendingOpens.Values)
        {
            pending.TrySetCanceled();
        }
        _pendingOpens.Clear();

        // Disposing a host session closes its file handle and starts closing its transport.
        foreach (var session in _hostSessions.Values)
        {
            session.Dispose();
        }
        _hostSessions.Clear();

        foreach (var session in _clientSessions.Values)
        {
            // Client transports are closed without awaiting, so StopAsync does not wait for each
            // peer to finish closing.
            _ = session.Transport.CloseAsync();
        }
        _clientSessions.Clear();

        if (_lanServer is not null)
        {
            await _lanServer.DisposeAsync();
            _lanServer = null;
        }
    }

    /// <summary>
    /// Disposal is the same as StopAsync, so it can run after an explicit stop.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// Opens a stream of the file `rootId`/`path` from `targetUserId`'s device `targetDeviceId`,
    /// negotiates the peer-to-peer data channel (signaled through the existing signaling
    /// connection), and returns a handle for reading byte ranges. Throws if the host denies the
    /// open, if there is no signaling connection, or if negotiation times out.
    /// </summary>
    public async Task<IPeerMediaStream> OpenStreamAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default)
    {
        // The request id ties the later fs_stream_open_result back to this call through
        // _pendingOpens.
        string requestId = $"req_{Guid.NewGuid():N}";
        // Continuations run asynchronously, so the signaling handler that sets the result does not
        // run the rest of this method inline.
        var tcs = new TaskCompletionSource<StreamOpenResultWire>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the send, so a reply that arrives before the await still finds its
        // waiter.
        _pendingOpens[requestId] = tcs;

        StreamOpenResultWire opened;
        try
        {
            if (!await _signaling.SendAsync("fs_stream_open", new { target_user_id = targetUserId, target_device_id = targetDeviceId, request_id = requestId, root_id = rootId, path = path }, ct))
            {
                throw new IOException("Not connected to the Peer signaling channel.");
            }

            using var timeoutCts = new CancellationTokenSource(OpenRequestTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // When either the caller's token or the 20-second timeout fires, the awaited task is
            // cancelled and the await throws.
            using var registration = linked.Token.Register(() => tcs.TrySetCanceled(linked.Token));
            opened = await tcs.Task;
        }
        finally
        {
            // Removal happens on every exit path, so a late reply after a timeout finds no waiter
            // and is dropped.
            _pendingOpens.TryRemove(requestId, out _);
        }

        if (!opened.Ok)
        {
            throw new IOException(opened.Error ?? "fs_stream_open denied.");
        }

        string? connectId = opened.ConnectId;
        if (string.IsNullOrEmpty(connectId))
        {
            throw new IOException("fs_stream_open_result carried no connect_id.");
        }
        var transport = new StreamingWebRtcTransport();
        var client = new ClientSession(transport, targetUserId, targetDeviceId, connectId, opened.TotalSize, opened.MimeType ?? "application/octet-stream");
        // Registered before negotiation starts, so the host's answer and ICE candidates can find
        // this session by connect id.
        _clientSessions[connectId] = client;

        try
        {
            var iceServers = await _sessionManager.ExecuteAsync((token, innerCt) => _api.TurnServersAsync(token, innerCt));
            _logger.Info("Streaming", $"OpenStreamAsync: got {iceServers.Count} ICE servers for {connectId}");

            // Handlers are attached before the offer is created, so no locally generated ICE
            // candidate is missed.
            transport.LocalIceCandidateGenerated += (_, candidate) =>
            {
                _logger.Info("Streaming", $"OpenStreamAsync: sending local ICE candidate for {connectId}: {candidate.Candidate}");
                _ = _signaling.SendSignalAsync("stream_ice_candidate", targetUserId, targetDeviceId, connectId, new IceCandidateSignal
                {
                    Candidate = candidate.Candidate,
                    SdpMid = candidate.SdpMid ?? "",
                    SdpMLineIndex = candidate.SdpMLineIndex,
                });
            };
            transport.TextMessageReceived += (_, data) => client.OnRangeFrameHeader(data);
            transport.BinaryMessageReceived += (_, data) => client.OnRangeData(data);
            transport.DataChannelOpen += (_, _) => client.DataChannelOpenTcs.TrySetResult(true);
            transport.ConnectionStateChanged += (_, state) => _logger.Info("Streaming", $"OpenStreamAsync: connection state for {connectId} -> {state}");
            // If the transport closes at any point, the session is unregistered and each waiting
            // read and the data-channel wait fail with the close reason.
            transport.Closed += (_, reason) =>
            {
                _logger.Info("Streaming", $"OpenStreamAsync: transport closed for {connectId}: {reason}");
                _clientSessions.TryRemove(connectId, out var _);
                client.FailAllPending(new IOException($"Streaming connection closed: {reason}"));
            };

            string offerSdp = await transport.CreateOfferAsync(iceServers, ct);
            _logger.Info("Streaming", $"OpenStreamAsync: sending stream_signal_offer for {connectId}");
            await _signaling.SendSignalAsync("stream_signal_offer", targetUserId, targetDeviceId, connectId, BuildSignedSdpSignal(connectId, offerSdp), ct);

            // Waits for HandleSignalAnswerAsync to deliver a verified answer. A false result
            // covers timeout, caller cancellation and a faulted wait alike.
            if (!await WaitOrTimeoutAsync(client.RemoteAnswerTcs.Task, NegotiationTimeout, ct))
            {
                _logger.Warn("Streaming", $"OpenStreamAsync: timed out waiting for stream_signal_answer for {connectId}");
                throw new IOException("Streaming negotiation timed out.");
            }
            _logger.Info("Streaming", $"OpenStreamAsync: got stream_signal_answer for {connectId}, applying");
            // Reading Result cannot block here, because WaitOrTimeoutAsync only returns true for a
            // task that completed successfully.
            await transport.SetRemoteAnswerAsync(client.RemoteAnswerTcs.Task.Result, ct);

            if (!await WaitOrTimeoutAsync(client.DataChannelOpenTcs.Task, NegotiationTimeout, ct))
            {
                _logger.Warn("Streaming", $"OpenStreamAsync: timed out waiting for DataChannel open for {connectId}");
                throw new IOException("Could not establish a streaming connection to the other device.");
            }
            _logger.Info("Streaming", $"OpenStreamAsync: DataChannel open for {connectId}");

            return client;
        }
        catch (Exception ex)
        {
            _logger.Warn("Streaming", $"OpenStreamAsync: failed for {connectId}: {ex.Message}");
            // Any failure after registration removes the session and closes the transport before
            // the exception is rethrown, so a half-negotiated session is not left registered.
            _clientSessions.TryRemove(connectId, out _);
            await transport.CloseAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns true only if the task finished successfully before the timeout or cancellation. It
    /// does not throw on cancellation, because Task.WhenAny completes rather than throws; a faulted
    /// task also yields false.
    /// </summary>
    private static async Task<bool> WaitOrTimeoutAsync(Task task, TimeSpan timeout, CancellationToken ct)
    {
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        var completed = await Task.WhenAny(task, Task.Delay(Timeout.Infinite, linked.Token)).ConfigureAwait(false);
        return completed == task && task.IsCompletedSuccessfully;
    }

    /// <summary>
    /// Wraps an SDP with this device's identity key algorithm, public key and signature over
    /// SdpSigningBytes. If signing throws, it logs and returns the bare SDP with no identity
    /// fields.
    /// </summary>
    private SdpSignal BuildSignedSdpSignal(string connectId, string sdp)
    {
        try
        {
            // Bound to this streaming connection and versioned/prefixed so it can never be
            // substituted for a different protocol's signed SDP over the same identity key.
            var signedBytes = SdpSigningBytes(connectId, sdp);
            return new SdpSignal
            {
                Sdp = sdp,
                IdentityAlgorithm = _identityStore.KeyAlgorithm,
                IdentityPublicKey = _identityStore.PublicKeyBase64,
                IdentitySignature = Convert.ToBase64String(_identityStore.SignData(signedBytes)),
            };
        }
        catch (Exception ex)
        {
            _logger.Warn("Streaming", $"Could not sign the streaming SDP for {connectId}: {ex.Message}");
            return new SdpSignal { Sdp = sdp };
        }
    }

    /// <summary>
    /// Both signing and verification must build these bytes identically: a fixed prefix line, the
    /// connect id line, then the raw SDP. Any change to the format breaks verification between
    /// devices.
    /// </summary>
    private static byte[] SdpSigningBytes(string connectId, string sdp) => System.Text.Encoding.UTF8.GetBytes("peer-sdp-v1\n" + connectId + "\n" + sdp);

    /// <summary>
    /// Whether a received SDP signal carries a valid signature, as <see cref="BuildSignedSdpSignal"/> makes it,
    /// by the identity key whose fingerprint this account's trusted-device list holds for the sending device.
    /// </summary>
    private async Task<bool> IsSignedByDeviceAsync(JsonElement signal, string? deviceId, string connectId)
    {
        // Any failure, such as a missing property, bad base64, a key that does not import or an
        // unreachable device list, ends in the catch and counts as unsigned.
        try
        {
            var device = (await GetTrustedDevicesCachedAsync()).FirstOrDefault(d => d.DeviceId == deviceId);
            byte[] publicKey = Convert.FromBase64String(signal.GetProperty("identity_public_key").GetString()!);
            // The sent public key is accepted only if the hex SHA-256 of its encoded bytes equals
            // the trusted device's stored fingerprint, compared case-insensitively; a device
            // without a fingerprint is rejected.
            if (device?.KeyFingerprint is not { Length: > 0 } fingerprint
                || !string.Equals(fingerprint, Convert.ToHexString(SHA256.HashData(publicKey)), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            byte[] signature = Convert.FromBase64String(signal.GetProperty("identity_signature").GetString()!);
            // The signature is checked with ECDSA over SHA-256, against the same bytes the sender
            // built from this connect id and the received SDP.
            return key.VerifyData(SdpSigningBytes(connectId, signal.GetProperty("sdp").GetString()!), signature, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    private void OnSignalingEvent(object? sender, PeerSignalingEventArgs e)
    {
        // Fire-and-forget: each event's handling runs on its own, and HandleSignalingEventAsync
        // catches its own exceptions.
        _ = HandleSignalingEventAsync(e);
    }

    /// <summary>
    /// Dispatches one signaling message to the matching handler. Connections are indexed by the
    /// relay-generated `connect_id` and never persisted.
    /// </summary>
    private async Task HandleSignalingEventAsync(PeerSignalingEventArgs e)
    {
        try
        {
            // Events with other names fall through and are ignored.
            switch (e.Event)
            {
                case "protocol_error":
                    _logger.Warn("Streaming", $"Signaling server rejected a message: {e.Payload}");
                    break;
                case "fs_stream_open_result":
                    CompletePendingOpen(e.Payload);
                    break;
                case "fs_stream_open":
                    await HandleStreamOpenAsync(e.Payload);
                    break;
                case "fs_stream_close":
                    HandleStreamClose(e.Payload);
                    break;
                case "stream_signal_offer":
                    await HandleSignalOfferAsync(e.Payload);
                    break;
                case "stream_signal_answer":
                    await HandleSignalAnswerAsync(e.Payload);
                    break;
                case "stream_ice_candidate":
                    await HandleIceCandidateAsync(e.Payload);
                    break;
            }
        }
        catch (Exception ex)
        {
            // One bad message never kills the loop.
            _logger.Warn("Streaming", $"Could not handle {e.Event}: {ex.Message}");
        }
    }

    private void CompletePendingOpen(JsonElement payload)
    {
        // Results whose request id no longer has a waiter, for example after a timeout, are
        // dropped.
        var result = payload.Deserialize<StreamOpenResultWire>();
        if (result is not null && _pendingOpens.TryRemove(result.RequestId, out var tcs))
        {
            tcs.TrySetResult(result);
        }
    }

    private async Task HandleStreamOpenAsync(JsonElement payload)
    {
        // request_id, sender_user_id and root_id are required; a missing one throws and the
        // dispatcher only logs it, so no reply is sent.
        string requestId = payload.GetProperty("request_id").GetString()!;
        long senderUserId = payload.GetProperty("sender_user_id").GetInt64();
        string? senderDeviceId = payload.TryGetProperty("sender_device_id", out var didElement) ? didElement.GetString() : null;
        string rootId = payload.GetProperty("root_id").GetString()!;
        string path = payload.TryGetProperty("path", out var pathElement) ? pathElement.GetString() ?? "" : "";
        string? requestedTransport = payload.TryGetProperty("transport", out var transportElement) && transportElement.ValueKind == JsonValueKind.String ? transportElement.GetString() : null;

        // Streaming any file requires both `can_stream` and `can_browse`.
        bool denied = !await IsPermittedAsync(senderDeviceId, d => d.CanStream) || !await IsPermittedAsync(senderDeviceId, d => d.CanBrowse);
        // A request without sender_device_id is always denied, because IsPermittedAsync returns
        // false for a missing device id.
        if (denied)
        {
            await ReplyOpenAsync(senderUserId, senderDeviceId, requestId, false, error: "Permission denied.");
            return;
        }

        try
        {
            // A resolve or open failure in this block is reported back as a denial carrying the
            // exception message.
            string absolutePath = _localCloud.ResolvePath(rootId, path);
            if (!File.Exists(absolutePath))
            {
                await ReplyOpenAsync(senderUserId, senderDeviceId, requestId, false, error: "File not found.");
                return;
            }

            // Bound how many live file handles a single device can pin at once: evict that
            // device's oldest still-open streams before admitting a new one, so the newest
            // request always wins and a device holds at most MaxOpenHostSessionsPerDevice.
            var earlierOpens = _hostSessions.Values
                .Where(s => s.SenderDeviceId == senderDeviceId)
                .OrderBy(s => s.CreatedAt)
                .ToList();
            // Closes enough of the oldest sessions to leave room for one more. With 4 existing
            // sessions it closes 4 - 4 + 1 = 1, leaving 3 plus the new one; with 2 it closes
            // Math.Max(0, -1) = 0.
            foreach (var stale in earlierOpens.Take(Math.Max(0, earlierOpens.Count - MaxOpenHostSessionsPerDevice + 1)))
            {
                _logger.Warn("Streaming", $"Closing stale stream {stale.ConnectId} of {senderDeviceId} to admit a new one.");
                CloseHostSession(stale.ConnectId);
            }

            string connectId = $"stream_{Guid.NewGuid():N}";
            // Read-only handle, shared with other readers, kept open for the whole session.
            var stream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            string mimeType = GuessMimeType(absolutePath);
            var session = new HostSession(stream, absolutePath, mimeType, senderUserId, senderDeviceId, connectId);
            // The session is registered before the reply is sent, so the watcher's offer, which
            // can only follow the reply, finds it.
            _hostSessions[connectId] = session;
            _logger.Info("Streaming", $"AUDIT: stream_open by device={senderDeviceId} user={senderUserId} root={rootId} path={path}");
            // The file length is sampled here as total_size; ranges are later checked against the
            // live stream length.
            await ReplyOpenAsync(senderUserId, senderDeviceId, requestId, true, connectId: connectId, totalSize: stream.Length, mimeType: mimeType, lanSession: session, requestedTransport: requestedTransport);
        }
        catch (Exception ex)
        {
            await ReplyOpenAsync(senderUserId, senderDeviceId, requestId, false, error: ex.Message);
        }
    }

    private Task ReplyOpenAsync(long targetUserId, string? targetDeviceId, string requestId, bool ok, string? error = null, string? connectId = null, long totalSize = 0, string? mimeType = null, HostSession? lanSession = null, string? requestedTransport = null)
    {
        // Resolve once and echo the value onto the wire, so the URL list, port and token below
        // always agree with the transport that is reported.
        string transport = Core.Models.StreamingTransport.Choose(_settingsStore.Get().MediaStreamingTransport, requestedTransport);
        // transport is one value chosen from the local setting and the requested transport; the
        // http_* fields are filled only when it is "http", and stay null if the LAN server is
        // absent.
        return _signaling.SendAsync("fs_stream_open_result", new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            request_id = requestId,
            ok = ok,
            error = error,
            connect_id = connectId,
            total_size = totalSize,
            mime_type = mimeType,
            transport = transport,
            http_addresses = transport == "http" ? _lanServer?.Addresses : null,
            http_port = transport == "http" ? _lanServer?.Port : null,
            http_token = transport == "http" ? lanSession?.LanToken : null,
            http_certificate_sha256 = transport == "http" ? _lanServer?.CertificateSha256 : null,
        });
    }

    private async Task HandleSignalOfferAsync(JsonElement payload)
    {
        // Signal payloads carry the connect id under transfer_id. Offers for unknown ids are
        // ignored.
        string connectId = payload.GetProperty("transfer_id").GetString()!;
        if (!_hostSessions.TryGetValue(connectId, out var session))
        {
            return;
        }

        // Only the device that was granted this stream may negotiate its channel.
        if (!IsFromDevice(payload, session.SenderUserId, session.SenderDeviceId))
        {
            _logger.Warn("Streaming", $"HandleSignalOfferAsync: ignoring offer for {connectId} from a device other than the one that opened it.");
            return;
        }

        long senderUserId = payload.GetProperty("sender_user_id").GetInt64();
        string? senderDeviceId = payload.TryGetProperty("sender_device_id", out var didElement) ? didElement.GetString() : null;
        string sdp = payload.GetProperty("signal").GetProperty("sdp").GetString()!;
        // The signature is checked against the device that opened the session, not against
        // whatever device id the payload names.
        if (!await IsSignedByDeviceAsync(payload.GetProperty("signal"), session.SenderDeviceId, connectId))
        {
            _logger.Warn("Streaming", $"HandleSignalOfferAsync: ignoring offer for {connectId}: it is not signed by {senderDeviceId}'s identity key.");
            return;
        }
        _logger.Info("Streaming", $"HandleSignalOfferAsync: accepting offer for {connectId} from {senderDeviceId}");

        var transport = new StreamingWebRtcTransport();
        // Set before any await, so ICE candidates arriving from here on go straight to the
        // transport instead of the session's queue.
        session.Transport = transport;

        var iceServers = await _sessionManager.ExecuteAsync((token, ct) => _api.TurnServersAsync(token, ct));
        _logger.Info("Streaming", $"HandleSignalOfferAsync: got {iceServers.Count} ICE servers for {connectId}");

        transport.LocalIceCandidateGenerated += (_, candidate) =>
        {
            _logger.Info("Streaming", $"HandleSignalOfferAsync: sending local ICE candidate for {connectId} to user={senderUserId} device={senderDeviceId}: {candidate.Candidate}");
            var sendTask = _signaling.SendSignalAsync("stream_ice_candidate", senderUserId, senderDeviceId, connectId, new IceCandidateSignal
            {
                Candidate = candidate.Candidate,
                SdpMid = candidate.SdpMid ?? "",
                SdpMLineIndex = candidate.SdpMLineIndex,
            });
            _ = sendTask.ContinueWith(t => _logger.Info("Streaming", $"HandleSignalOfferAsync: ICE candidate send for {connectId} completed, delivered-to-socket={(t.IsCompletedSuccessfully ? t.Result.ToString() : t.Exception?.GetBaseException().Message)}"));
        };
        // Each text message is a range request, handled on its own task, so several requests can
        // be served concurrently.
        transport.TextMessageReceived += (_, text) => _ = HandleRangeRequestAsync(session, text);
        transport.ConnectionStateChanged += (_, state) => _logger.Info("Streaming", $"HandleSignalOfferAsync: connection state for {connectId} -> {state}");
        transport.Closed += (_, reason) =>
        {
            _logger.Info("Streaming", $"HandleSignalOfferAsync: transport closed for {connectId}: {reason}");
            // A closed transport tears down the whole host session, including the file handle.
            CloseHostSession(connectId);
        };

        string answerSdp = await transport.CreateAnswerAsync(sdp, iceServers);
        await _signaling.SendSignalAsync("stream_signal_answer", senderUserId, senderDeviceId, connectId, BuildSignedSdpSignal(connectId, answerSdp));

        // Drain any remote ICE candidates that arrived before the transport existed.
        foreach (var (candidate, sdpMid, index) in session.DrainPendingIce())
        {
            await transport.AddRemoteIceCandidateAsync(candidate, sdpMid, index);
        }
    }

    private async Task HandleSignalAnswerAsync(JsonElement payload)
    {
        string connectId = payload.GetProperty("transfer_id").GetString()!;
        // Answers for unknown connect ids, such as streams that already failed, are ignored.
        if (!_clientSessions.TryGetValue(connectId, out var session))
        {
            return;
        }

        if (!IsFromDevice(payload, session.TargetUserId, session.TargetDeviceId))
        {
            _logger.Warn("Streaming", $"HandleSignalAnswerAsync: ignoring answer for {connectId} from a device other than the stream host.");
            return;
        }

        string sdp = payload.GetProperty("signal").GetProperty("sdp").GetString()!;
        if (!await IsSignedByDeviceAsync(payload.GetProperty("signal"), session.TargetDeviceId, connectId))
        {
            _logger.Warn("Streaming", $"HandleSignalAnswerAsync: ignoring answer for {connectId}: it is not signed by the stream host's identity key.");
            return;
        }
        // TrySetResult keeps the first verified answer; later duplicates are ignored.
        session.RemoteAnswerTcs.TrySetResult(sdp);
    }

    private async Task HandleIceCandidateAsync(JsonElement payload)
    {
        string connectId = payload.GetProperty("transfer_id").GetString()!;
        var signal = payload.GetProperty("signal");
        string candidate = signal.GetProperty("candidate").GetString()!;
        string? sdpMid = signal.TryGetProperty("sdp_mid", out var midElement) ? midElement.GetString() : null;
        // A missing sdp_mid becomes null and a missing sdp_mline_index becomes 0.
        int sdpMLineIndex = signal.TryGetProperty("sdp_mline_index", out var indexElement) ? indexElement.GetInt32() : 0;

        // Client sessions are checked first. A candidate from any device other than the session's
        // peer is dropped without a log.
        if (_clientSessions.TryGetValue(connectId, out var clientSession))
        {
            if (!IsFromDevice(payload, clientSession.TargetUserId, clientSession.TargetDeviceId))
            {
                return;
            }
            _logger.Info("Streaming", $"HandleIceCandidateAsync: applying remote candidate for client session {connectId}: {candidate}");
            await clientSession.Transport.AddRemoteIceCandidateAsync(candidate, sdpMid, sdpMLineIndex);
            return;
        }

        if (_hostSessions.TryGetValue(connectId, out var hostSession))
        {
            if (!IsFromDevice(payload, hostSession.SenderUserId, hostSession.SenderDeviceId))
            {
                return;
            }
            _logger.Info("Streaming", $"HandleIceCandidateAsync: applying remote candidate for host session {connectId}: {candidate}");
            var transport = hostSession.Transport;
            // The offer has not been accepted yet, so the candidate is held until
            // HandleSignalOfferAsync drains it.
            if (transport is null)
            {
                hostSession.QueueIce(candidate, sdpMid, sdpMLineIndex);
            }
            else
            {
                await transport.AddRemoteIceCandidateAsync(candidate, sdpMid, sdpMLineIndex);
            }
        }
    }

    /// <summary>
    /// True only when sender_user_id is a number equal to userId and sender_device_id is a string
    /// equal to deviceId by ordinal comparison. An empty or null expected device id always fails.
    /// </summary>
    private static bool IsFromDevice(JsonElement payload, long userId, string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return false;
        }

        return payload.TryGetProperty("sender_user_id", out var userElement)
            && userElement.ValueKind == JsonValueKind.Number
            && userElement.TryGetInt64(out long senderUserId)
            && senderUserId == userId
            && payload.TryGetProperty("sender_device_id", out var deviceElement)
            && deviceElement.ValueKind == JsonValueKind.String
            && string.Equals(deviceElement.GetString(), deviceId, StringComparison.Ordinal);
    }

    private void HandleStreamClose(JsonElement payload)
    {
        // Close requests carry the id under stream_id; unknown or empty ids do nothing.
        string? connectId = payload.TryGetProperty("stream_id", out var idElement) ? idElement.GetString() : null;
        if (!string.IsNullOrEmpty(connectId))
        {
            CloseHostSession(connectId);
        }
    }

    /// <summary>
    /// Lets the LAN HTTPS server look up a hosted file. It returns null for an unknown connect id
    /// or a token that does not match the session's LanToken.
    /// </summary>
    private LanStreamResource? ResolveLanResource(string connectId, string token)
    {
        if (!_hostSessions.TryGetValue(connectId, out var session))
        {
            return null;
        }

        // FixedTimeEquals compares equal-length inputs in time independent of their contents;
        // inputs of different lengths simply return false.
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(session.LanToken),
                System.Text.Encoding.ASCII.GetBytes(token)))
        {
            return null;
        }

        return new LanStreamResource(session.AbsolutePath, session.Stream.Length, session.MimeType);
    }

    private void CloseHostSession(string connectId)
    {
        // TryRemove makes sure that only one caller disposes a given session when several close
        // paths race.
        if (_hostSessions.TryRemove(connectId, out var session))
        {
            session.Dispose();
        }
    }

    /// <remarks>
    /// Reads the host file through the handle kept open for the whole session (`session.Stream`),
    /// with an explicit loop around positioned `RandomAccess.ReadAsync` calls, since a single read
    /// may legally return fewer bytes than requested. Positioned reads never use the handle's shared
    /// file position, so overlapping requests cannot corrupt each other. The reply is sent in
    /// fragments, each carrying the request id, the total length and the fragment's offset.
    /// </remarks>
    private async Task HandleRangeRequestAsync(HostSession session, string text)
    {
        // The request is parsed from the JSON of RangeRequestFrame, for example
        // {"id":1,"offset":0,"length":65532}. Malformed text is dropped with no reply.
        RangeRequestFrame request;
        try
        {
            request = JsonSerializer.Deserialize<RangeRequestFrame>(text) ?? throw new JsonException("null range_request");
        }
        catch
        {
            return;
        }

        // Permission is checked again on every request, against a trusted-device list cached for
        // up to 5 seconds. A revoked can_stream ends the stream within about that time.
        if (!await IsPermittedAsync(session.SenderDeviceId, d => d.CanStream))
        {
            _logger.Warn("Streaming", $"Closing stream {session.ConnectId}: can_stream was revoked mid-playback for {session.SenderDeviceId}.");
            CloseHostSession(session.ConnectId);
            return;
        }
        // A request is rejected unless 0 <= Length <= MaxRangeLength and the range ends inside the
        // file. For a 1000-byte file and length 100, offset 900 passes but 901 is rejected; a
        // rejected request gets no reply, and the client's read times out.
        if (request.Length < 0 || request.Length > MaxRangeLength || request.Offset < 0 || request.Offset > session.Stream.Length - request.Length)
        {
            return;
        }

        try
        {
            var buffer = new byte[request.Length];
            int total = 0;
            while (total < request.Length)
            {
                int read = await RandomAccess.ReadAsync(session.Stream.SafeFileHandle, buffer.AsMemory(total, request.Length - total), request.Offset + total);
                // A zero-byte read means end of file, for example if the file shrank; total can
                // then be less than the requested length.
                if (read == 0)
                {
                    break;
                }
                total += read;
            }

            if (session.Transport is { } transport)
            {
                // Example: 2000 bytes make fragments at offsets 0, 888 and 1776, carrying 888, 888
                // and 224 bytes, in frames of 900, 900 and 236 bytes.
                for (int fragmentOffset = 0; fragmentOffset < total; fragmentOffset += FragmentSize)
                {
                    int fragmentLength = Math.Min(FragmentSize, total - fragmentOffset);
                    var frame = new byte[FragmentHeaderSize + fragmentLength];
                    // The header holds the request id (bits unchanged as unsigned), then the
                    // actual total read, then this fragment's offset, all big-endian; the client
                    // sizes its buffer from the total.
                    System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), (uint)request.Id);
                    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4, 4), total);
                    System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(8, 4), fragmentOffset);
                    System.Buffer.BlockCopy(buffer, fragmentOffset, frame, FragmentHeaderSize, fragmentLength);
                    await transport.SendBinaryAsync(frame);
                }
                // Throughput is recorded once per fully sent reply, not per fragment.
                RecordSent(total, transport.BufferedAmount);
            }
        }
        catch
        {
            // Connection gone or send failed; the next request_range will just never get a reply,
            // and the client's pending read times out and raises its own failure for this stream.
        }
    }

    /// <summary>
    /// Adds to the running byte count and logs at most once per window of about 2 seconds.
    /// CompareExchange lets only one caller reset the window. Example: 3145728 bytes over 2500 ms
    /// logs 3145728 * 1000 / 2500 / 1024 = 1228 KB/s.
    /// </summary>
    private void RecordSent(int bytes, long bufferedAmount)
    {
        Interlocked.Add(ref _sentBytes, bytes);
        long now = Environment.TickCount64;
        long windowStart = Interlocked.Read(ref _sentWindowStart);
        if (now - windowStart < 2000 || Interlocked.CompareExchange(ref _sentWindowStart, now, windowStart) != windowStart)
        {
            return;
        }

        long sent = Interlocked.Exchange(ref _sentBytes, 0);
        _logger.Info("Streaming", $"THROUGHPUT host send {sent * 1000 / Math.Max(1, now - windowStart) / 1024} KB/s, channel queue {bufferedAmount} B");
    }

    private static string GuessMimeType(string absolutePath)
    {
        // Matches the lowercased extension only; unknown or missing extensions fall back to
        // application/octet-stream.
        return Path.GetExtension(absolutePath).ToLowerInvariant() switch
        {
            ".mp4" or ".m4v" or ".m4a" => "video/mp4",
            ".mp3" => "audio/mpeg",
            ".aac" => "audio/aac",
            ".ogg" or ".opus" => "audio/ogg",
            ".wav" => "audio/wav",
            ".flac" => "audio/flac",
            ".mkv" => "video/x-matroska",
            ".webm" => "video/webm",
            ".mov" => "video/quicktime",
            ".avi" => "video/x-msvideo",
            ".ts" => "video/mp2t",
            _ => "application/octet-stream",
        };
    }

    /// <summary>
    /// Permission and signature checks share one trusted-device list, kept for this long after a
    /// fetch.
    /// </summary>
    private static readonly TimeSpan TrustedDevicesCacheTtl = TimeSpan.FromSeconds(5);
    private readonly SemaphoreSlim _trustedDevicesGate = new(1, 1);
    private IReadOnlyList<PeerDevice>? _trustedDevicesCache;
    private DateTime _trustedDevicesCachedAtUtc = DateTime.MinValue;

    /// <summary>
    /// Double-checked cache: a fresh copy is returned without locking. Otherwise the semaphore lets
    /// one caller fetch while others wait, and then they reuse that result. Fetch errors propagate
    /// to the caller.
    /// </summary>
    private async Task<IReadOnlyList<PeerDevice>> GetTrustedDevicesCachedAsync()
    {
        var cached = _trustedDevicesCache;
        if (cached is not null && DateTime.UtcNow - _trustedDevicesCachedAtUtc < TrustedDevicesCacheTtl)
        {
            return cached;
        }

        await _trustedDevicesGate.WaitAsync();
        try
        {
            cached = _trustedDevicesCache;
            if (cached is not null && DateTime.UtcNow - _trustedDevicesCachedAtUtc < TrustedDevicesCacheTtl)
            {
                return cached;
            }

            var fresh = await _sessionManager.ExecuteAsync((token, ct) => _api.ListTrustedDevicesAsync(token, ct));
            _trustedDevicesCache = fresh;
            _trustedDevicesCachedAtUtc = DateTime.UtcNow;
            return fresh;
        }
        finally
        {
            _trustedDevicesGate.Release();
        }
    }

    /// <summary>
    /// Returns false for a missing device id, a device not in the trusted list, a null permission
    /// value or any lookup failure.
    /// </summary>
    private async Task<bool> IsPermittedAsync(string? deviceId, Func<PeerDevice, bool?> permission)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return false;
        }

        try
        {
            var devices = await GetTrustedDevicesCachedAsync();
            var device = devices.FirstOrDefault(d => d.DeviceId == deviceId);
            return device is not null && (permission(device) ?? false);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The callbacks that transport events on the watching side are routed into: text frames,
    /// binary range fragments, and failure of all pending waits.
    /// </summary>
    private interface IPeerMediaStreamInternal
    {
        void OnRangeFrameHeader(string text);
        void OnRangeData(byte[] data);
        void FailAllPending(Exception ex);
    }

    /// <summary>
    /// Client side of one stream: range requests go out as JSON text, and replies come back as
    /// binary frames whose first 4 bytes are the request id.
    /// </summary>
    private sealed class ClientSession : IPeerMediaStream, IAsyncDisposable, IPeerMediaStreamInternal
    {
        /// <summary>
        /// Reads waiting for their reply, keyed by request id; _replies holds partly assembled
        /// buffers, with a one-element array as a mutable received-byte counter inside the stored
        /// tuple.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> _pendingRanges = new();
        private readonly ConcurrentDictionary<int, (byte[] Bytes, int[] Received)> _replies = new();
        /// <summary>
        /// Incremented before use, so the first request id is 1.
        /// </summary>
        private int _nextRequestId = 0;

        public ClientSession(StreamingWebRtcTransport transport, long targetUserId, string targetDeviceId, string connectId, long totalSize, string mimeType)
        {
            Transport = transport;
            TargetUserId = targetUserId;
            TargetDeviceId = targetDeviceId;
            ConnectId = connectId;
            TotalSize = totalSize;
            MimeType = mimeType;
            RemoteAnswerTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            DataChannelOpenTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public StreamingWebRtcTransport Transport { get; }
        public long TargetUserId { get; }
        public string TargetDeviceId { get; }
        public string ConnectId { get; }
        public long TotalSize { get; }
        public string MimeType { get; }
        public TaskCompletionSource<string> RemoteAnswerTcs { get; }
        public TaskCompletionSource<bool> DataChannelOpenTcs { get; }

        public void OnRangeFrameHeader(string text)
        {
        }

        /// <summary>Copies one fragment (request id, total length, fragment offset, bytes) into its reply; the last one completes the read.</summary>
        public void OnRangeData(byte[] data)
        {
            if (data.Length < FragmentHeaderSize)
            {
                return;
            }
            int id = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0, 4));
            int total = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(4, 4));
            int fragmentOffset = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(8, 4));
            int length = data.Length - FragmentHeaderSize;
            // Fragments are dropped if no read waits for them, or if their offset plus payload
            // would overflow the declared total.
            if (!_pendingRanges.ContainsKey(id) || total < 0 || fragmentOffset < 0 || fragmentOffset > total - length)
            {
                return;
            }
            // The first fragment of a reply allocates the buffer at the host-reported total, which
            // can be less than the requested length at end of file.
            var reply = _replies.GetOrAdd(id, _ => (new byte[total], new int[1]));
            System.Buffer.BlockCopy(data, FragmentHeaderSize, reply.Bytes, fragmentOffset, length);
            // The read completes once received bytes reach the total; TryRemove makes sure it is
            // completed only once.
            if ((reply.Received[0] += length) >= total && _pendingRanges.TryRemove(id, out var tcs))
            {
                tcs.TrySetResult(reply.Bytes);
            }
        }

        public void FailAllPending(Exception ex)
        {
            // Also fails a negotiation still waiting for the channel to open, so OpenStreamAsync
            // stops waiting for it.
            DataChannelOpenTcs.TrySetException(ex);
            foreach (int id in _pendingRanges.Keys.ToList())
            {
                if (_pendingRanges.TryRemove(id, out var tcs))
                {
                    tcs.TrySetException(ex);
                }
            }
        }

        public async Task<byte[]> ReadRangeAsync(long offset, int length, CancellationToken ct = default)
        {
            int id = Interlocked.Increment(ref _nextRequestId);
            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingRanges[id] = tcs;
            try
            {
                // The request is sent before the 15-second timeout starts; cancellation or timeout
                // cancels the waiting task.
                await Transport.SendTextAsync(JsonSerializer.Serialize(new RangeRequestFrame(id, offset, length)), ct);
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                using var registration = linked.Token.Register(() => tcs.TrySetCanceled(linked.Token));
                return await tcs.Task;
            }
            finally
            {
                // Both maps are cleared for this id on every exit path, so late fragments find no
                // pending read and are dropped.
                _pendingRanges.TryRemove(id, out _);
                _replies.TryRemove(id, out _);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Pending reads fail with ObjectDisposedException before the transport closes.
            FailAllPending(new ObjectDisposedException(nameof(ClientSession)));
            await Transport.CloseAsync();
        }
    }

    private sealed record RangeRequestFrame(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] int Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("offset")] long Offset,
        [property: System.Text.Json.Serialization.JsonPropertyName("length")] int Length);

    /// <summary>
    /// Host-side state for one stream: the open file, its LAN access token, the device allowed to
    /// use it and, once an offer is accepted, its transport.
    /// </summary>
    private sealed class HostSession : IDisposable
    {
        private readonly List<(string Candidate, string? SdpMid, int Index)> _pendingIce = new();

        public HostSession(FileStream stream, string absolutePath, string mimeType, long senderUserId, string? senderDeviceId, string connectId)
        {
            CreatedAt = DateTime.UtcNow;
            Stream = stream;
            AbsolutePath = absolutePath;
            MimeType = mimeType;
            // 32 random bytes as hex, so the token is 64 characters; ResolveLanResource compares
            // it in fixed time.
            LanToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            SenderUserId = senderUserId;
            SenderDeviceId = senderDeviceId;
            ConnectId = connectId;
        }

        public DateTime CreatedAt { get; }
        public FileStream Stream { get; }
        public string AbsolutePath { get; }
        public string MimeType { get; }
        public string LanToken { get; }
        public long SenderUserId { get; }
        public string? SenderDeviceId { get; }
        public string ConnectId { get; }
        public StreamingWebRtcTransport? Transport { get; set; }

        public void QueueIce(string candidate, string? sdpMid, int index) => _pendingIce.Add((candidate, sdpMid, index));

        /// <summary>
        /// Returns a copy and empties the queue, so each queued candidate is applied at most once.
        /// </summary>
        public IReadOnlyList<(string Candidate, string? SdpMid, int Index)> DrainPendingIce()
        {
            var items = _pendingIce.ToList();
            _pendingIce.Clear();
            return items;
        }

        public void Dispose()
        {
            // File disposal errors are swallowed so the transport still gets closed; the close is
            // started without being awaited.
            try { Stream.Dispose(); }
            catch { }
            _ = Transport?.CloseAsync();
        }
    }
}
