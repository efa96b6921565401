/*
 * JSON response shapes for the peer device service, read with System.Text.Json: auth sessions,
 * device records, pairings with their counterpart device, and ICE server entries. Each property
 * binds to its snake_case key through JsonPropertyName. Members marked required must appear in the
 * payload or deserialisation fails, while the rest stay null or default when absent. Timestamps
 * are kept as raw strings, and PeerDevice adds two computed properties for display.
 */
namespace NorneLio.Core.Models;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Expiry times are held as unparsed strings; only the two tokens are mandatory.
/// </summary>
public sealed class PeerAuthSession
{
    [JsonPropertyName("access_token")]
    public required string AccessToken { get; init; }

    [JsonPropertyName("refresh_token")]
    public required string RefreshToken { get; init; }

    [JsonPropertyName("access_expires_at")]
    public string? AccessExpiresAt { get; init; }

    [JsonPropertyName("refresh_expires_at")]
    public string? RefreshExpiresAt { get; init; }
}

public sealed class PeerDevice
{
    /// <summary>
    /// Null or empty ids are treated as having no identity by DeviceLists and PeerDeviceIdentity,
    /// which compare ids ignoring case.
    /// </summary>
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    /// <summary>
    /// Takes precedence over Status in Presence; DeviceLists treats the value "revoked", in any
    /// letter case, as revoked.
    /// </summary>
    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; init; }

    [JsonPropertyName("protocol_version")]
    public int? ProtocolVersion { get; init; }

    [JsonPropertyName("last_seen_at")]
    public string? LastSeenAt { get; init; }

    /// <summary>
    /// DeviceLists counts any non-empty value here as revoked, whatever the separate revoked flag
    /// says.
    /// </summary>
    [JsonPropertyName("revoked_at")]
    public string? RevokedAt { get; init; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("trusted")]
    public bool? Trusted { get; init; }

    [JsonPropertyName("revoked")]
    public bool? Revoked { get; init; }

    [JsonPropertyName("key_algorithm")]
    public string? KeyAlgorithm { get; init; }

    [JsonPropertyName("key_fingerprint")]
    public string? KeyFingerprint { get; init; }

    [JsonPropertyName("trust_state")]
    public string? TrustState { get; init; }

    [JsonPropertyName("can_auto_receive")]
    public bool? CanAutoReceive { get; init; }

    [JsonPropertyName("can_browse")]
    public bool? CanBrowse { get; init; }

    [JsonPropertyName("can_backup")]
    public bool? CanBackup { get; init; }

    [JsonPropertyName("can_sync")]
    public bool? CanSync { get; init; }

    [JsonPropertyName("can_clipboard")]
    public bool? CanClipboard { get; init; }

    [JsonPropertyName("can_stream")]
    public bool? CanStream { get; init; }

    [JsonPropertyName("can_remote_manage")]
    public bool? CanRemoteManage { get; init; }

    [JsonPropertyName("can_upload")]
    public bool? CanUpload { get; init; }

    [JsonPropertyName("target_user_id")]
    public long? TargetUserId { get; init; }

    /// <summary>
    /// A missing key leaves a default JsonElement whose ValueKind is Undefined, so
    /// CapabilitiesSummary yields an empty string.
    /// </summary>
    [JsonPropertyName("capabilities")]
    public JsonElement Capabilities { get; init; }

    /// <summary>
    /// State wins over Status; when both are null, the device reads as "offline".
    /// </summary>
    public string Presence => State ?? Status ?? "offline";

    public string CapabilitiesSummary
    {
        get
        {
            if (Capabilities.ValueKind == JsonValueKind.Object)
            {
                // Lists only key names in payload order, so {"clipboard":true,"stream":false}
                // gives "clipboard, stream"; values, even false, are ignored.
                return string.Join(", ", Capabilities.EnumerateObject().Select(p => p.Name));
            }
            return "";
        }
    }
}

public sealed class PeerPairing
{
    [JsonPropertyName("pairing_id")]
    public required string PairingId { get; init; }

    [JsonPropertyName("method")]
    public required string Method { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("initiator_device_id")]
    public string? InitiatorDeviceId { get; init; }

    [JsonPropertyName("target_device_id")]
    public string? TargetDeviceId { get; init; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; init; }

    [JsonPropertyName("joined_at")]
    public string? JoinedAt { get; init; }

    [JsonPropertyName("confirmed_at")]
    public string? ConfirmedAt { get; init; }

    /// <summary>
    /// Null when the key is absent or null in the payload.
    /// </summary>
    [JsonPropertyName("counterpart_device")]
    public PeerPairingDevice? CounterpartDevice { get; init; }
}

public sealed class PeerPairingDevice
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("platform")]
    public string? Platform { get; init; }

    [JsonPropertyName("key_algorithm")]
    public string? KeyAlgorithm { get; init; }

    [JsonPropertyName("key_fingerprint")]
    public string? KeyFingerprint { get; init; }
}

public sealed class PeerPairingCreated
{
    [JsonPropertyName("pairing")]
    public required PeerPairing Pairing { get; init; }

    [JsonPropertyName("pairing_secret")]
    public required string PairingSecret { get; init; }

    [JsonPropertyName("short_code")]
    public string? ShortCode { get; init; }

    /// <summary>
    /// Stays 0 when the key is absent, since it is a non-nullable int.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }
}

public sealed class PeerIceServer
{
    /// <summary>
    /// Required, so a server entry without urls fails deserialisation; username and credential may
    /// be null.
    /// </summary>
    [JsonPropertyName("urls")]
    public required IReadOnlyList<string> Urls { get; init; }

    [JsonPropertyName("username")]
    public string? Username { get; init; }

    [JsonPropertyName("credential")]
    public string? Credential { get; init; }
}
