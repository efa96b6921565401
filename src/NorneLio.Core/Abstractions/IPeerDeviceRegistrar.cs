using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// Registers this device with the server and restores a previous registration.
/// </summary>
public interface IPeerDeviceRegistrar
{
    Task RegisterAsync(string deviceName, CancellationToken ct = default);

    /// <summary>
    /// Unlike RegisterAsync, this takes no device name.
    /// </summary>
    Task EnsureRegisteredAsync(CancellationToken ct = default);

    Task<IReadOnlyList<PeerDevice>> GetRecoverableDevicesAsync(CancellationToken ct = default);

    /// <summary>
    /// The deviceId is expected to be one returned by GetRecoverableDevicesAsync.
    /// </summary>
    Task ReclaimAsync(string deviceId, string deviceName, CancellationToken ct = default);
}
