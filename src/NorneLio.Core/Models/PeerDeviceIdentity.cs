/*
 * Decides whether a listed peer device is this machine. It first matches the device id against the
 * registered device id or the installation id, ignoring case and blanks, and otherwise falls back
 * to comparing key fingerprints.
 */
namespace NorneLio.Core.Models;

public static class PeerDeviceIdentity
{
    public static bool IsLocal(
        PeerDevice device,
        string? registeredDeviceId,
        string? installationId,
        string? publicKeyFingerprint)
    {
        if (SameId(device.DeviceId, registeredDeviceId) ||
            SameId(device.DeviceId, installationId))
        {
            return true;
        }

        // Fingerprints are compared after removing colons and spaces and lowercasing, so "AB:CD"
        // equals "ab cd"; an empty result on either side never matches.
        string local = NormaliseFingerprint(publicKeyFingerprint);
        string listed = NormaliseFingerprint(device.KeyFingerprint);
        return local.Length > 0 && listed.Length > 0 && listed == local;
    }

    private static bool SameId(string? left, string? right)
    {
        return !string.IsNullOrWhiteSpace(left) &&
            !string.IsNullOrWhiteSpace(right) &&
            string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormaliseFingerprint(string? fingerprint)
    {
        return (fingerprint ?? "").Replace(":", "").Replace(" ", "").ToLowerInvariant();
    }
}
