/*
 * Turns the account's owned devices and its trusted devices into three lists: account devices with
 * a trust flag, trusted devices outside the account, and devices that can be sent to. Build first
 * indexes trusted devices by id and collects owned ids, both ignoring case. It then walks the
 * owned devices, dropping revoked ones and this PC, and walks the trusted devices to fill the
 * other two lists, again skipping this PC.
 */
namespace NorneLio.Core.Models;

using System.Collections.Generic;

public sealed record AccountDevice(PeerDevice Device, bool IsTrusted);

public sealed record DeviceListing(
    IReadOnlyList<AccountDevice> AccountDevices,
    IReadOnlyList<PeerDevice> OtherAccountDevices,
    IReadOnlyList<PeerDevice> Sendable);

public static class DeviceLists
{
    public static DeviceListing Build(
        IReadOnlyList<PeerDevice> owned,
        IReadOnlyList<PeerDevice> trusted,
        Func<PeerDevice, bool> isThisPc)
    {
        // A later duplicate id overwrites an earlier one, and blank ids are skipped, so a device
        // without an id can never be matched as trusted.
        Dictionary<string, PeerDevice> trustById =
            new(StringComparer.OrdinalIgnoreCase);
        foreach (PeerDevice t in trusted)
            if (!string.IsNullOrEmpty(t.DeviceId))
                trustById[t.DeviceId!] = t;

        HashSet<string> ownedIds =
            new(StringComparer.OrdinalIgnoreCase);
        foreach (PeerDevice o in owned)
            if (!string.IsNullOrEmpty(o.DeviceId))
                ownedIds.Add(o.DeviceId!);

        List<AccountDevice> accountDevices = [];
        foreach (PeerDevice d in owned)
        {
            if (IsRevoked(d) || isThisPc(d))
                continue;
            // An owned device with a trusted counterpart is reported using the trusted record
            // rather than the owned one; for example, owned "ABC" matches trusted "abc".
            if (!string.IsNullOrEmpty(d.DeviceId) &&
                trustById.TryGetValue(d.DeviceId!, out PeerDevice? trustedDevice))
                accountDevices.Add(new AccountDevice(trustedDevice, IsTrusted: true));
            else
                accountDevices.Add(new AccountDevice(d, IsTrusted: false));
        }

        List<PeerDevice> other = [];
        List<PeerDevice> sendable = [];
        foreach (PeerDevice t in trusted)
        {
            if (isThisPc(t))
                continue;
            sendable.Add(t);
            // Every non-local trusted device is sendable, but it only counts as another account's
            // device when its id is blank or not among the owned ids.
            if (string.IsNullOrEmpty(t.DeviceId) || !ownedIds.Contains(t.DeviceId!))
                other.Add(t);
        }

        return new DeviceListing(accountDevices, other, sendable);
    }

    /// <summary>
    /// A device counts as revoked when either its <c>revoked_at</c> is
    /// populated or <c>state</c> is literally "revoked". Unknown states
    /// (including future enum values) are treated as present.
    /// </summary>
    private static bool IsRevoked(PeerDevice device)
    {
        if (!string.IsNullOrEmpty(device.RevokedAt))
            return true;
        return string.Equals(device.State, "revoked", StringComparison.OrdinalIgnoreCase);
    }
}
