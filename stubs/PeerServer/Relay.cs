// Part of the stand-in for the NorneLio peer server (REST API + signaling relay), for tests and local runs.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace NorneLio.PeerServer;

/// <summary>
/// The signaling relay: one WebSocket per device, envelopes {"event", "payload"}. Events naming a
/// target_device_id go to that device (same account or trust link only), stamped with the sender.
/// </summary>
internal sealed class Relay
{
    private const int MaxMessageBytes = 1024 * 1024;

    private sealed class Conn(WebSocket socket, Device device)
    {
        public readonly WebSocket Socket = socket;
        public readonly Device Device = device;
        public readonly SemaphoreSlim SendGate = new(1, 1);
        public readonly CancellationTokenSource Stop = new();
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly State _state;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<string, Conn> _conns = new();

    public Relay(State state, ILogger log)
    {
        (_state, _log) = (state, log);
        state.IsOnline = _conns.ContainsKey;
        state.DeviceRevoked = id =>
        {
            if (_conns.TryRemove(id, out var conn)) _ = Task.Run(() => CloseAsync(conn, "device revoked"));
        };
    }

    public async Task HandleAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var userId = _state.ConsumeTicket(ctx.Request.Query["ticket"].FirstOrDefault());
        var device = userId is { } uid ? _state.RelayDevice(uid, ctx.Request.Headers["X-Peer-Device-Id"].FirstOrDefault()) : null;
        if (device is null)
        {
            _log.LogInformation("Relay refused a connection: {Reason}", userId is null ? "missing, used or expired ticket" : "unknown device");
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
        var conn = new Conn(socket, device);
        Conn? replaced = null;
        _conns.AddOrUpdate(device.Id, conn, (_, old) => { replaced = old; return conn; });
        if (replaced is not null) _ = CloseAsync(replaced, "replaced by a newer connection");
        _log.LogInformation("Device {DeviceId} of user {UserId} connected", device.Id, device.UserId);
        try
        {
            await ReceiveLoopAsync(conn);
        }
        finally
        {
            _conns.TryRemove(KeyValuePair.Create(device.Id, conn));
            conn.Done.TrySetResult();
            _log.LogInformation("Device {DeviceId} disconnected", device.Id);
        }
    }

    public Task DropConnectionsAsync()
    {
        var all = _conns.Keys.Select(id => _conns.TryRemove(id, out var c) ? c : null).OfType<Conn>().ToList();
        return Task.WhenAll(all.Select(c => CloseAsync(c, "server dropped the connection")));
    }

    /// <summary>Sends a close frame, gives the client half a second to answer, then stops the receive loop.</summary>
    private static async Task CloseAsync(Conn conn, string reason)
    {
        await GatedAsync(conn, TimeSpan.FromSeconds(2),
            ct => conn.Socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, reason, ct));
        await Task.WhenAny(conn.Done.Task, Task.Delay(TimeSpan.FromMilliseconds(500)));
        conn.Stop.Cancel();
    }

    private static Task SendAsync(Conn to, string ev, JsonObject payload)
    {
        var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["event"] = ev, ["payload"] = payload }.ToJsonString());
        return GatedAsync(to, TimeSpan.FromSeconds(10), ct => to.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct));
    }

    /// <summary>Runs one send on an open socket, one at a time; a socket that went away is ignored (its loop cleans up).</summary>
    private static async Task GatedAsync(Conn conn, TimeSpan limit, Func<CancellationToken, Task> send)
    {
        try
        {
            using var timeout = new CancellationTokenSource(limit);
            await conn.SendGate.WaitAsync(timeout.Token);
            try
            {
                if (conn.Socket.State == WebSocketState.Open) await send(timeout.Token);
            }
            finally
            {
                conn.SendGate.Release();
            }
        }
        catch (Exception) { }
    }

    private async Task ReceiveLoopAsync(Conn conn)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await conn.Socket.ReceiveAsync(buffer, conn.Stop.Token);
                    var tooBig = message.Length + result.Count > MaxMessageBytes;
                    if (result.MessageType == WebSocketMessageType.Close || tooBig)
                    {
                        if (conn.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                            await conn.Socket.CloseOutputAsync(tooBig ? WebSocketCloseStatus.MessageTooBig : WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                await OnMessageAsync(conn, message.ToArray());
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or IOException)
        {
            // Dropped, replaced or closed by the server.
        }
    }

    private async Task OnMessageAsync(Conn from, byte[] bytes)
    {
        JsonObject? envelope;
        try { envelope = JsonNode.Parse(bytes) as JsonObject; }
        catch (Exception) { return; }
        if (envelope is null || Text(envelope["event"]) is not { Length: > 0 } ev) return;
        var payload = envelope["payload"] as JsonObject ?? [];

        switch (ev)
        {
            case "auth":
                await SendAsync(from, "auth_ok", new JsonObject { ["user_id"] = from.Device.UserId, ["device_id"] = from.Device.Id });
                break;
            case "ping":
                await SendAsync(from, "pong", new JsonObject { ["ts"] = payload["ts"]?.DeepClone() });
                break;
            case "search_request":
                foreach (var device in _state.TrustedBy(from.Device.UserId))
                    if (device.Id != from.Device.Id && _conns.TryGetValue(device.Id, out var peer))
                        await SendAsync(peer, ev, Stamp(payload, from.Device));
                break;
            case "search_result":
                // PeerSearchService names the asking device in sender_device_id; results carry empty device fields.
                foreach (var item in (payload["results"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    if (string.IsNullOrEmpty(Text(item["device_id"]))) item["device_id"] = from.Device.Id;
                    if (string.IsNullOrEmpty(Text(item["device_name"]))) item["device_name"] = from.Device.Name;
                }
                await RouteAsync(from, ev, payload, Text(payload["sender_device_id"]));
                break;
            default:
                if (payload.ContainsKey("target_device_id")) await RouteAsync(from, ev, payload, Text(payload["target_device_id"]));
                break;
        }
    }

    /// <summary>Delivers to the target's socket, or answers the sender with peer_offline (offline, unknown or not allowed).</summary>
    private async Task RouteAsync(Conn from, string ev, JsonObject payload, string? targetId)
    {
        if (targetId is not null && _state.Reachable(from.Device, targetId) && _conns.TryGetValue(targetId, out var to))
        {
            await SendAsync(to, ev, Stamp(payload, from.Device));
            return;
        }
        var offline = new JsonObject { ["event"] = ev, ["target_device_id"] = targetId };
        foreach (var key in new[] { "transfer_id", "request_id" })
            if (payload[key] is { } value) offline[key] = value.DeepClone();
        await SendAsync(from, "peer_offline", offline);
    }

    private static JsonObject Stamp(JsonObject payload, Device sender)
    {
        var copy = (JsonObject)payload.DeepClone();
        (copy["sender_user_id"], copy["sender_device_id"]) = (sender.UserId, sender.Id);
        return copy;
    }

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
