/*
 * Runs one background loop that gets a WebSocket ticket through the session manager, connects the
 * signaling client, waits for the connection to drop, and then reconnects. Start and StopAsync
 * share the cancellation source and the loop task. StopAsync cancels the loop, waits for it to
 * end, then closes the signaling client. Failed attempts back off exponentially with jitter, and
 * network-type failures do not count toward the give-up limit. An expired session ends the loop.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Protocol;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace NorneLio.Core.Services;

/// <summary>
/// Keeps the signaling connection alive by issuing a fresh WebSocket ticket for
/// every connection attempt and reconnecting with exponential backoff after a
/// drop or a failed attempt.
/// </summary>
public sealed class PeerConnectionManager : IPeerConnectionManager, IAsyncDisposable
{
    /// <summary>
    /// Backoff base; also the fixed pause after an established connection drops, before
    /// reconnecting.
    /// </summary>
    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);
    private readonly Random _jitter = new();

    /// <summary>
    /// Counted failures that end the loop; the catch below keeps network-type failures from adding
    /// to the count.
    /// </summary>
    const int MaxConsecutiveFailures = 10;

    private IPeerApiClient _api;
    private IPeerSignalingClient _signaling;
    private IPeerSessionManager _session;
    private IIdentityStore _identity;
    private IAppLogger _logger;

    public PeerConnectionManager(IPeerApiClient api, IPeerSignalingClient signaling, IPeerSessionManager sessionManager,
        IIdentityStore identityStore, IAppLogger logger)
    { _api = api; _signaling = signaling; _session = sessionManager;
      _identity = identityStore; _logger = logger; }

    CancellationTokenSource? _cts;
    Task? _loopTask;

    public void Start()
    {
        // Start does nothing while a loop task is stored, even one that has already ended by
        // giving up or by session expiry; only StopAsync clears it so Start can run again.
        if (_loopTask != null) return;
        _logger.Info("Connection", "Starting signaling connection loop.");
        _cts = new CancellationTokenSource();
        // RunAsync is not awaited: it runs on the caller's thread up to its first await, then
        // carries on in the background.
        _loopTask = RunAsync(_cts.Token);
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        if (_loopTask != null)
        {
            // Exceptions from the loop are swallowed so that stopping always goes on to close the
            // signaling client and dispose the token source.
            try { await _loopTask; } catch { }
        }
        await _signaling.CloseAsync();
        _cts?.Dispose();
        _cts = null;
        _loopTask = null;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // attempt sets the backoff length and resets on each successful connect;
        // consecutiveFailures decides when to give up.
        var attempt = 0;

        var consecutiveFailures = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // (Re)issue a ticket for the current access token, refreshing it
                // first if it is near expiry.
                var ticket = await _session.ExecuteAsync(
                    (token, c) => _api.IssueWebSocketTicketAsync(token, c), ct);

                await _signaling.ConnectAsync(_identity.InstallationId, ticket, new PeerCapabilities(), ct);

                // If ConnectAsync returns without an open connection, control falls through to the
                // failure count and backoff below, the same as for a thrown error.
                if (_signaling.IsConnected)
                {
                    // Logs only when at least one failed attempt came before this connect; a
                    // reconnect after a plain drop starts from attempt 0 and logs nothing here.
                    if (attempt > 0)
                        _logger.Info("Connection", "Signaling reconnected.");

                    attempt = 0;
                    consecutiveFailures = 0;

                    await WaitForDisconnectAsync(ct);

                    _logger.Warn("Connection", "Signaling disconnected.");

                    // A fixed short pause after a drop; the continue skips the failure count, so
                    // drops never move the loop toward the give-up limit.
                    try { await Task.Delay(BaseDelay, ct); }
                    catch (OperationCanceledException) { break; }

                    continue;
                }
            }
            catch (SessionExpiredException)
            {
                _logger.Warn("Connection", "Session expired; stopping reconnect loop.");
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Error("Connection",
                    $"Connect attempt failed: {ex.GetType().Name}: {ex.Message}");

                // Network-type failures are decremented first, so the increment below nets to zero
                // (the count never goes under zero); only other errors, and connects that return
                // unconnected, reach the limit.
                if (IsNetworkFailure(ex))
                    consecutiveFailures = Math.Max(0, consecutiveFailures - 1);
            }

            if (++consecutiveFailures >= MaxConsecutiveFailures)
            {
                _logger.Error("Connection", $"Signaling gave up after {consecutiveFailures} consecutive failures. Restart the app or sign in again.");
                return;
            }

            attempt++;

            // Example: attempt 1 waits 1 to 2s, attempt 3 waits 4 to 8s, and attempt 6 onward
            // waits 30 to 60s because of the cap.
            var delay = NextDelay(attempt);
            _logger.Info("Connection", $"Reconnecting in {delay.TotalSeconds:F0}s (attempt {attempt}).");

            try { await Task.Delay(delay, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Resolves when the signaling client raises <c>Disconnected</c> or the
    /// token is cancelled.</summary>
    private async Task WaitForDisconnectAsync(CancellationToken ct)
    {
        // Continuations run asynchronously, so the thread raising Disconnected does not go on to
        // run the reconnect loop itself.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<string> handler = (_, _) => tcs.TrySetResult();
        // The handler is subscribed before IsConnected is checked, so a drop raised between the
        // check and the subscription is still seen.
        _signaling.Disconnected += handler;

        // If it is already disconnected there is nothing to wait for.
        if (!_signaling.IsConnected)
        {
            _signaling.Disconnected -= handler;
            return;
        }

        // Cancellation completes the task as cancelled, so the await throws
        // OperationCanceledException, which RunAsync treats as a stop.
        using (ct.Register(() => tcs.TrySetCanceled(ct)))
        {
            try { await tcs.Task; }
            finally { _signaling.Disconnected -= handler; }
        }
    }

    /// <summary>
    /// Follows the InnerException chain, so a wrapper around, for example, a SocketException also
    /// counts. TaskCanceledException is included, which is what HttpClient throws on a timeout.
    /// </summary>
    private static bool IsNetworkFailure(Exception ex) => ex is HttpRequestException
        || ex is SocketException
        || ex is WebSocketException
        || ex is IOException
        || ex is TimeoutException
        || ex is TaskCanceledException
        || (ex.InnerException != null && IsNetworkFailure(ex.InnerException));

    private TimeSpan NextDelay(int attempt)
    {
        // Exponential backoff capped at MaxDelay, with jitter so devices
        // do not all retry in lockstep.
        var seconds = Math.Min(MaxDelay.TotalSeconds, BaseDelay.TotalSeconds * Math.Pow(2, attempt - 1));
        var jitter = 0.5 + _jitter.NextDouble() * 0.5; // 0.5x .. 1.0x
        return TimeSpan.FromSeconds(seconds * jitter);
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
