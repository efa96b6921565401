using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// Persistence for the signed-in session's tokens.
/// </summary>
public interface ISessionStore
{
    void Save(PeerAuthSession session);

    /// <summary>The access token, or "" when there is none.</summary>
    string AccessToken();

    /// <summary>The refresh token, or "" when there is none.</summary>
    string RefreshToken();

    /// <summary>True when there is no access token or it expires within a minute.</summary>
    bool ShouldRefreshAccessToken();

    /// <summary>
    /// After Clear there is no access token, so ShouldRefreshAccessToken returns true.
    /// </summary>
    void Clear();
}
