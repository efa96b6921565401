/*
 * Holds the signed-in session in memory behind a lock, loaded once from session.dat at
 * construction. Save writes the file before it updates memory, Clear drops both, and the token
 * getters return an empty string when there is no session. ShouldRefreshAccessToken asks for a
 * refresh when there is no access token or it expires within one minute.
 */
using System.Globalization;
using System.Text.Json;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.Storage;

/// <summary>
/// The signed-in session's tokens under the storage directory (session.dat, encrypted per user).
/// </summary>
public sealed class SecureSessionStore : ISessionStore
{
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly string _filePath;
    private readonly Lock _lock = new();
    private PeerAuthSession? _session;

    public SecureSessionStore(string storageDirectory)
    {
        Directory.CreateDirectory(storageDirectory);
        _filePath = Path.Combine(storageDirectory, "session.dat");
        var saved = ProtectedFile.Read(_filePath);
        try
        {
            _session = saved is null ? null : JsonSerializer.Deserialize<PeerAuthSession>(saved);
        }
        catch (JsonException)
        {
            // JSON that cannot be parsed starts the store signed out instead of failing
            // construction.
            _session = null;
        }
    }

    public void Save(PeerAuthSession session)
    {
        lock (_lock)
        {
            ProtectedFile.Write(_filePath, JsonSerializer.SerializeToUtf8Bytes(session));
            _session = session;
        }
    }

    public string AccessToken()
    {
        lock (_lock) return _session?.AccessToken ?? "";
    }

    public string RefreshToken()
    {
        lock (_lock) return _session?.RefreshToken ?? "";
    }

    public bool ShouldRefreshAccessToken()
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(_session?.AccessToken)) return true;
            // An expiry that does not parse gives false, so no refresh is asked for. A time
            // without an offset is read as UTC. For example, an expiry 30 seconds away is under
            // the one-minute margin and gives true.
            return DateTimeOffset.TryParse(_session.AccessExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiresAt)
                && expiresAt - DateTimeOffset.UtcNow < RefreshMargin;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _session = null;
            File.Delete(_filePath);
        }
    }
}
