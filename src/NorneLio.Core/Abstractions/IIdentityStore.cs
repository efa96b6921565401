namespace NorneLio.Core.Abstractions;

/// <summary>
/// This device's identity: installation id, registered device id and the
/// local signing keypair.
/// </summary>
public interface IIdentityStore
{
    /// <summary>
    /// The signaling client connects as the device with this id.
    /// </summary>
    string InstallationId { get; }

    string KeyAlgorithm { get; }
    string PublicKeyBase64 { get; }
    string PublicKeyFingerprint { get; }

    /// <summary>Signs raw data with the local device key.</summary>
    byte[] SignData(byte[] data);

    /// <summary>
    /// Persisted after a successful device registration; null until the device has
    /// been registered with the server.
    /// </summary>
    string? RegisteredDeviceId { get; }

    /// <summary>
    /// After this call, RegisteredDeviceId returns the saved id instead of null.
    /// </summary>
    void SaveRegisteredDeviceId(string deviceId);

    /// <summary>
    /// The device name the user chose; null = use the platform default.
    /// </summary>
    string? SavedDeviceName();
    void SaveDeviceName(string name);
    /// <summary>
    /// After this call, SavedDeviceName returns null again, so the platform default name applies.
    /// </summary>
    void ClearDeviceName();

    /// <summary>
    /// Backs the explicit destructive "reset identity" action.
    /// </summary>
    void ResetIdentity();
}
