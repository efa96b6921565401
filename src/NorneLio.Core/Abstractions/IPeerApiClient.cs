using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using System.Text.Json;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// REST client for the peer protocol server.
/// </summary>
public interface IPeerApiClient
{
    // ---- Signaling authentication ---------------------------------------------------------

    /// <summary>
    /// A short-lived ticket for the next WebSocket handshake,
    /// so the access token never travels in a URL.
    /// </summary>
    Task<string> IssueWebSocketTicketAsync(
        string accessToken, CancellationToken ct = default);

    // ---- Auth ---------------------------------------------------------------------------

    Task<PeerAuthSession> LoginAsync(
        string email, string password,
        string deviceIdentifier, string deviceName, CancellationToken ct = default);

    /// <summary>
    /// Exchanges a refresh token for a new session. Unlike the other authenticated calls it takes
    /// no access token, so it can run after the access token has expired. Later calls should use
    /// the returned session.
    /// </summary>
    Task<PeerAuthSession> RefreshAsync(string refreshToken, CancellationToken ct = default);

    /// <summary>
    /// Starts account registration; the response is returned as raw JSON.
    /// </summary>
    Task<JsonElement> RegisterAsync(
        string email, string password, string displayName,
        string locale, string timezone, string deviceName, CancellationToken ct = default);

    /// <summary>
    /// Confirms the e-mail verification code.
    /// </summary>
    Task VerifyEmailAsync(string email, string code, CancellationToken ct = default);

    /// <summary>
    /// Completes the registration and signs in.
    /// </summary>
    Task<PeerAuthSession> CompleteRegistrationAsync(
        string email, string password, string username, string deviceIdentifier, string deviceName,
        CancellationToken ct = default);

    /// <summary>
    /// Requests a new verification code; the response is returned as raw JSON.
    /// </summary>
    Task<JsonElement> ResendVerificationAsync(
        string email, string locale, CancellationToken ct = default);

    /// <summary>
    /// Requests a password reset; the response is returned as raw JSON.
    /// </summary>
    Task<JsonElement> RequestPasswordResetAsync(
        string email, string locale, CancellationToken ct = default);

    /// <summary>
    /// Sets a new password with a reset token; the response is returned as raw JSON.
    /// </summary>
    Task<JsonElement> ResetPasswordAsync(
        string email, string resetToken, string newPassword, CancellationToken ct = default);

    // ---- Devices ------------------------------------------------------------------

    Task<PeerDevice> RegisterDeviceAsync(
        string accessToken, string installationId, string name, string model,
        string keyAlgorithm, string publicKeyBase64,
        PeerCapabilities capabilities, CancellationToken ct = default);

    /// <summary>
    /// Re-registers an existing device id under a new public key.
    /// </summary>
    Task<PeerDevice> ReclaimDeviceAsync(
        string accessToken, string deviceId, string installationId, string name, string model,
        string keyAlgorithm, string publicKeyBase64,
        PeerCapabilities capabilities, CancellationToken ct = default);

    /// <summary>
    /// Lists every device of the signed-in user; ListTrustedDevicesAsync returns only the trusted
    /// ones. Every authenticated call here takes the access token as an argument instead of reading
    /// it from client state, so callers pass a current token each time.
    /// </summary>
    Task<IReadOnlyList<PeerDevice>> ListDevicesAsync(
        string accessToken, CancellationToken ct = default);

    /// <summary>
    /// Lists the trusted devices.
    /// </summary>
    Task<IReadOnlyList<PeerDevice>> ListTrustedDevicesAsync(
        string accessToken, CancellationToken ct = default);

    /// <summary>
    /// Removes a trusted device.
    /// </summary>
    Task RemoveTrustedDeviceAsync(
        string accessToken, string deviceId, CancellationToken ct = default);

    /// <summary>
    /// Revokes one of the user's devices.
    /// </summary>
    Task RevokeDeviceAsync(
        string accessToken, string deviceId, CancellationToken ct = default);

    /// <summary>
    /// Updates a device's name and model. Returns the updated device.
    /// </summary>
    Task<PeerDevice> UpdateDeviceAsync(
        string accessToken, string deviceId, string name, string model,
        CancellationToken ct = default);

    // ---- Capabilities -------------------------------------------------------------

    /// <summary>
    /// The server's capability advertisement, as raw JSON.
    /// </summary>
    Task<JsonElement> CapabilitiesAsync(CancellationToken ct = default);

    // ---- ICE servers ---------------------------------------------------------------

    /// <summary>
    /// ICE (STUN/TURN) servers for peer connections.
    /// </summary>
    Task<IReadOnlyList<PeerIceServer>> TurnServersAsync(
        string accessToken, CancellationToken ct = default);

    // ---- Pairing ------------------------------------------------------------------

    Task<PeerPairingCreated> CreatePairingAsync(
        string accessToken, string method = "code",
        CancellationToken ct = default);

    /// <summary>
    /// Joins by short code, matching the default "code" method of CreatePairingAsync. The QR path
    /// through JoinPairingByQrAsync needs both the pairing id and its secret instead of a code.
    /// </summary>
    Task<PeerPairing> JoinPairingByCodeAsync(
        string accessToken, string shortCode, CancellationToken ct = default);

    /// <summary>
    /// Joins a pairing from a scanned QR code.
    /// </summary>
    Task<PeerPairing> JoinPairingByQrAsync(
        string accessToken, string pairingId, string secret, CancellationToken ct = default);

    /// <summary>
    /// Confirms the pairing by id and returns the resulting pairing, the same type that
    /// GetPairingStatusAsync returns when polling.
    /// </summary>
    Task<PeerPairing> ConfirmPairingAsync(
        string accessToken, string pairingId, CancellationToken ct = default);

    /// <summary>
    /// Cancels by id and returns no pairing, so a caller that needs the final state has to poll
    /// GetPairingStatusAsync.
    /// </summary>
    Task CancelPairingAsync(
        string accessToken, string pairingId, CancellationToken ct = default);

    /// <summary>
    /// Polls a pairing's status.
    /// </summary>
    Task<PeerPairing> GetPairingStatusAsync(
        string accessToken, string pairingId, CancellationToken ct = default);

    // ---- Trust ----------------------------------------------------------------------

    /// <summary>
    /// Updates a trusted device's permissions. A flag left null is omitted.
    /// </summary>
    Task<PeerDevice> UpdateTrustedDevicePermissionsAsync(
        string accessToken, string deviceId,
        bool? autoReceive = null, bool? browse = null, bool? backup = null, bool? sync = null,
        bool? clipboard = null, bool? stream = null, bool? remoteManage = null, bool? upload = null,
        CancellationToken ct = default);

    // ---- Transfer accounting ---------------------------------------------------------

    /// <summary>
    /// Reports a completed outgoing transfer.
    /// </summary>
    Task ReportTransferCompletedAsync(
        string accessToken, string recipientDeviceId, int fileCount, long totalSizeBytes,
        string? selectedTransport = null, CancellationToken ct = default);
}
