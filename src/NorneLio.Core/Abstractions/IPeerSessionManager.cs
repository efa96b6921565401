namespace NorneLio.Core.Abstractions;

/// <summary>
/// Runs API calls with a fresh access token, refreshing it when needed.
/// </summary>
public interface IPeerSessionManager
{
    /// <summary>Raised once when the refresh token is refused and the user must sign in again.</summary>
    event EventHandler? SessionExpired;

    /// <summary>
    /// The call receives the access token as its string argument, plus the cancellation token.
    /// </summary>
    Task<T> ExecuteAsync<T>(Func<string, CancellationToken, Task<T>> call, CancellationToken ct = default);

    Task ExecuteAsync(Func<string, CancellationToken, Task> call, CancellationToken ct = default);
}
