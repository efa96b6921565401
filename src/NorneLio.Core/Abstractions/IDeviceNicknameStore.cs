namespace NorneLio.Core.Abstractions;

/// <summary>
/// Optional local per-device nicknames, kept only on this computer.
/// </summary>
public interface IDeviceNicknameStore
{
    /// <summary>The stored nickname, or null when none is set.</summary>
    string? Get(string deviceId);

    /// <summary>
    /// Accepts null, matching the null Get returns when no nickname is set.
    /// </summary>
    void Set(string deviceId, string? nickname);
}
