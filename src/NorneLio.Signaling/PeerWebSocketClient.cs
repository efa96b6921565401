/*
 * Maintains one signaling WebSocket per peer session and turns each outgoing call into a JSON
 * envelope with an event name and a payload. ConnectAsync tears down any earlier session, opens
 * the socket with the installation headers and the escaped ticket, sends the auth event, then
 * starts a receive loop and a heartbeat loop that are both bound to that socket instance. Every
 * send goes through SendAsync, which serializes the payload and writes under a one-slot gate.
 * Incoming envelopes are passed on through EventReceived, and an auth_ok reply fills
 * AuthenticatedUserId. CloseAsync cancels both loops, closes the socket and waits for the loops to
 * end.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Configuration;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using Microsoft.Extensions.Options;

namespace NorneLio.Signaling;

public sealed class PeerWebSocketClient : IPeerSignalingClient, IAsyncDisposable
{
    /// <summary>
    /// Applies only to the payload, not to the envelope. Anonymous-type names are already
    /// snake_case, and properties of nested model objects such as the files list get snake_case
    /// names too. Null members are left out, so an absent cloudTag or a negative resumeFileIndex
    /// drops those keys instead of sending null.
    /// </summary>
    private static readonly JsonSerializerOptions RequestOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly SignalingConfig _config;
    /// <summary>
    /// ClientWebSocket allows only one send at a time, so SendAsync, the heartbeat and the close
    /// handshake in CloseAsync all take this gate before writing.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Swapped or cleared by ConnectAsync and CloseAsync. Both loops compare against it or capture
    /// their own copy, so a replaced socket is never written to by an old loop.
    /// </summary>
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _receiveLoopCts;
    private Task? _receiveLoopTask;
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;

    public PeerWebSocketClient(IOptions<SignalingConfig> config)
    {
        _config = config.Value;
    }

    public bool IsConnected => _socket?.State == WebSocketState.Open;
    /// <summary>
    /// Reset to null on each successful connect, and set only when the receive loop sees an auth_ok
    /// payload whose user_id is an integer. A string user_id leaves it null.
    /// </summary>
    public long? AuthenticatedUserId { get; private set; }

    public event EventHandler? Connected;
    public event EventHandler<PeerSignalingEventArgs>? EventReceived;
    public event EventHandler<string>? Disconnected;

    public async Task ConnectAsync(string installationId, string oneTimeTicket, PeerCapabilities capabilities, CancellationToken ct = default)
    {
        // Stops and disposes any earlier socket and loops first, so at most one live connection
        // and one pair of loops exist.
        await CloseAsync();
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("X-App-Id", "peer");
        socket.Options.SetRequestHeader("X-Peer-Device-Id", installationId);
        // These are protocol-level ping/pong settings, separate from the application "ping" event
        // sent by HeartbeatLoopAsync.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(_config.KeepAliveIntervalSeconds);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(_config.KeepAliveTimeoutSeconds);
        // Only the ticket is escaped. Host is used verbatim as the base of the URI.
        var uri = new Uri($"{_config.Host}?ticket={Uri.EscapeDataString(oneTimeTicket)}");
        try
        {
            await socket.ConnectAsync(uri, ct);
        }
        catch (Exception ex)
        {
            // A failed connect does not throw: the caller gets a Disconnected event with the
            // exception message, and _socket stays null because CloseAsync already cleared it, so
            // IsConnected is false.
            socket.Dispose();
            Disconnected?.Invoke(this, ex.Message);
            return;
        }
        _socket = socket;
        AuthenticatedUserId = null;
        // Raised before the auth event is sent. The bool result of that send is not checked, and
        // the loops start either way.
        Connected?.Invoke(this, EventArgs.Empty);
        await SendAsync("auth", new
        {
            installation_id = installationId,
            capabilities
        }, ct);

        _receiveLoopCts = new CancellationTokenSource();
        // Each loop receives the socket instance itself, so a later reconnect does not redirect an
        // old loop to the new socket.
        _receiveLoopTask = ReceiveLoopAsync(socket, _receiveLoopCts.Token);
        _heartbeatCts = new CancellationTokenSource();
        _heartbeatTask = HeartbeatLoopAsync(socket, _heartbeatCts.Token);
    }

    // Application-level heartbeat: keeps NAT/proxies from idling the tunnel and
    // stops once the socket is replaced, closed or a send fails.
    private async Task HeartbeatLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Clamped so a zero or negative setting cannot cause a tight loop. For example, a
        // configured value of 0 gives a 1 second interval.
        var intervalSeconds = Math.Max(1, _config.HeartbeatIntervalSeconds);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct);
                // Exits quietly once ConnectAsync or CloseAsync has replaced this socket, even if
                // its token was never cancelled.
                if (!ReferenceEquals(_socket, socket) || socket.State != WebSocketState.Open) return;
                if (!await SendAsync("ping", new { ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, ct)) return;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    public async Task<bool> SendAsync(string eventName, object? payload = null, CancellationToken ct = default)
    {
        // This is a cheap early check before serializing. The socket is read again under the gate,
        // because CloseAsync may null it in between.
        var currentSocket = _socket;
        if (currentSocket is null || currentSocket.State != WebSocketState.Open) return false;
        // A null payload becomes an empty JSON object, so the envelope always carries a payload.
        var body = payload is null ? JsonDocument.Parse("{}").RootElement : JsonSerializer.SerializeToElement(payload, RequestOptions);
        var envelope = new PeerEnvelope { Event = eventName, Payload = body };
        var json = JsonSerializer.Serialize(envelope);
        var bytes = Encoding.UTF8.GetBytes(json);
        try
        {
            await _sendGate.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait is reported as "not sent", the same as a closed socket, rather than
            // as an exception.
            return false;
        }
        try
        {
            var socket = _socket;
            if (socket is null || socket.State != WebSocketState.Open) return false;
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public Task<bool> SendTransferOfferAsync(long targetUserId, string targetDeviceId, string transferId, IReadOnlyList<PeerFileMetadata> files, PersonalCloudTransferTag? cloudTag = null, string? sourceDeviceId = null, string? initiatorDeviceId = null, CancellationToken ct = default)
    {
        // This is the sum of the declared file sizes. An empty list gives 0.
        var totalBytes = files.Sum(f => f.Size);
        var cloudPayload = cloudTag is null
            ? null
            : new
            {
                root_id = cloudTag.RootId,
                relative_path = cloudTag.RelativePath,
                mode = cloudTag.Mode switch
                {
                    PersonalCloudTransferMode.Download => "download",
                    PersonalCloudTransferMode.Backup => "backup",
                    _ => "upload"
                },
                backup_session = cloudTag.BackupSession
            };

        return SendAsync("transfer_offer", new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            files,
            total_bytes = totalBytes,
            cloud_tag = cloudPayload,
            source_device_id = sourceDeviceId,
            initiator_device_id = initiatorDeviceId
        }, ct);
    }

    // Asks the target device to send a local file to the recipient device.
    // No file bytes are sent through this method.
    public Task<bool> SendRemoteSendRequestAsync(
        long targetUserId,
        string targetDeviceId,
        string transferId,
        long recipientUserId,
        string recipientDeviceId,
        string rootId,
        string relativePath,
        CancellationToken ct = default)
        => SendAsync("remote_send_request", new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            recipient_user_id = recipientUserId,
            recipient_device_id = recipientDeviceId,
            root_id = rootId,
            relative_path = relativePath
        }, ct);

    public Task<bool> SendSignalAsync<TSignal>(string eventName, long targetUserId, string targetDeviceId, string transferId, TSignal signal, CancellationToken ct = default)
        => SendAsync(eventName, new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            signal
        }, ct);

    // Sends a transfer_* control event to one specific peer device.
    public Task<bool> SendTransferResponseAsync(string eventName, long targetUserId, string targetDeviceId, string transferId, CancellationToken ct = default)
        => SendAsync(eventName, new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            transfer_id = transferId
        }, ct);

    /// <summary>
    /// resumeFileIndex below zero means no resume point. For example, -1 omits both resume fields,
    /// while 2 with 4096 sends resume_file_index 2 and resume_from_bytes 4096.
    /// </summary>
    public Task<bool> SendTransferAcceptAsync(
        long targetUserId,
        string targetDeviceId,
        string transferId,
        int resumeFileIndex,
        long resumeFromBytes,
        IReadOnlyList<int>? acceptedIndices = null,
        CancellationToken ct = default)
        => SendAsync("transfer_accept", new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            resume_from_bytes = resumeFileIndex >= 0 ? (long?)resumeFromBytes : null,
            resume_file_index = resumeFileIndex >= 0 ? (int?)resumeFileIndex : null,
            accepted_indices = acceptedIndices,
            accepted_chunk_size = 900
        }, ct);

    public Task<bool> SendTransferStateAsync(long targetUserId, string targetDeviceId, string transferId, TransferState state, bool? verified = null, CancellationToken ct = default)
        => SendAsync("transfer_state", new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            state = TransferStateWire.ToWire(state),
            verified
        }, ct);

    public Task<bool> SendPairingConfirmCodeAsync(long targetUserId, string targetDeviceId, string pairingId, string code, CancellationToken ct = default)
        => SendAsync("pairing_confirm_code", new
        {
            target_user_id = targetUserId,
            target_device_id = targetDeviceId,
            pairing_id = pairingId,
            code
        }, ct);

    /// <summary>
    /// These overloads, like the other Task-returning senders below, discard the bool from
    /// SendAsync, so their callers cannot tell whether the frame was written.
    /// </summary>
    public Task SendOfferAsync(string targetDeviceId, string transferId, string sdp, CancellationToken ct = default)
        => SendAsync("webrtc_offer", new { target_device_id = targetDeviceId, transfer_id = transferId, sdp }, ct);

    /// <summary>
    /// Carries a whole offer object under "offer", instead of a bare sdp string.
    /// </summary>
    public Task SendOfferAsync(string targetDeviceId, string transferId, JsonElement payload, CancellationToken ct = default)
        => SendAsync("webrtc_offer", new { target_device_id = targetDeviceId, transfer_id = transferId, offer = payload }, ct);

    public Task SendAnswerAsync(string targetDeviceId, string transferId, string sdp, string? selectedCapabilitiesHash, CancellationToken ct = default)
        => SendAsync("webrtc_answer", new
        {
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            sdp,
            selected_capabilities_hash = selectedCapabilitiesHash
        }, ct);

    public Task SendIceCandidateAsync(string targetDeviceId, string transferId, string candidate, string sdpMid, int sdpMLineIndex, CancellationToken ct = default)
        => SendAsync("webrtc_ice_candidate", new
        {
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            candidate,
            sdp_mid = sdpMid,
            sdp_mline_index = sdpMLineIndex
        }, ct);

    public Task SendTransferRejectAsync(string targetDeviceId, string transferId, string reason, CancellationToken ct = default)
        => SendAsync("transfer_reject", new { target_device_id = targetDeviceId, transfer_id = transferId, reason }, ct);

    public Task SendWebRtcCloseAsync(string targetDeviceId, string transferId, CancellationToken ct = default)
        => SendAsync("webrtc_close", new { target_device_id = targetDeviceId, transfer_id = transferId }, ct);

    /// <summary>
    /// The element passes through unchanged as the payload of a "route" envelope.
    /// </summary>
    public Task SendRouteAsync(JsonElement payload, CancellationToken ct = default)
        => SendAsync("route", payload, ct);

    public Task SendBadgeUpdateAsync(int count, CancellationToken ct = default)
        => SendAsync("badge_update", new { count }, ct);

    public Task SendChatMessageAsync(string recipientUserId, string conversationId, string message, CancellationToken ct = default)
        => SendAsync("chat_message", new { recipient_user_id = recipientUserId, conversation_id = conversationId, message }, ct);

    public Task SendChatConversationReadAsync(string otherUserId, long? through = null, CancellationToken ct = default)
        => SendAsync("chat_conversation_read", new { other_user_id = otherUserId, through }, ct);

    public async Task<string> SendPolicyAskAsync(
        string targetDeviceId,
        string policy,
        string rootId,
        string relativePath,
        string? conflictResolution = null,
        string? deviceName = null,
        string? transferId = null,
        CancellationToken ct = default)
    {
        // When no id is given, it becomes "tr_" followed by a 32-digit hex GUID. The returned id
        // lets the caller match the later policy_result.
        var id = transferId ?? $"tr_{Guid.NewGuid():N}";
        var sent = await SendAsync("policy_ask", new
        {
            target_device_id = targetDeviceId,
            transfer_id = id,
            policy,
            root_id = rootId,
            relative_path = relativePath,
            conflict_resolution = conflictResolution,
            device_name = deviceName
        }, ct);
        // Unlike the other senders, a failed send here throws, because a caller waiting on the
        // returned id would otherwise never get a reply.
        if (!sent) throw new InvalidOperationException("The policy ask was not sent: the signaling connection is closed.");
        return id;
    }

    public Task SendPolicyResultAsync(
        string targetDeviceId,
        string transferId,
        bool approved,
        string? denyReason = null,
        PeerResolvedSpec? resolvedSpec = null,
        CancellationToken ct = default)
        => SendAsync("policy_result", new
        {
            target_device_id = targetDeviceId,
            transfer_id = transferId,
            approved,
            deny_reason = denyReason,
            resolved_spec = resolvedSpec
        }, ct);

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        // Frames are read 16 KiB at a time and appended to messageStream until EndOfMessage, so
        // one JSON message may span many reads.
        var buffer = new byte[16 * 1024];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                using var messageStream = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame without a status is reported as 1000 (normal closure). The
                        // loop then ends without closing or disposing the socket.
                        Disconnected?.Invoke(this, $"code {(int)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure)}: {result.CloseStatusDescription}");
                        return;
                    }
                    // Checked before writing. A message of exactly 1,048,576 bytes is accepted,
                    // and one more byte throws. The outer catch turns that into a Disconnected
                    // event, and the loop stops.
                    if (messageStream.Length + result.Count > 1024 * 1024)
                    {
                        throw new InvalidDataException("Peer WebSocket message exceeded the maximum allowed size");
                    }
                    messageStream.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                var message = Encoding.UTF8.GetString(messageStream.ToArray());
                try
                {
                    var envelope = JsonSerializer.Deserialize<PeerEnvelope>(message);
                    // Unparseable or unsupported envelopes are skipped, and the loop goes on to
                    // the next message.
                    if (envelope is null || !PeerEnvelopeValidator.IsSupported(envelope)) continue;
                    // If an auth_ok payload is not a JSON object, TryGetProperty throws and the
                    // inner catch drops the event.
                    if (envelope.Event == "auth_ok"
                        && envelope.Payload.TryGetProperty("user_id", out var userIdElement)
                        && userIdElement.TryGetInt64(out var authenticatedUserId))
                    {
                        AuthenticatedUserId = authenticatedUserId;
                    }
                    // Handlers run on the receive loop. An exception thrown by a handler is
                    // swallowed by the catch below, and the loop goes on.
                    EventReceived?.Invoke(this, new PeerSignalingEventArgs(envelope.Event, envelope.Payload));
                }
                catch { /* Malformed peer WebSocket message. */ }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Disconnected?.Invoke(this, ex.Message);
        }
    }

    public async Task CloseAsync()
    {
        // Loops are cancelled before the socket is detached, so the heartbeat stops trying to send
        // and the receive loop's pending read is cancelled.
        _heartbeatCts?.Cancel();
        _receiveLoopCts?.Cancel();
        var socket = _socket;
        // Cleared first so any SendAsync that starts now sees no socket and returns false.
        _socket = null;
        if (socket is not null)
        {
            // Waits up to 5 seconds for an in-flight send. If the gate is not free by then, the
            // close goes ahead anyway, and the gate is released only if it was taken.
            var acquired = await _sendGate.WaitAsync(TimeSpan.FromSeconds(5));
            try
            {
                if (socket.State == WebSocketState.Open)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closed", CancellationToken.None);
                }
            }
            catch { }
            finally
            {
                if (acquired) _sendGate.Release();
            }
            // Disposed whether or not the close handshake worked.
            socket.Dispose();
        }
        if (_receiveLoopTask is not null)
        {
            // The loops are awaited after the socket is gone and before their token sources are
            // disposed, so neither loop can observe a disposed source. Their exceptions are
            // ignored.
            try { await _receiveLoopTask; } catch { }
        }
        if (_heartbeatTask is not null)
        {
            try { await _heartbeatTask; } catch { }
        }
        // Every field is cleared, so calling CloseAsync again, or with nothing connected, skips
        // each step.
        _receiveLoopCts?.Dispose();
        _receiveLoopCts = null;
        _receiveLoopTask = null;
        _heartbeatCts?.Dispose();
        _heartbeatCts = null;
        _heartbeatTask = null;
    }

    /// <summary>
    /// Only closes the connection. Disposing does not raise Disconnected, because CloseAsync itself
    /// never raises it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
    }
}
