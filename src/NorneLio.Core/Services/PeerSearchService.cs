/*
 * Runs a distributed file-name search over the signaling connection and answers the same search
 * against this device's local roots. SearchAsync sends a search_request with a fresh request id
 * and registers a result list under that id. search_result events for that id are appended to the
 * list. After five seconds, or on caller cancellation, whatever has been gathered is returned with
 * duplicates removed. Incoming search_request events are answered by recursively scanning every
 * local cloud root and sending a search_result back. The constructor subscribes to signaling
 * events, so one instance serves both directions.
 */
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NorneLio.Core.Services;

public sealed class PeerSearchService : IPeerSearchService
{
    private readonly IPeerSignalingClient _signaling;
    private readonly IPersonalCloudManager _localCloud;
    private readonly IPeerApiClient _api;
    private readonly IPeerSessionManager _sessionManager;

    /// <summary>
    /// Maps each in-flight request id to the list being filled for it. Each list is locked while it
    /// is written or copied, because events and the timeout callback can run on other threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<PeerSearchResult>> _pendingSearches
        = new();

    private readonly IAppLogger _logger;

    public PeerSearchService(
        IPeerSignalingClient signaling,
        IPersonalCloudManager localCloud,
        IPeerApiClient api,
        IPeerSessionManager sessionManager,
        IAppLogger logger)
    {
        _signaling = signaling;
        _localCloud = localCloud;
        _api = api;
        _sessionManager = sessionManager;
        _logger = logger;

        _signaling.EventReceived += OnSignalingEvent;
    }

    public async Task<IReadOnlyList<PeerSearchResult>> SearchAsync(string query, CancellationToken ct = default)
    {
        var results = new List<PeerSearchResult>();

        // When signaling is not connected, the result is an empty list rather than an exception.
        // Errors during the distributed search are logged and also give an empty list.
        if (_signaling?.IsConnected == true)
        {
            try
            {
                var signalingResults = await SearchViaSignalingAsync(query, ct);
                results.AddRange(signalingResults);
            }
            catch (Exception ex)
            {
                _logger?.Warn("Search", $"Distributed search failed: {ex.Message}");
            }
        }

        // Keeps the first result for each device id and relative path pair; for example, two
        // replies that both list dev1 with docs/a.txt collapse into one entry.
        return results
            .GroupBy(r => r.DeviceId + ":" + r.Entry.RelativePath)
            .Select(g => g.First())
            .ToList();
    }

    private async Task<IReadOnlyList<PeerSearchResult>> SearchViaSignalingAsync(
        string query,
        CancellationToken ct)
    {
        if (_signaling == null || _api == null || _sessionManager == null)
            return Array.Empty<PeerSearchResult>();

        var requestId =
            $"srch_{Guid.NewGuid():N}";

        var tcs =
            new TaskCompletionSource<IReadOnlyList<PeerSearchResult>>(
                TaskCreationOptions.RunContinuationsAsynchronously);

        // Every device that answers within the wait window adds its results here.
        var gathered = new List<PeerSearchResult>();
        // Registered before sending, so a reply that arrives quickly is not ignored by
        // HandleSearchResult.
        _pendingSearches[requestId] = gathered;

        try
        {
            var payload = new
            {
                request_id = requestId,
                query
            };

            var sent =
                await _signaling.SendAsync(
                    "search_request",
                    payload,
                    ct);

            // A send that reports failure ends the search at once, without waiting.
            if (!sent)
                return Array.Empty<PeerSearchResult>();

            using var timeoutCts =
                new CancellationTokenSource(
                    TimeSpan.FromSeconds(5));

            using var linked =
                CancellationTokenSource.CreateLinkedTokenSource(
                    ct,
                    timeoutCts.Token);

            // The wait always ends through this callback with the results gathered so far, whether
            // the five-second timeout or the caller's token fires. Caller cancellation therefore
            // returns partial results instead of throwing. An already-cancelled token runs the
            // callback immediately on Register.
            using var registration =
                linked.Token.Register(() =>
                {
                    lock (gathered)
                        tcs.TrySetResult(gathered.ToList());
                });

            return await tcs.Task;
        }
        finally
        {
            // Removing the entry means later replies for this id are no longer collected.
            _pendingSearches.TryRemove(requestId, out _);
        }
    }

    private void OnSignalingEvent(object? sender, PeerSignalingEventArgs e)
    {
        if (e.Event == "search_request")
        {
            // Not awaited. The local scan runs synchronously on the thread raising the event,
            // because the handler's first await is the final send.
            _ = HandleSearchRequestAsync(e.Payload);
            return;
        }

        if (e.Event == "search_result")
        {
            HandleSearchResult(e.Payload);
        }
    }

