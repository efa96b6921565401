/*
 * Wraps authenticated API calls so each one gets a current access token, refreshing it when the
 * store says it is due and retrying a call once after a 401. A one-slot semaphore serialises
 * refreshes, and a refresh that finds another caller has already refreshed reuses that token. When
 * no refresh is possible, the refresh is rejected, or a refreshed token is still rejected, the
 * store is cleared, SessionExpired is raised once and SessionExpiredException is thrown.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorneLio.Core.Services;

/// <summary>
/// Keeps the access token fresh transparently and marks the session as
/// expired when the refresh token is no longer accepted.
/// </summary>
public sealed class PeerSessionManager : IPeerSessionManager
{
    private readonly IPeerApiClient _api;
    private readonly ISessionStore _store;
    private readonly IAppLogger _logger;
    private readonly SemaphoreSlim _refreshGate;
    /// <summary>
    /// 1 once the session has expired, 0 otherwise; it makes Expire act only once until a
    /// successful refresh resets it.
    /// </summary>
    private int _expired;

    public PeerSessionManager(IPeerApiClient api, ISessionStore sessionStore, IAppLogger logger)
    { _api = api; _store = sessionStore; _logger = logger; _refreshGate = new SemaphoreSlim(1, 1); }

    public event EventHandler? SessionExpired;

    public async Task<T> ExecuteAsync<T>(Func<string, CancellationToken, Task<T>> call, CancellationToken ct = default)
    {
        var token = await GetTokenAsync(ct);

        try
        {
            // Only a 401 falls through to the refresh below; any other error propagates unchanged.
            return await call(token, ct);
        }
        catch (PeerApiException ex) when (ex.HttpStatusCode == 401)
        {
        }

        // The token may have raced with another caller; refresh once and retry.
        var refreshed = await RefreshAsync(ct, token);

        try
        {
            // The rejected token was passed to RefreshAsync, so this retry never reuses the token
            // that just failed.
            return await call(refreshed, ct);
        }
        catch (PeerApiException ex) when (ex.HttpStatusCode == 401)
        {
            _logger.Warn("Session", "Access token was rejected after refresh; signing out.");
            Expire();
            throw new SessionExpiredException();
        }
    }

    /// <summary>
    /// Adapts a call with no result to the generic overload, with null as a placeholder result.
    /// </summary>
    public Task ExecuteAsync(Func<string, CancellationToken, Task> call, CancellationToken ct = default)
        => ExecuteAsync<object?>(async (token, c) =>
        {
            await call(token, c);
            return null;
        }, ct);

    private async Task<string> GetTokenAsync(CancellationToken ct)
    {
        // An empty stored token is treated the same as one that needs refreshing.
        if (!_store.ShouldRefreshAccessToken())
        {
            var current = _store.AccessToken();
            if (current.Length > 0)
                return current;
        }

        return await RefreshAsync(ct);
    }

    private async Task<string> RefreshAsync(CancellationToken ct, string? rejectedAccessToken = null)
    {
        await _refreshGate.WaitAsync(ct);

        try
        {
            // Another caller may have refreshed while we waited for the gate.
            // This matters for refresh-token rotation: using an already-consumed
            // refresh token here would make the server treat it as replay.
            if (!_store.ShouldRefreshAccessToken())
            {
                var current = _store.AccessToken();

                // Comparing against the rejected token stops a 401 retry from getting back the
                // exact token that just failed.
                if (current.Length > 0 && !string.Equals(current, rejectedAccessToken, StringComparison.Ordinal))
                    return current;
            }

            var refreshToken = _store.RefreshToken();

            if (refreshToken.Length == 0)
            {
                _logger.Warn("Session", "No refresh token available; signing out.");
                Expire();
                throw new SessionExpiredException();
            }

            try
            {
                var session = await _api.RefreshAsync(refreshToken, ct);
                _store.Save(session);
                // Clears the expired flag so that a later expiry raises the event again.
                Volatile.Write(ref _expired, 0);
                _logger.Info("Session", "Access token refreshed.");
                return session.AccessToken;
            }
            catch (PeerApiException ex) when (ex.HttpStatusCode is null or < 500)
            {
                // Only a 4xx status or no status ends the session here; 5xx errors and other
                // exceptions leave the session intact and propagate to the caller.
                _logger.Warn("Session", $"Refresh rejected ({ex.HttpStatusCode}); signing out.");
                Expire();
                throw new SessionExpiredException();
            }
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    private void Expire()
    {
        // When several callers hit expiry together, the store is cleared and the event raised only
        // once.
        if (Interlocked.Exchange(ref _expired, 1) != 0)
            return;

        _store.Clear();
        SessionExpired?.Invoke(this, EventArgs.Empty);
    }
}
