/*
 * Declares the local cache of peer devices, read whole or by id, and written as a full list or one
 * device.
 */
using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// Local cache of peer devices.
/// </summary>
public interface IDeviceStore
{
    IReadOnlyList<PeerDevice> GetAll();
    PeerDevice? Get(string deviceId);
    void Save(IReadOnlyList<PeerDevice> devices);
    Task SaveAsync(IReadOnlyList<PeerDevice> devices, CancellationToken ct = default);
    Task UpsertAsync(PeerDevice device, CancellationToken ct = default);
}
