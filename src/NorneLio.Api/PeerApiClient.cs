/*
 * Wraps a peer HTTP API as one method per endpoint, each building a relative path and, for POSTs,
 * an anonymous or dictionary body. Every call goes through GetAsync or PostAsync, which add the
 * app id header and an optional bearer token, then through ExecuteAsync. ExecuteAsync sends the
 * request, parses the JSON envelope, throws PeerApiException unless both the HTTP status and the
 * envelope's "success" flag indicate success, and returns a detached copy of its "data" element.
 * Public methods then either return that element raw or pull a named property and map it onto a
 * model through Deserialize. Calls share only the config snapshot and the HttpClient, so no call
 * order is imposed here.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Configuration;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace NorneLio.Api;

public sealed class PeerApiClient : IPeerApiClient
{
    /// <summary>
    /// Naming policy for request bodies: members already written in snake_case pass through
    /// unchanged. Dictionary keys are governed by a separate policy, so the permission keys are
    /// sent exactly as spelled.
    /// </summary>
    private static readonly JsonSerializerOptions RequestOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Response mapping applies no naming policy and only ignores case, so a JSON name must equal
    /// the model property name apart from letter case.
    /// </summary>
    private static readonly JsonSerializerOptions ResponseOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly ServerConfig _config;
    /// <summary>
    /// Either a caller-supplied client or one created in the constructor; this class never disposes
    /// it.
    /// </summary>
    private readonly HttpClient _http;

    public PeerApiClient(IOptions<ServerConfig> config, HttpClient? httpClient = null)
    {
        _config = config.Value;
        // The configured timeout applies only to the client created here; a supplied client keeps
        // whatever timeout it already has.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(_config.RequestTimeoutSeconds) };
    }

    public async Task<string> IssueWebSocketTicketAsync(string accessToken, CancellationToken ct = default)
    {
        // The body is fixed, and the ticket is read from data.websocket_ticket.ticket; GetProperty
        // throws if either level is missing.
        var data = await PostAsync("/ws/tickets", accessToken, new { app_id = "peer", capabilities = new[] { "peer" } }, ct);
        return data.GetProperty("websocket_ticket").GetProperty("ticket").GetString()!;
    }

    public async Task<PeerAuthSession> LoginAsync(string email, string password, string deviceIdentifier, string deviceName, CancellationToken ct = default)
    {
        // Login sends no bearer token, and the platform value comes from configuration rather than
        // from the caller.
        var data = await PostAsync("/auth/login", null, new
        {
            email,
            password,
            device_identifier = deviceIdentifier,
            device_name = deviceName,
            platform = _config.Platform,
        }, ct);

        return Deserialize<PeerAuthSession>(data.GetProperty("auth"));
    }

    public async Task<PeerAuthSession> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var data = await PostAsync("/auth/refresh", null, new { refresh_token = refreshToken }, ct);
        return Deserialize<PeerAuthSession>(data.GetProperty("auth"));
    }

    /// <summary>
    /// Returns the raw data element so the caller interprets the outcome; note this body uses the
    /// key device_platform, whereas login uses platform.
    /// </summary>
    public Task<JsonElement> RegisterAsync(string email, string password, string displayName, string locale, string timezone, string deviceName, CancellationToken ct = default) =>
        PostAsync("/auth/register", null, new
        {
            email,
            password,
            display_name = displayName,
            locale,
            timezone,
            device_platform = _config.Platform,
            device_name = deviceName,
        }, ct);

    /// <summary>
    /// The response data is discarded, so success means only that ExecuteAsync did not throw.
    /// </summary>
    public async Task VerifyEmailAsync(string email, string code, CancellationToken ct = default) =>
        await PostAsync("/auth/verify-email", null, new { email, code }, ct);

    public async Task<PeerAuthSession> CompleteRegistrationAsync(string email, string password, string username, string deviceIdentifier, string deviceName, CancellationToken ct = default)
    {
        var data = await PostAsync("/auth/complete-registration", null, new
        {
            email,
            password,
            username,
            device_identifier = deviceIdentifier,
            device_name = deviceName,
            platform = _config.Platform,
        }, ct);
        return Deserialize<PeerAuthSession>(data.GetProperty("auth"));
    }

    public Task<JsonElement> ResendVerificationAsync(string email, string locale, CancellationToken ct = default) =>
        PostAsync("/auth/verify-email/resend", null, new { email, locale }, ct);

    public Task<JsonElement> RequestPasswordResetAsync(string email, string locale, CancellationToken ct = default) =>
        PostAsync("/auth/password/request-reset", null, new { email, locale }, ct);

    public Task<JsonElement> ResetPasswordAsync(string email, string resetToken, string newPassword, CancellationToken ct = default) =>
        PostAsync("/auth/password/reset", null, new
        {
            email,
            reset_token = resetToken,
            new_password = newPassword,
        }, ct);

    /// <summary>
    /// app_version and peer_protocol_version are fixed literals, and the capability flags are sent
    /// as a nested snake_case object.
    /// </summary>
    public async Task<PeerDevice> RegisterDeviceAsync(string accessToken, string installationId, string name, string model, string keyAlgorithm, string publicKeyBase64, PeerCapabilities capabilities, CancellationToken ct = default)
    {
        var data = await PostAsync("/peer/devices/register", accessToken, new
        {
            installation_id = installationId,
            name,
            platform = _config.Platform,
            device_model = model,
            app_version = "1.0.0",
            peer_protocol_version = 1,
            public_key_algorithm = keyAlgorithm,
            public_key = publicKeyBase64,
            capabilities = new
            {
                transfer = capabilities.Transfer,
                resume = capabilities.Resume,
                chunks = capabilities.Chunks,
                adaptive_chunks = capabilities.AdaptiveChunks,
                lan = capabilities.Lan,
                webrtc = capabilities.WebRtc,
                turn = capabilities.Turn,
            },
        }, ct);

        return Deserialize<PeerDevice>(data.GetProperty("device"));
    }

    /// <summary>
    /// Sends the same body as RegisterDeviceAsync, with the existing device id placed in the path
    /// instead.
    /// </summary>
    public async Task<PeerDevice> ReclaimDeviceAsync(string accessToken, string deviceId, string installationId, string name, string model, string keyAlgorithm, string publicKeyBase64, PeerCapabilities capabilities, CancellationToken ct = default)
    {
        var data = await PostAsync($"/peer/devices/{deviceId}/reclaim", accessToken, new
        {
            installation_id = installationId,
            name,
            platform = _config.Platform,
            device_model = model,
            app_version = "1.0.0",
            peer_protocol_version = 1,
            public_key_algorithm = keyAlgorithm,
            public_key = publicKeyBase64,
            capabilities = new
            {
                transfer = capabilities.Transfer,
                resume = capabilities.Resume,
                chunks = capabilities.Chunks,
                adaptive_chunks = capabilities.AdaptiveChunks,
                lan = capabilities.Lan,
                webrtc = capabilities.WebRtc,
                turn = capabilities.Turn,
            },
        }, ct);

        return Deserialize<PeerDevice>(data.GetProperty("device"));
    }

    public async Task<IReadOnlyList<PeerDevice>> ListDevicesAsync(string accessToken, CancellationToken ct = default)
    {
        var data = await GetAsync("/peer/devices", accessToken, ct);
        return DeserializeDeviceList(data);
    }

    public async Task<IReadOnlyList<PeerDevice>> ListTrustedDevicesAsync(string accessToken, CancellationToken ct = default)
    {
        var data = await GetAsync("/peer/trusted-devices", accessToken, ct);
        return DeserializeDeviceList(data);
    }

    /// <summary>
    /// An empty anonymous object serializes to {}, so the POST still carries a JSON body.
    /// </summary>
    public async Task RemoveTrustedDeviceAsync(string accessToken, string deviceId, CancellationToken ct = default) =>
        await PostAsync($"/peer/trusted-devices/{deviceId}/remove", accessToken, new { }, ct);

    /// <summary>
    /// The revocation reason is always user_revoked.
    /// </summary>
    public async Task RevokeDeviceAsync(string accessToken, string deviceId, CancellationToken ct = default) =>
        await PostAsync($"/peer/devices/{deviceId}/revoke", accessToken, new { reason = "user_revoked" }, ct);

    /// <summary>
    /// Only name and model come from the caller; the version fields are resent with the same fixed
    /// values used at registration.
    /// </summary>
    public async Task<PeerDevice> UpdateDeviceAsync(string accessToken, string deviceId, string name, string model, CancellationToken ct = default)
    {
        var data = await PostAsync($"/peer/devices/{deviceId}/update", accessToken, new
        {
            name,
            device_model = model,
            app_version = "1.0.0",
            peer_protocol_version = 1,
        }, ct);

        return Deserialize<PeerDevice>(data.GetProperty("device"));
    }

    /// <summary>
    /// Unauthenticated call that returns the raw data element.
    /// </summary>
    public Task<JsonElement> CapabilitiesAsync(CancellationToken ct = default) =>
        GetAsync("/peer/protocol/capabilities", null, ct);

    public async Task<IReadOnlyList<PeerIceServer>> TurnServersAsync(string accessToken, CancellationToken ct = default)
    {
        var data = await GetAsync("/peer/connectivity/turn", accessToken, ct);
        var servers = data.GetProperty("ice_servers");
        var output = new List<PeerIceServer>();
        // EnumerateArray requires ice_servers to be a JSON array; each entry is mapped separately,
        // so a null entry throws PeerApiException from Deserialize.
        foreach (var server in servers.EnumerateArray())
        {
            output.Add(Deserialize<PeerIceServer>(server));
        }

        return output;
    }

    public async Task<PeerPairingCreated> CreatePairingAsync(string accessToken, string method = "code", CancellationToken ct = default)
    {
        var data = await PostAsync("/peer/pairings", accessToken, new { method }, ct);
        // Unlike the other pairing calls, the whole data object is mapped, not a nested "pairing"
        // property.
        return Deserialize<PeerPairingCreated>(data);
    }

    /// <summary>
    /// A pairing can be joined by short code alone, with no pairing id in the path, or by id plus
    /// secret through JoinPairingByQrAsync.
    /// </summary>
    public async Task<PeerPairing> JoinPairingByCodeAsync(string accessToken, string shortCode, CancellationToken ct = default)
    {
        var data = await PostAsync("/peer/pairings/join", accessToken, new { code = shortCode }, ct);
        return Deserialize<PeerPairing>(data.GetProperty("pairing"));
    }

    public async Task<PeerPairing> JoinPairingByQrAsync(string accessToken, string pairingId, string secret, CancellationToken ct = default)
    {
        var data = await PostAsync($"/peer/pairings/{pairingId}/join", accessToken, new { secret }, ct);
        return Deserialize<PeerPairing>(data.GetProperty("pairing"));
    }

    public async Task<PeerPairing> ConfirmPairingAsync(string accessToken, string pairingId, CancellationToken ct = default)
    {
        var data = await PostAsync($"/peer/pairings/{pairingId}/confirm", accessToken, new { }, ct);
        return Deserialize<PeerPairing>(data.GetProperty("pairing"));
    }

    public async Task CancelPairingAsync(string accessToken, string pairingId, CancellationToken ct = default) =>
        await PostAsync($"/peer/pairings/{pairingId}/cancel", accessToken, new { }, ct);

    public async Task<PeerPairing> GetPairingStatusAsync(string accessToken, string pairingId, CancellationToken ct = default)
    {
        var data = await GetAsync($"/peer/pairings/{pairingId}", accessToken, ct);
        return Deserialize<PeerPairing>(data.GetProperty("pairing"));
    }

    public async Task<PeerDevice?> UpdateTrustedDevicePermissionsAsync(string accessToken, string deviceId, bool? autoReceive = null, bool? browse = null, bool? backup = null, bool? sync = null, bool? clipboard = null, bool? stream = null, bool? remoteManage = null, bool? upload = null, CancellationToken ct = default)
    {
        // Only arguments that are not null become keys, so a partial update leaves the other
        // permissions unsent; if every argument is null the body is {}. For example, browse false
        // and upload true send {"can_browse":false,"can_upload":true}.
        var body = new Dictionary<string, bool>();
        if (autoReceive.HasValue) body["can_auto_receive"] = autoReceive.Value;
        if (browse.HasValue) body["can_browse"] = browse.Value;
        if (backup.HasValue) body["can_backup"] = backup.Value;
        if (sync.HasValue) body["can_sync"] = sync.Value;
        if (clipboard.HasValue) body["can_clipboard"] = clipboard.Value;
        if (stream.HasValue) body["can_stream"] = stream.Value;
        if (remoteManage.HasValue) body["can_remote_manage"] = remoteManage.Value;
        if (upload.HasValue) body["can_upload"] = upload.Value;

        var data = await PostAsync($"/peer/trusted-devices/{deviceId}/permissions", accessToken, body, ct);
        var device = data.GetProperty("device");
        // A JSON null device is returned as null here because passing it to Deserialize would
        // throw.
        return device.ValueKind == JsonValueKind.Null ? null : Deserialize<PeerDevice>(device);
    }

    /// <summary>
    /// A null selectedTransport is still written as "selected_transport": null, since the request
    /// options do not skip null values.
    /// </summary>
    public async Task ReportTransferCompletedAsync(string accessToken, string recipientDeviceId, int fileCount, long totalSizeBytes, string? selectedTransport = null, CancellationToken ct = default) =>
        await PostAsync("/peer/transfers/complete", accessToken, new
        {
            recipient_device_id = recipientDeviceId,
            file_count = fileCount,
            total_size_bytes = totalSizeBytes,
            selected_transport = selectedTransport,
        }, ct);

    /// <summary>
    /// Accepts either a bare array or an object, taking the first array-valued property in document
    /// order; for {"count":2,"devices":[...]} it returns the devices list. An object with no array
    /// property yields an empty list.
    /// </summary>
    private static IReadOnlyList<PeerDevice> DeserializeDeviceList(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Array)
        {
            return Deserialize<List<PeerDevice>>(data);
        }

        foreach (var property in data.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Array)
            {
                return Deserialize<List<PeerDevice>>(property.Value);
            }
        }

        return Array.Empty<PeerDevice>();
    }

    private async Task<JsonElement> GetAsync(string path, string? token, CancellationToken ct)
    {
        // The URL is plain string concatenation, and every path here starts with "/", so a BaseUrl
        // ending in "/" produces a double slash.
        using var request = new HttpRequestMessage(HttpMethod.Get, _config.BaseUrl + path);
        request.Headers.Add("X-App-Id", "peer");
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return await ExecuteAsync(request, ct);
    }

    private async Task<JsonElement> PostAsync(string path, string? token, object body, CancellationToken ct)
    {
        // The body is serialized with RequestOptions, and Accept asks for JSON.
        using var request = new HttpRequestMessage(HttpMethod.Post, _config.BaseUrl + path)
        {
            Content = JsonContent.Create(body, options: RequestOptions),
        };
        request.Headers.Add("X-App-Id", "peer");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // A new key is generated per call, "win-" plus 32 hex digits, so repeating a method sends
        // a different key each time.
        request.Headers.Add("Idempotency-Key", $"win-{Guid.NewGuid():N}");
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return await ExecuteAsync(request, ct);
    }

    /// <summary>
    /// Failures from SendAsync, such as timeouts, cancellation or network errors, propagate as the
    /// HttpClient exceptions and are not wrapped in PeerApiException.
    /// </summary>
    private async Task<JsonElement> ExecuteAsync(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await _http.SendAsync(request, ct);
        // The body is read whatever the status, so error envelopes can be inspected.
        var text = await response.Content.ReadAsStringAsync(ct);
        JsonDocument document;
        try
        {
            // An empty body is treated as {}, which then lacks "success" and fails below; a 204
            // with no body throws "Peer API request failed (204)".
            document = JsonDocument.Parse(string.IsNullOrEmpty(text) ? "{}" : text);
        }
        catch (JsonException)
        {
            // A non-JSON body, such as an HTML error page, is reported with its HTTP status code
            // but no error code.
            throw new PeerApiException($"Peer API returned a malformed response ({(int)response.StatusCode})", (int)response.StatusCode);
        }

        // The document is disposed when the method exits, which is why the returned element is
        // cloned below.
        using var parsed = document;
        var root = document.RootElement;
        // Only the JSON literal true counts; "true" as a string, 1 or a missing flag are all
        // treated as failure, even with a 2xx status.
        var success = root.TryGetProperty("success", out var successElement) && successElement.ValueKind == JsonValueKind.True;
        if (!response.IsSuccessStatusCode || !success)
        {
            // Message and code are read independently from the error object, and either may be
            // absent.
            var message = root.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var messageElement)
                ? messageElement.GetString()
                : null;
            var code = root.TryGetProperty("error", out var errorElement) && errorElement.TryGetProperty("code", out var codeElement)
                ? codeElement.GetString()
                : null;
            // Without a server message, the text includes the numeric status; for example, a 500
            // reads "Peer API request failed (500)".
            throw new PeerApiException(message ?? $"Peer API request failed ({(int)response.StatusCode})", (int)response.StatusCode, code);
        }

        // Clone detaches the element from the disposed document. A missing "data" yields default,
        // whose ValueKind is Undefined, so a caller's GetProperty on it throws.
        return root.TryGetProperty("data", out var data) ? data.Clone() : default;
    }

    private static T Deserialize<T>(JsonElement element)
    {
        // A JSON null maps to null for reference types and is turned into PeerApiException, which
        // carries no status code.
        return element.Deserialize<T>(ResponseOptions)
            ?? throw new PeerApiException("Peer API returned an empty payload");
    }
}