    private async Task HandleSearchRequestAsync(JsonElement payload)
    {
        if (_localCloud == null || _signaling == null) return;

        try
        {
            var requestId = payload.GetProperty("request_id").GetString();
            var query = payload.GetProperty("query").GetString();

            // Missing sender fields default to 0 and null. A user id that is present but not
            // numeric throws, and through the catch below no reply is sent.
            long senderUserId = 0;
            if (payload.TryGetProperty("sender_user_id", out var userIdProp))
                senderUserId = userIdProp.GetInt64();

            // Include the sender's device id so the result can be routed directly.
            string? senderDeviceId = null;
            if (payload.TryGetProperty("sender_device_id", out var deviceIdProp))
                senderDeviceId = deviceIdProp.GetString();

            var localResults = new List<NorneLio.Core.Protocol.SearchResultWire>();

            // Every root is scanned into one shared list; the wire results carry an empty device
            // id and name.
            foreach (var root in _localCloud.GetRoots())
            {
                SearchDirectory(root.RootId, root.LocalPath, "", query!, localResults);
            }

            var responsePayload = new
            {
                sender_user_id = senderUserId,
                sender_device_id = senderDeviceId,
                request_id = requestId,
                results = localResults
            };

            await _signaling.SendAsync("search_result", responsePayload);
        }
        catch { }
    }

    /// <summary>
    /// Depth-first scan: a directory's files first, then each subdirectory, checked as a match and
    /// then searched. Relative paths use forward slashes; for example, a match on a.txt inside
    /// subfolder x of a root becomes x/a.txt. An error abandons the rest of the directory it occurs
    /// in, but the parent's remaining entries are still scanned, because each recursive call has
    /// its own catch.
    /// </summary>
    private void SearchDirectory(string rootId, string absolutePath, string relativePath, string query,
        List<NorneLio.Core.Protocol.SearchResultWire> results)
    {
        try
        {
            foreach (var f in System.IO.Directory.EnumerateFiles(absolutePath))
            {
                var name = System.IO.Path.GetFileName(f);
                // Case-insensitive substring match on the name only; an empty query matches every
                // entry.
                if (name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    var info = new System.IO.FileInfo(f);
                    var rPath = string.IsNullOrEmpty(relativePath) ? name : relativePath + "/" + name;
                    results.Add(new NorneLio.Core.Protocol.SearchResultWire { DeviceId = "", DeviceName = "", RootId = rootId, Name = name, RelativePath = rPath, IsDirectory = false, Size = info.Length, ModifiedAt = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds() });
                }
            }

            foreach (var d in System.IO.Directory.EnumerateDirectories(absolutePath))
            {
                var name = System.IO.Path.GetFileName(d);
                var rPath = string.IsNullOrEmpty(relativePath) ? name : relativePath + "/" + name;
                if (name.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(new NorneLio.Core.Protocol.SearchResultWire { DeviceId = "", DeviceName = "", RootId = rootId, Name = name, RelativePath = rPath, IsDirectory = true, Size = 0, ModifiedAt = new DateTimeOffset(System.IO.Directory.GetLastWriteTimeUtc(d)).ToUnixTimeSeconds() });
                }
                // Recurses into every subdirectory, whether or not its name matched.
                SearchDirectory(rootId, d, rPath, query, results);
            }
        }
        catch { }
    }

    private void HandleSearchResult(JsonElement payload)
    {
        try
        {
            var requestId = payload.GetProperty("request_id").GetString();
            // Replies for unknown or already finished request ids are dropped.
            if (requestId == null || !_pendingSearches.TryGetValue(requestId, out var gathered))
            {
                return;
            }

            var results = new List<PeerSearchResult>();
            if (payload.TryGetProperty("results", out var array) && array.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in array.EnumerateArray())
                {
                    // device_id, device_name, is_directory, size and modified_at are optional,
                    // defaulting to empty, false, 0 or MinValue. root_id, name and relative_path
                    // are required, and a missing one throws, which drops the whole reply,
                    // including elements already parsed.
                    results.Add(new PeerSearchResult
                    {
                        DeviceId = el.TryGetProperty("device_id", out var di) ? di.GetString() ?? "" : "",
                        DeviceName = el.TryGetProperty("device_name", out var dn) ? dn.GetString() ?? "" : "",
                        RootId = el.GetProperty("root_id").GetString() ?? "",
                        Entry = new CloudEntry
                        {
                            Name = el.GetProperty("name").GetString() ?? "",
                            RelativePath = el.GetProperty("relative_path").GetString() ?? "",
                            IsDirectory = el.TryGetProperty("is_directory", out var id) && id.GetBoolean(),
                            Size = el.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
                            ModifiedAt = el.TryGetProperty("modified_at", out var ma) ? DateTimeOffset.FromUnixTimeSeconds(ma.GetInt64()) : DateTimeOffset.MinValue
                        }
                    });
                }
            }

            // The reply is parsed first and then appended in one locked step, so it is added whole
            // or not at all, and the timeout callback never copies a half-written list.
            lock (gathered)
                gathered.AddRange(results);
        }
        catch { }
    }
}
