using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace NorneLio.Core.Services;

/// <summary>
/// Registers this device with the server, persists the assigned
/// <c>device_id</c>, and stores the human-readable device name.
/// </summary>
public sealed class PeerDeviceRegistrar : IPeerDeviceRegistrar
{
    private readonly IPeerApiClient _api;
    private readonly IPeerSessionManager _session;
    private readonly IIdentityStore _identity;

    public PeerDeviceRegistrar(IPeerApiClient api, IPeerSessionManager sessionManager, IIdentityStore identityStore)
    { _api = api; _session = sessionManager; _identity = identityStore; }

    public async Task RegisterAsync(string deviceName, CancellationToken ct = default)
    {
        var name = deviceName.Trim();

        // Length is checked after trimming, so whitespace-only input fails; a null name throws
        // from Trim before reaching this check.
        if (name.Length == 0 || name.Length > 128)
            throw new ArgumentException(
                "Device name must contain 1 to 128 characters",
                nameof(deviceName));

        // Identity values are read when the lambda runs, so after ResetIdentity a new call sends
        // the current installation ID and key.
        var response = await _session.ExecuteAsync((token, c) => _api.RegisterDeviceAsync(
            token,
            _identity.InstallationId,
            name,
            RuntimeInformation.OSDescription,
            _identity.KeyAlgorithm,
            _identity.PublicKeyBase64,
            new PeerCapabilities(),
            c), ct);

        var deviceId = response.DeviceId;

        // An empty or missing ID keeps any previously saved ID, while the name is still saved.
        if (!string.IsNullOrEmpty(deviceId))
            _identity.SaveRegisteredDeviceId(deviceId);

        // Reached only if the server call succeeded; a thrown call leaves the stored name
        // unchanged.
        _identity.SaveDeviceName(name);
    }

    /// <summary>
    /// Re-registers this device under its saved name, if one is saved.
    /// </summary>
    public async Task EnsureRegisteredAsync(CancellationToken ct = default)
    {
        var savedName = _identity.SavedDeviceName();

        if (string.IsNullOrEmpty(savedName))
            return;

        var name = savedName.Trim();
        // A whitespace-only saved name is skipped silently instead of failing inside
        // RegisterAsync.
        if (name.Length == 0)
            return;

        try
        {
            await RegisterAsync(name, ct);
        }
        catch (PeerApiException ex) when (IsRevokedError(ex))
        {
            // A revoked device cannot be registered again; reset the identity
            // and try once more under the same name.
            _identity.ResetIdentity();

            // Not guarded: a second failure, revoked or not, propagates to the caller.
            await RegisterAsync(name, ct);
        }
    }

    /// <summary>Lists this account's registered devices. Session-managed: refreshes
    /// the access token on demand and retries once on 401.</summary>
    public async Task<IReadOnlyList<PeerDevice>> GetRecoverableDevicesAsync(CancellationToken ct = default)
        => await _session.ExecuteAsync((token, c) => _api.ListDevicesAsync(token, c), ct);

    /// <summary>Points this installation's identity at a device the user picked from
    /// the recovery list and stores the device name locally.</summary>
    public async Task ReclaimAsync(string deviceId, string deviceName, CancellationToken ct = default)
    {
        var name = deviceName.Trim();

        if (name.Length == 0 || name.Length > 128)
            throw new ArgumentException(
                "Device name must contain 1 to 128 characters",
                nameof(deviceName));

        // The name is validated first, so when both are invalid the name error is thrown.
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("Device ID is required", nameof(deviceId));

        var response = await _session.ExecuteAsync((token, c) => _api.ReclaimDeviceAsync(
            token,
            deviceId,
            _identity.InstallationId,
            name,
            RuntimeInformation.OSDescription,
            _identity.KeyAlgorithm,
            _identity.PublicKeyBase64,
            new PeerCapabilities(),
            c), ct);

        var reclaimedId = response.DeviceId;

        // As in RegisterAsync, an empty ID keeps the saved one.
        if (!string.IsNullOrEmpty(reclaimedId))
            _identity.SaveRegisteredDeviceId(reclaimedId);

        _identity.SaveDeviceName(name);
    }

    /// <summary>
    /// Matches either the message text, ignoring case, or one of two exact error codes.
    /// </summary>
    private static bool IsRevokedError(PeerApiException ex)
        => ex.Message.Contains("revoked", StringComparison.OrdinalIgnoreCase)
           || ex.ErrorCode is "device_revoked" or "REVOKED_DEVICE";
}
