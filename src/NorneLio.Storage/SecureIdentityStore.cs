/*
 * Keeps one device identity in memory and in identity.dat. The constructor loads the file through
 * ProtectedFile, or makes a new identity: a random installation id and a fresh P-256 private key
 * stored as base64 PKCS#8. Every read and change takes the same lock. Each change replaces the
 * immutable record and writes it out straight away, so memory and disk stay in step. ResetIdentity
 * swaps both the record and the live ECDsa key used for signing and the public-key properties.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorneLio.Core.Abstractions;

namespace NorneLio.Storage;

/// <summary>
/// This PC's identity under the storage directory (identity.dat, encrypted per user): the
/// installation id, the ECDSA P-256 device key, the registered device id and the device name.
/// </summary>
public sealed class SecureIdentityStore : IIdentityStore
{
    private readonly string _filePath;
    private readonly Lock _lock = new();
    private IdentityData _data;
    private ECDsa _key;

    public SecureIdentityStore(string storageDirectory)
    {
        Directory.CreateDirectory(storageDirectory);
        _filePath = Path.Combine(storageDirectory, "identity.dat");
        var saved = ProtectedFile.Read(_filePath);
        // A missing or unreadable file comes back from ProtectedFile as null, and JSON that
        // deserializes to null also gets a fresh identity.
        _data = saved is null ? NewIdentity() : JsonSerializer.Deserialize<IdentityData>(saved) ?? NewIdentity();
        _key = LoadKey(_data);
        // The file is written here only when nothing was read. A file whose JSON deserialized to
        // null is replaced in memory but not written until the next change.
        if (saved is null) Persist();
    }

    public string InstallationId { get { lock (_lock) return _data.InstallationId; } }

    public string KeyAlgorithm => "ECDSA_P256_SHA256";

    /// <summary>
    /// The public key is exported from the live key on every call, so after ResetIdentity it
    /// reflects the new key.
    /// </summary>
    public string PublicKeyBase64 { get { lock (_lock) return Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()); } }

    /// <summary>Lowercase hex SHA-256 of the SubjectPublicKeyInfo, as the server computes key_fingerprint.</summary>
    public string PublicKeyFingerprint { get { lock (_lock) return Convert.ToHexStringLower(SHA256.HashData(_key.ExportSubjectPublicKeyInfo())); } }

    public byte[] SignData(byte[] data)
    {
        lock (_lock) return _key.SignData(data, HashAlgorithmName.SHA256);
    }

    public string? RegisteredDeviceId { get { lock (_lock) return _data.RegisteredDeviceId; } }

    public void SaveRegisteredDeviceId(string deviceId) => Update(d => d with { RegisteredDeviceId = deviceId });

    public string? SavedDeviceName()
    {
        lock (_lock) return string.IsNullOrWhiteSpace(_data.DeviceName) ? null : _data.DeviceName;
    }

    public void SaveDeviceName(string name) => Update(d => d with { DeviceName = name });

    public void ClearDeviceName() => Update(d => d with { DeviceName = null });

    public void ResetIdentity()
    {
        lock (_lock)
        {
            // The record, the key and the file change under one lock, so SignData never runs
            // against the disposed key. The old key is disposed only after the new record exists.
            _data = NewIdentity();
            _key.Dispose();
            _key = LoadKey(_data);
            Persist();
        }
    }

    private void Update(Func<IdentityData, IdentityData> change)
    {
        lock (_lock)
        {
            _data = change(_data);
            Persist();
        }
    }

    private void Persist() => ProtectedFile.Write(_filePath, JsonSerializer.SerializeToUtf8Bytes(_data));

    private static ECDsa LoadKey(IdentityData data)
    {
        var key = ECDsa.Create();
        // The curve comes from the stored PKCS#8 bytes, so a loaded key is the same P-256 key that
        // NewIdentity created.
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(data.PrivateKey), out _);
        return key;
    }

    private static IdentityData NewIdentity()
    {
        // The temporary key is disposed on return. Only its PKCS#8 export survives, and LoadKey
        // turns that into a new live key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return new IdentityData(Guid.NewGuid().ToString("N"), Convert.ToBase64String(key.ExportPkcs8PrivateKey()), null, null);
    }

    private sealed record IdentityData(string InstallationId, string PrivateKey, string? RegisteredDeviceId, string? DeviceName);
}
