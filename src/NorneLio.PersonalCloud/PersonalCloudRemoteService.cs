using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace NorneLio.PersonalCloud;

/// <summary>
/// Serves the Personal Cloud to signed-in devices, including devices that are not on the same
/// network. Because every direction between two devices is possible, this is a client capability
/// and a host capability at the same time.
///
/// The channel is the existing signalling hub: requests and replies are small control messages,
/// and the file bytes move over the ordinary peer transfer.
///
/// This means a phone browses a trusted desktop's cloud exactly like it browses its own folder.
/// </summary>
public sealed class PersonalCloudRemoteService : IPersonalCloudRemoteService, IAsyncDisposable
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    internal const string DeviceMarkerFile = ".taltaren-device";

    // Backup offers are handled concurrently; one at a time picks and creates its device folder.
    private static readonly Lock BackupFolderGate = new();

    private readonly IPeerSignalingClient _signaling;
    private readonly IPeerApiClient _api;
    private readonly IPeerSessionManager _sessionManager;
    private readonly IPersonalCloudManager _localCloud;
    private readonly IPeerTransferManager _transferManager;
    private readonly IAppSettingsStore _settingsStore;
    private readonly IAppLogger _logger;

    private readonly ConcurrentDictionary<string, TaskCompletionSource<CloudOpResult>> _pending = new();

    // Downloads this device has asked for and not yet received, keyed by device, root and path.
    private readonly ConcurrentDictionary<string, int> _expectedDownloads = new();

    public PersonalCloudRemoteService(
        IPeerSignalingClient signaling,
        IPeerApiClient api,
        IPeerSessionManager sessionManager,
        IPersonalCloudManager localCloud,
        IPeerTransferManager transferManager,
        IAppSettingsStore settingsStore,
        IAppLogger logger)
    {
        _signaling = signaling;
        _api = api;
        _sessionManager = sessionManager;
        _localCloud = localCloud;
        _transferManager = transferManager;
        _settingsStore = settingsStore;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        // When disabled, no handlers are attached. Peer requests then get no reply, and their
        // senders time out. Cloud-tagged transfers are also not auto-handled here.
        if (!_settingsStore.Get().PersonalCloudEnabled)
        {
            _logger.Info("PersonalCloud", "PersonalCloud is disabled in settings; remote service not started.");
            return Task.CompletedTask;
        }

        _signaling.EventReceived += OnSignalingEvent;
        _transferManager.IncomingTransferOffered += OnIncomingTransferOffered;
        _logger.Info("PersonalCloud", "Remote service started.");
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _signaling.EventReceived -= OnSignalingEvent;
        _transferManager.IncomingTransferOffered -= OnIncomingTransferOffered;

        // Callers still awaiting a reply receive a cancellation instead of waiting for the
        // timeout.
        foreach (var pending in _pending.Values)
        {
            pending.TrySetCanceled();
        }
        _pending.Clear();
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // StopAsync completes synchronously, so discarding its task loses no work or exception.
        _ = StopAsync();
        return ValueTask.CompletedTask;
    }

    // ------------------------------------------------------------------
    // Client side: ask another device to do something and await the answer
    // ------------------------------------------------------------------

    public async Task<IReadOnlyList<CloudRootSummary>> ListRootsRemoteAsync(long targetUserId, string targetDeviceId, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_roots",
            new { target_user_id = targetUserId, target_device_id = targetDeviceId, request_id = requestId },
            ct);
        if (!result.Ok)
        {
            throw new IOException(result.Error ?? "fs_roots failed.");
        }
        // A reply without roots gives an empty list.
        return (result.Roots ?? [])
            .Select(r => new CloudRootSummary { RootId = r.RootId, DisplayName = r.DisplayName })
            .ToList();
    }

    public async Task<IReadOnlyList<CloudEntry>> ListRemoteAsync(
        long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_list",
            new
            {
                target_user_id = targetUserId,
                target_device_id = targetDeviceId,
                request_id = requestId,
                root_id = rootId,
                path
            },
            ct);
        if (!result.Ok)
        {
            throw new IOException(result.Error ?? "fs_list failed.");
        }
        return (result.Entries ?? []).Select(FromWire).ToList();
    }

    public async Task<CloudEntry?> StatRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_stat",
            new { target_user_id = targetUserId, target_device_id = targetDeviceId, request_id = requestId, root_id = rootId, path },
            ct);
        if (!result.Ok) throw new IOException(result.Error ?? "fs_stat failed.");
        return result.Entry is null ? null : FromWire(result.Entry);
    }

    public async Task CreateFolderRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, string name, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_mkdir",
            new { target_user_id = targetUserId, target_device_id = targetDeviceId, request_id = requestId, root_id = rootId, path, name },
            ct);
        if (!result.Ok) throw new IOException(result.Error ?? "fs_mkdir failed.");
    }

    public async Task RenameRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, string newName, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_rename",
            new { target_user_id = targetUserId, target_device_id = targetDeviceId, request_id = requestId, root_id = rootId, path, new_name = newName },
            ct);
        if (!result.Ok) throw new IOException(result.Error ?? "fs_rename failed.");
    }

    public async Task MoveRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string sourcePath, string destinationPath, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_move",
            new
            {
                target_user_id = targetUserId,
                target_device_id = targetDeviceId,
                request_id = requestId,
                root_id = rootId,
                source_path = sourcePath,
                destination_path = destinationPath
            },
            ct);
        if (!result.Ok) throw new IOException(result.Error ?? "fs_move failed.");
    }

    public async Task CopyRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string sourcePath, string destinationPath, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_copy",
            new
            {
                target_user_id = targetUserId,
                target_device_id = targetDeviceId,
                request_id = requestId,
                root_id = rootId,
                source_path = sourcePath,
                destination_path = destinationPath
            },
            ct);
        if (!result.Ok) throw new IOException(result.Error ?? "fs_copy failed.");
    }

    public async Task DeleteRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var result = await AwaitResultAsync(requestId,
            "fs_delete",
            new { target_user_id = targetUserId, target_device_id = targetDeviceId, request_id = requestId, root_id = rootId, path },
            ct);
        if (!result.Ok) throw new IOException(result.Error ?? "fs_delete failed.");
    }

    /// <summary>
    /// Asks the owning device to send this file to us. Download is requested, not performed
    /// here, because the owner must initiate the transfer for the file to reach this device —
    /// and because the owner is the one who decides whether we are allowed to read it at all.
    /// </summary>
    public async Task RequestDownloadAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        var downloadKey = DownloadKey(targetDeviceId, rootId, path);
        // This is a count rather than a flag so that overlapping requests for the same file each
        // admit exactly one incoming transfer. It is registered before the request goes out
        // because the owner may start sending before its reply arrives here.
        _expectedDownloads.AddOrUpdate(downloadKey, 1, (_, n) => n + 1);
        CloudOpResult result;
        try
        {
            result = await AwaitResultAsync(requestId,
                "fs_download_request",
                new { target_user_id = targetUserId, target_device_id = targetDeviceId, request_id = requestId, root_id = rootId, path },
                ct);
        }
        catch
        {
            // If the request fails, is cancelled or times out, its slot is given back. Otherwise a
            // later unrequested transfer with the same key would be accepted silently.
            TryTakeExpectedDownload(downloadKey);
            throw;
        }
        if (!result.Ok)
        {
            TryTakeExpectedDownload(downloadKey);
            throw new IOException(result.Error ?? "fs_download_request denied.");
        }
    }

    /// <summary>
    /// Newlines separate the parts, so device "d1", root "r", path "a/b.txt" becomes
    /// "d1\nr\na/b.txt". A null path is keyed like an empty one, matching ReadPath on the host
    /// side.
    /// </summary>
    private static string DownloadKey(string? deviceId, string? rootId, string? path) =>
        $"{deviceId}\n{rootId}\n{path ?? ""}";

    private bool TryTakeExpectedDownload(string key)
    {
        // Outstanding requests for one key are counted, and this takes one of them with
        // compare-and-swap. If another thread changes the count between the read and the write,
        // the loop reads it again. It returns false only when the key is absent. For example, two
        // requests for the same file make the count 2: the first matching transfer lowers it to 1,
        // and the second removes the key.
        while (_expectedDownloads.TryGetValue(key, out var n))
        {
            if (n <= 1)
            {
                // This removes the key only if it still holds n. If a concurrent request raised
                // the count in the meantime, the removal fails and the loop retries, so that
                // request's slot is not lost.
                if (_expectedDownloads.TryRemove(new KeyValuePair<string, int>(key, n))) return true;
            }
            else if (_expectedDownloads.TryUpdate(key, n - 1, n))
            {
                return true;
            }
        }
        return false;
    }

    public async Task RequestUploadAsync(long targetUserId, string targetDeviceId, string targetDeviceName, string rootId, string destinationPath, string localFilePath, CancellationToken ct = default)
    {
        var requestId = NewRequestId();
        // FileInfo.Length throws if the local file is missing, before any request is sent.
        var file = new FileInfo(localFilePath);
        var result = await AwaitResultAsync(requestId,
            "fs_upload_request",
            new
            {
                target_user_id = targetUserId,
                target_device_id = targetDeviceId,
                request_id = requestId,
                root_id = rootId,
                destination_path = destinationPath,
                file_name = file.Name,
                file_size = file.Length
            },
            ct);
        if (!result.Ok) throw new IOException(result.Error ?? "fs_upload_request denied.");

        // The file is sent only after the owner has approved the upload.
        await _transferManager.SendFilesAsync(
            targetUserId,
            targetDeviceId,
            targetDeviceName,
            [localFilePath],
            new PersonalCloudTransferTag { RootId = rootId, RelativePath = destinationPath, Mode = PersonalCloudTransferMode.Upload },
            cancellationToken: ct);
    }

    private void OnSignalingEvent(object? sender, PeerSignalingEventArgs e)
    {
        // Each event is handled in the background. HandleSignalingEventAsync catches everything,
        // so the discarded task never faults.
        _ = HandleSignalingEventAsync(e);
    }

    private async Task HandleSignalingEventAsync(PeerSignalingEventArgs e)
    {
        try
        {
            switch (e.Event)
            {
                case "fs_roots":
                    await HandleRootsAsync(e.Payload);
                    break;
                case "fs_list":
                    await HandleListAsync(e.Payload);
                    break;
                case "fs_stat":
                    await HandleStatAsync(e.Payload);
                    break;
                case "fs_mkdir":
                    await HandleMkdirAsync(e.Payload);
                    break;
                case "fs_rename":
                    await HandleRenameAsync(e.Payload);
                    break;
                case "fs_move":
                    await HandleMoveAsync(e.Payload);
                    break;
                case "fs_copy":
                    await HandleCopyAsync(e.Payload);
                    break;
                case "fs_delete":
                    await HandleDeleteAsync(e.Payload);
                    break;
                case "fs_download_request":
                    await HandleDownloadRequestAsync(e.Payload);
                    break;
                case "fs_upload_request":
                    await HandleUploadRequestAsync(e.Payload);
                    break;
                case "fs_roots_result":
                case "fs_list_result":
                case "fs_stat_result":
                case "fs_mkdir_result":
                case "fs_rename_result":
                case "fs_move_result":
                case "fs_copy_result":
                case "fs_delete_result":
                case "fs_download_result":
                case "fs_upload_result":
                    CompletePending(e.Payload);
                    break;
            }
        }
        catch
        {
            // A malformed request from a peer must not take the client down.
        }
    }

    private void CompletePending(JsonElement payload)
    {
        var result = JsonSerializer.Deserialize<CloudOpResult>(payload);
        // TryRemove lets only one reply complete a request. Replies with an unknown or expired id
        // are ignored.
        if (result is not null && _pending.TryRemove(result.RequestId, out var tcs))
        {
            tcs.TrySetResult(result);
        }
    }

    // ------------------------------------------------------------------
    // Host side: answer a request coming from another device
    // ------------------------------------------------------------------

    private async Task HandleRootsAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        // Listing what is *in* the cloud is "browse".
        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanBrowse))
        {
            await ReplyAsync("fs_roots_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            var roots = _localCloud.GetRoots()
                .Select(r => new CloudRootWire { RootId = r.RootId, DisplayName = r.DisplayName })
                .ToList();
            await ReplyAsync("fs_roots_result", ctx, ok: true, roots: roots);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_roots_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleListAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        // A missing root_id throws before the permission check and sends no reply, as with
        // ReadContext.
        var rootId = payload.GetProperty("root_id").GetString()!;
        var path = ReadPath(payload);

        // The backup root is served by the protected backup store, not the general
        // cloud content path, and is gated by its own permission.
        if (rootId == "_backup")
        {
            if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanBackup))
            {
                await ReplyAsync("fs_list_result", ctx, ok: false, error: "Permission denied.");
                return;
            }
            try
            {
                // An empty path lists the sender's own snapshot and device folders as directories,
                // with the name as the path. Otherwise it lists entries inside that path.
                var backupFolder = BackupStore.RootFolder(_settingsStore.Get().BackupFolder);
                // Each authorized device has its own backup area, so a sender can never see —
                // and therefore never delete or overwrite — another device's backup.
                IReadOnlyList<CloudEntryWire> entries = string.IsNullOrEmpty(path)
                    ? BackupStore.List(backupFolder, ctx.SenderDeviceId)
                        .Select(s => new CloudEntryWire
                        {
                            Name = s.Name,
                            RelativePath = s.Name,
                            IsDirectory = true,
                            Size = s.SizeBytes,
                            ModifiedAt = s.ModifiedUnixSeconds
                        })
                        .ToList()
                    : BackupStore.ListEntries(backupFolder, ctx.SenderDeviceId, path)
                        .Select(e => new CloudEntryWire
                        {
                            Name = e.Name,
                            RelativePath = e.RelativePath,
                            IsDirectory = e.IsDirectory,
                            Size = e.SizeBytes,
                            ModifiedAt = e.ModifiedUnixSeconds
                        })
                        .ToList();
                await ReplyAsync("fs_list_result", ctx, ok: true, entries: entries);
            }
            catch (Exception ex)
            {
                await ReplyAsync("fs_list_result", ctx, ok: false, error: ex.Message);
            }
            return;
        }

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanBrowse))
        {
            await ReplyAsync("fs_list_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            var entries = _localCloud.ListEntries(rootId, path)
                .Select(ToWire)
                .ToList();
            await ReplyAsync("fs_list_result", ctx, ok: true, entries: entries);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_list_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleStatAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var path = ReadPath(payload);

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanBrowse))
        {
            await ReplyAsync("fs_stat_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            var entry = _localCloud.GetEntry(rootId, path);
            // A missing entry is still ok=true with a null entry, which the client returns as
            // null.
            await ReplyAsync("fs_stat_result", ctx, ok: true, entry: entry is null ? null : ToWire(entry));
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_stat_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleMkdirAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var path = ReadPath(payload);
        var name = payload.GetProperty("name").GetString()!;

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanRemoteManage))
        {
            await ReplyAsync("fs_mkdir_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            _localCloud.CreateFolder(rootId, path, name);
            // The audit line is written only after the operation succeeds.
            AuditLog("mkdir", ctx, rootId, $"{path}/{name}");
            await ReplyAsync("fs_mkdir_result", ctx, ok: true);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_mkdir_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleRenameAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var path = ReadPath(payload);
        var newName = payload.GetProperty("new_name").GetString()!;

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanRemoteManage))
        {
            await ReplyAsync("fs_rename_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            _localCloud.Rename(rootId, path, newName);
            AuditLog("rename", ctx, rootId, $"{path} -> {newName}");
            await ReplyAsync("fs_rename_result", ctx, ok: true);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_rename_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleMoveAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var source = payload.GetProperty("source_path").GetString()!;
        var destination = payload.GetProperty("destination_path").GetString()!;

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanRemoteManage))
        {
            await ReplyAsync("fs_move_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            _localCloud.Move(rootId, source, destination);
            AuditLog("move", ctx, rootId, $"{source} -> {destination}");
            await ReplyAsync("fs_move_result", ctx, ok: true);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_move_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleCopyAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var source = payload.GetProperty("source_path").GetString()!;
        var destination = payload.GetProperty("destination_path").GetString()!;

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanRemoteManage))
        {
            await ReplyAsync("fs_copy_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            _localCloud.Copy(rootId, source, destination);
            AuditLog("copy", ctx, rootId, $"{source} -> {destination}");
            await ReplyAsync("fs_copy_result", ctx, ok: true);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_copy_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleDeleteAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var path = ReadPath(payload);

        if (rootId == "_backup")
        {
            // Deleting from the backup is gated by the backup permission, not by the
            // general remote-management permission.
            if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanBackup))
            {
                await ReplyAsync("fs_delete_result", ctx, ok: false, error: "Permission denied.");
                return;
            }
            try
            {
                // Scoped to the sender's own device folder — one device can never erase
                // another device's snapshots.
                BackupStore.Delete(BackupStore.RootFolder(_settingsStore.Get().BackupFolder), ctx.SenderDeviceId, path);
                AuditLog("delete-backup", ctx, rootId, path);
                await ReplyAsync("fs_delete_result", ctx, ok: true);
            }
            catch (Exception ex)
            {
                await ReplyAsync("fs_delete_result", ctx, ok: false, error: ex.Message);
            }
            return;
        }

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanRemoteManage))
        {
            await ReplyAsync("fs_delete_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            _localCloud.Delete(rootId, path);
            AuditLog("delete", ctx, rootId, path);
            await ReplyAsync("fs_delete_result", ctx, ok: true);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_delete_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleDownloadRequestAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var path = ReadPath(payload);

        // Downloading is gated by browse, not upload or manage.
        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanBrowse))
        {
            await ReplyAsync("fs_download_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            var absolute = _localCloud.ResolvePath(rootId, path);
            // This only checks that a file exists; a directory path also gets "File not found".
            if (!File.Exists(absolute))
            {
                await ReplyAsync("fs_download_result", ctx, ok: false, error: "File not found.");
                return;
            }

            var senderName = await ResolveDeviceNameAsync(ctx.SenderDeviceId);
            await _transferManager.SendFilesAsync(
                ctx.SenderUserId,
                ctx.SenderDeviceId,
                senderName,
                [absolute],
                new PersonalCloudTransferTag { RootId = rootId, RelativePath = path, Mode = PersonalCloudTransferMode.Download });

            await ReplyAsync("fs_download_result", ctx, ok: true);
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_download_result", ctx, ok: false, error: ex.Message);
        }
    }

    private async Task HandleUploadRequestAsync(JsonElement payload)
    {
        var ctx = ReadContext(payload);
        var rootId = payload.GetProperty("root_id").GetString()!;
        var path = payload.GetProperty("destination_path").GetString()!;

        if (!await IsPermittedAsync(ctx.SenderDeviceId, d => d.CanUpload))
        {
            await ReplyAsync("fs_upload_result", ctx, ok: false, error: "Permission denied.");
            return;
        }
        try
        {
            var destinationFolder = _localCloud.ResolvePath(rootId, ParentOf(path));
            if (!Directory.Exists(destinationFolder))
            {
                await ReplyAsync("fs_upload_result", ctx, ok: false, error: "Destination folder does not exist.");
                return;
            }
            // This only confirms the parent folder exists. The write itself is checked again when
            // the tagged transfer arrives.
            await ReplyAsync("fs_upload_result", ctx, ok: true);
            // The file itself arrives over the normal transfer channel, tagged so we can
            // route it to the cloud folder below instead of showing a user prompt.
        }
        catch (Exception ex)
        {
            await ReplyAsync("fs_upload_result", ctx, ok: false, error: ex.Message);
        }
    }

    private void OnIncomingTransferOffered(object? sender, IncomingTransferEventArgs e)
    {
        var tag = e.Job.PersonalCloud;
        if (tag is null)
        {
            return;
        }

        // Handled in the background.
        _ = HandleCloudIncomingAsync(e.Job, tag);
    }

    private async Task HandleCloudIncomingAsync(TransferJob job, PersonalCloudTransferTag tag)
    {
        try
        {
            if (tag.Mode == PersonalCloudTransferMode.Upload)
            {
                // Someone is uploading INTO this cloud, which is a write. Re-verify the live
                // permission rather than trusting the earlier answer.
                if (!await IsPermittedAsync(job.PeerDeviceId, d => d.CanUpload))
                {
                    _logger.Warn("PersonalCloud", $"Rejecting upload {job.TransferId}: sender lacks upload permission.");
                    await _transferManager.RejectAsync(job.TransferId);
                    return;
                }

                string destinationFolder;
                try
                {
                    // The tag names the file, so its parent folder is resolved. A path ResolvePath
                    // refuses becomes a rejection.
                    destinationFolder = _localCloud.ResolvePath(tag.RootId!, ParentOf(tag.RelativePath!));
                }
                catch (Exception pathEx)
                {
                    _logger.Warn("PersonalCloud", $"Rejecting upload {job.TransferId}: {pathEx.Message}");
                    await _transferManager.RejectAsync(job.TransferId);
                    return;
                }
                if (!Directory.Exists(destinationFolder))
                {
                    await _transferManager.RejectAsync(job.TransferId);
                    return;
                }

                await _transferManager.AcceptAsync(job.TransferId, destinationFolder);
            }
            else if (tag.Mode == PersonalCloudTransferMode.Backup)
            {
                // A backup is written into this device, so the same rule applies: only
                // what was granted, and only at the moment it is received.
                if (!await IsPermittedAsync(job.PeerDeviceId, d => d.CanBackup))
                {
                    _logger.Warn("PersonalCloud", $"Rejecting backup {job.TransferId}: sender lacks backup permission.");
                    await _transferManager.RejectAsync(job.TransferId);
                    return;
                }

                string destinationFile;
                try
                {
                    // Resolved to "<backup>/<device>/<relative path>" and checked to stay
                    // inside that same device's folder, so a sender can never escape it.
                    destinationFile = ResolveBackupDestination(
                        _settingsStore.Get().BackupFolder,
                        job.PeerDeviceId,
                        job.PeerDeviceName,
                        tag.BackupSession,
                        tag.RelativePath!);
                }
                catch (Exception pathEx)
                {
                    _logger.Warn("PersonalCloud", $"Rejecting backup {job.TransferId}: {pathEx.Message}");
                    await _transferManager.RejectAsync(job.TransferId);
                    return;
                }

                // Hand the transfer the parent directory and let it apply the file name the
                // sender chose.
                var backupParent = Path.GetDirectoryName(destinationFile)!;
                // This is a no-op when the folder already exists.
                Directory.CreateDirectory(backupParent);

                // A resumed transfer (TransferredBytes > 0) continues the partial file, so the
                // existing copy must be kept. At a fresh offset an existing copy is replaced first.
                if (job.TransferredBytes == 0 && File.Exists(destinationFile))
                {
                    try
                    {
                        File.Delete(destinationFile);
                    }
                    catch (Exception replaceEx)
                    {
                        _logger.Warn("PersonalCloud", $"Rejecting backup {job.TransferId}: cannot replace the existing copy ({replaceEx.Message}).");
                        await _transferManager.RejectAsync(job.TransferId);
                        return;
                    }
                }

                await _transferManager.AcceptAsync(job.TransferId, backupParent);
            }
            else
            {
                // Downloads are accepted silently too — it is also a user's own request,
                // brokered through the peer channel. Only a file this device actually asked
                // that device for is taken in this way.
                if (!TryTakeExpectedDownload(DownloadKey(job.PeerDeviceId, tag.RootId, tag.RelativePath)))
                {
                    _logger.Warn("PersonalCloud", $"Rejecting download {job.TransferId}: no matching download request.");
                    await _transferManager.RejectAsync(job.TransferId);
                    return;
                }

                var destination = _settingsStore.Get().ReceiveFolder;
                if (string.IsNullOrEmpty(destination))
                {
                    // With no receive folder configured, downloads go to the user profile's
                    // Downloads folder.
                    destination = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                }

                await _transferManager.AcceptAsync(job.TransferId, destination);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("PersonalCloud", $"Failed to auto-handle cloud transfer {job.TransferId}: {ex.Message}");
            // Any unexpected failure rejects the transfer. A failure inside RejectAsync itself is
            // not caught and ends the background task.
            await _transferManager.RejectAsync(job.TransferId);
        }
    }

    // ------------------------------------------------------------------
    // Plumbing
    // ------------------------------------------------------------------

    private static RequestContext ReadContext(JsonElement payload)
    {
        // A missing request_id or sender_user_id throws here. The handler's catch swallows it and
        // no reply is sent, so the requester waits out its timeout. A missing sender_device_id
        // becomes null, which every permission check refuses.
        return new RequestContext(
            RequestId: payload.GetProperty("request_id").GetString()!,
            SenderUserId: payload.GetProperty("sender_user_id").GetInt64(),
            SenderDeviceId: payload.TryGetProperty("sender_device_id", out var d) ? d.GetString() : null);
    }

    private readonly record struct RequestContext(string RequestId, long SenderUserId, string? SenderDeviceId);

    private static string ReadPath(JsonElement payload)
    {
        // A missing or null path means the root, "".
        return payload.TryGetProperty("path", out var p) ? (p.GetString() ?? "") : "";
    }

    private async Task<bool> ReplyAsync(
        string resultEvent,
        RequestContext ctx,
        bool ok,
        string? error = null,
        IReadOnlyList<CloudEntryWire>? entries = null,
        CloudEntryWire? entry = null,
        IReadOnlyList<CloudRootWire>? roots = null)
    {
        _logger.Info("PersonalCloud",
            $"Replying to {ctx.SenderDeviceId} for {ctx.RequestId}: {resultEvent} ok={ok}"
            + (error is null ? "" : $" error='{error}'"));
        return await _signaling.SendAsync(resultEvent, new
        {
            target_user_id = ctx.SenderUserId,
            target_device_id = ctx.SenderDeviceId,
            request_id = ctx.RequestId,
            ok,
            error,
            entries,
            entry,
            roots
        });
    }

    private async Task<CloudOpResult> AwaitResultAsync(string requestId, string eventName, object payload, CancellationToken ct)
    {
        // Continuations run asynchronously, so TrySetResult in CompletePending does not run the
        // requester's code on the signalling event thread.
        var tcs = new TaskCompletionSource<CloudOpResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before sending, because a reply can arrive before SendAsync
        // returns. A repeated request id would replace the earlier waiter.
        _pending[requestId] = tcs;
        try
        {
            var sent = await _signaling.SendAsync(eventName, payload, ct);
            if (!sent)
            {
                throw new IOException("Not connected to the Peer signaling channel.");
            }

            // The 20-second timeout starts only after the send succeeds. Timeout and caller
            // cancellation both surface as a cancelled task.
            using var timeout = new CancellationTokenSource(RequestTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            using var registration = linked.Token.Register(() => tcs.TrySetCanceled(linked.Token));

            return await tcs.Task;
        }
        finally
        {
            // The entry is removed on every outcome. A reply that arrives afterwards finds nothing
            // and is dropped.
            _pending.TryRemove(requestId, out _);
        }
    }

    /// <summary>
    /// How long a permission/trust result may be reused before we re-fetch, so that a burst of
    /// cloud requests does not trigger an API round-trip for each one. Trusted-device state
    /// changes rarely, so a short TTL keeps it current.
    /// </summary>
    private static readonly TimeSpan TrustedDevicesCacheTtl = TimeSpan.FromSeconds(5);

    /// <summary>
    /// This serialises refreshes of the trusted-device list.
    /// </summary>
    private readonly SemaphoreSlim _trustedDevicesGate = new(1, 1);
    private IReadOnlyList<PeerDevice>? _trustedDevicesCache;
    private DateTime _trustedDevicesCachedAtUtc = DateTime.MinValue;

    private async Task<IReadOnlyList<PeerDevice>> GetTrustedDevicesCachedAsync()
    {
        var cached = _trustedDevicesCache;
        // This is a double-checked cache. The fast path reads without the gate, and at most one
        // refresh runs at a time. If the fetch throws, the old cache and timestamp are kept and
        // the exception reaches the caller.
        if (cached is not null && DateTime.UtcNow - _trustedDevicesCachedAtUtc < TrustedDevicesCacheTtl)
        {
            return cached;
        }

        await _trustedDevicesGate.WaitAsync();
        try
        {
            // Another caller may have refreshed while we waited.
            var recheck = _trustedDevicesCache;
            if (recheck is not null && DateTime.UtcNow - _trustedDevicesCachedAtUtc < TrustedDevicesCacheTtl)
            {
                return recheck;
            }

            var fresh = await _sessionManager.ExecuteAsync(
                (token, ct) => _api.ListTrustedDevicesAsync(token, ct));
            _trustedDevicesCache = fresh;
            _trustedDevicesCachedAtUtc = DateTime.UtcNow;
            return fresh;
        }
        finally
        {
            _trustedDevicesGate.Release();
        }
    }

    private async Task<bool> IsPermittedAsync(string? deviceId, Func<PeerDevice, bool?> permission)
    {
        // Without a sender device id, every permission is refused.
        if (string.IsNullOrEmpty(deviceId))
        {
            return false;
        }

        try
        {
            var devices = await GetTrustedDevicesCachedAsync();
            var device = devices.FirstOrDefault(d => d.DeviceId == deviceId);
            // An untrusted device, or a permission left unset (null), counts as denied. A failed
            // lookup also denies.
            return device is not null && (permission(device) ?? false);
        }
        catch
        {
            return false;
        }
    }

    private async Task<string> ResolveDeviceNameAsync(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId))
        {
            return "Unknown device";
        }

        try
        {
            var devices = await _sessionManager.ExecuteAsync(
                (token, ct) => _api.ListTrustedDevicesAsync(token, ct));
            // This fetches the list directly, not through the cache. Any failure, unknown device
            // or empty name gives "Unknown device".
            return devices.FirstOrDefault(d => d.DeviceId == deviceId)?.Name is { Length: > 0 } name
                ? name
                : "Unknown device";
        }
        catch
        {
            return "Unknown device";
        }
    }

    /// <summary>
    /// "N" formats the GUID as 32 hex digits with no hyphens.
    /// </summary>
    private static string NewRequestId() => $"req_{Guid.NewGuid():N}";

    private void AuditLog(string operation, RequestContext ctx, string rootId, string path)
    {
        _logger.Info("PersonalCloud", $"AUDIT: {operation} by device={ctx.SenderDeviceId} user={ctx.SenderUserId} root={rootId} path={path}");
    }

    private static CloudEntryWire ToWire(CloudEntry e) => new()
    {
        Name = e.Name,
        RelativePath = e.RelativePath,
        IsDirectory = e.IsDirectory,
        Size = e.Size,
        ModifiedAt = e.ModifiedAt.ToUnixTimeSeconds()
    };

    /// <summary>
    /// Resolves where a received backup file is written: into the sender's OWN device folder (and
    /// into this backup's date folder, when the sender chose Complete) — never another device's — and
    /// confined to it.
    /// </summary>
    internal static string ResolveBackupDestination(string? configuredBackupFolder, string? senderDeviceId, string? senderDeviceName, long? backupSessionSeconds, string relativePath)
    {
        // A blank path is rejected before any folder is picked or created.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ArgumentException("Backup requires a file path.", nameof(relativePath));
        }

        var backupRoot = BackupStore.RootFolder(configuredBackupFolder);
        // The gate is held until this method returns. Picking a folder name, checking its marker
        // and creating it therefore happen as one step across concurrent backup offers.
        using var folderScope = BackupFolderGate.EnterScope();

        // A backup session value means a Complete backup, which gets its own snapshot folder.
        // Without one, a Smart backup goes into the device's single folder.
        var deviceRoot = backupSessionSeconds is { } session
            ? ResolveSnapshotFolder(backupRoot, senderDeviceId, senderDeviceName, session)   // Complete
            : ResolveDeviceFolder(backupRoot, senderDeviceId, senderDeviceName);              // Smart

        // GetFullPath collapses "." and ".." first, so the check below applies to the final
        // location, not the raw text the sender supplied.
        var resolved = Path.GetFullPath(Path.Combine(deviceRoot, relativePath));

        // Containment on full path SEGMENTS: a raw string prefix would let a sender write into a
        // sibling "<device>-evil" folder, so the boundary must be a path boundary.
        var boundary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(deviceRoot)) + Path.DirectorySeparatorChar;
        if (!resolved.StartsWith(boundary, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Path escapes the backup destination.");
        }

        return resolved;
    }

    /// <summary>
    /// A device's identifier as a filesystem-safe folder name. A device id is opaque and
    /// provider-specific, so it is sanitised rather than trusted as a path segment.
    /// </summary>
    internal static string SanitizeId(string value) =>
        new(value.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

    /// <summary>
    /// A folder name built from a device's name. A device name is user-controlled (a peer can label
    /// itself anything), so its illegal and path-breaking characters are stripped rather than trusted
    /// as path segments, and it is capped so it can't form an unwieldy path. The device's unique id is
    /// what makes the folder unambiguous; this is only the readable label.
    /// </summary>
    private static string SanitizeFolderName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // An empty label tells callers to use the device id instead.
            return "";
        }

        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Trim()
            .Select(c => invalid.Contains(c) ? '_' : c)
            .ToArray())
            // No trailing dot/space — Windows rejects them and they are easy to look like another name with.
            .TrimEnd('.', ' ');

        // The label is capped at 60 characters. It is trimmed again because the cut can leave a
        // trailing dot or space.
        return safe.Length > 60 ? safe[..60].TrimEnd('.', ' ') : safe;
    }

    /// <summary>
    /// Resolves the folder that holds one device's files.
    ///
    /// It is named after the sender's device AS IT IS TODAY — "Phone" for example. But a name is not an
    /// identity, so the unique id is what stays truth:
    ///   - a folder already holding THIS device's files is reused;
    ///   - an empty or unknown-named device gets its id instead, which cannot mislead;
    ///   - a name already taken by a DIFFERENT device disambiguates with a short id (a rare
    ///     homonym, not a common case);
    ///   - anything that can't be resolved safely falls back to the id folder.
    /// </summary>
    internal static string ResolveDeviceFolder(string backupRoot, string? deviceId, string? deviceName)
    {
        string Marker(string dir) => Path.Combine(dir, DeviceMarkerFile);

        // Ownership means the marker file exists and its trimmed text equals the device id
        // exactly. A folder without a marker is never treated as owned.
        bool Owns(string dir) => File.Exists(Marker(dir)) && File.ReadAllText(Marker(dir)).Trim() == deviceId;

        // The id-keyed folder every existing backup already uses, and the safe fallback.
        var byId = Path.Combine(backupRoot, SanitizeId(deviceId!));
        var friendly = SanitizeFolderName(deviceName);
        if (friendly.Length == 0)
        {
            return byId;
        }

        var candidate = Path.Combine(backupRoot, friendly);

        // Taken by a different device -> "Name (abc123)", where abc123 is part of the id and so
        // can only ever belong to one device. Virtually never needed — but deterministic.
        if (Directory.Exists(candidate) && !Owns(candidate))
        {
            var suffix = SanitizeId(deviceId!);
            // The suffix is the first up to 6 characters of the sanitised id, so id "abc123xyz"
            // gives "Phone (abc123)".
            candidate = Path.Combine(backupRoot, $"{friendly} ({suffix[..Math.Min(6, suffix.Length)]})");

            if (Directory.Exists(candidate) && !Owns(candidate))
            {
                // If the suffixed name is also held by another device, the id folder is used
                // instead.
                return byId;   // not even the suffixed folder is ours — never write into someone else's
            }
        }

        try
        {
            if (!Directory.Exists(candidate))
            {
                // Adopt this device's existing id-keyed backups under its friendly name rather than
                // leaving them stranded: once renamed, everything it has been backing up lives in one place.
                Directory.CreateDirectory(backupRoot);
                // When the friendly folder is new, an existing id folder is moved under the
                // friendly name rather than copied. The marker below is then added to the moved
                // folder if it has none.
                if (Directory.Exists(byId))
                {
                    Directory.Move(byId, candidate);
                }
                else
                {
                    Directory.CreateDirectory(candidate);
                }
            }

            // Record ownership so this device can never be confused with another.
            var marker = Marker(candidate);
            // An existing marker is left untouched. An existing folder only gets this far when its
            // marker already names this device.
            if (!File.Exists(marker))
            {
                File.WriteAllText(marker, deviceId!);
            }

            // On an IO or access failure, this falls back to the id folder, even partway through
            // the move above.
            return candidate;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Anything we cannot do safely falls back to the device's own id folder, which cannot be
            // another device's and cannot mislead.
            return byId;
        }
    }

    /// <summary>
    /// A full snapshot as its own, specifically named folder — "Phone 25-05-2026 18-30" — so
    /// the sender can tell one backup from another at a glance. A second snapshot in the same minute gets
    /// " (2)" rather than overwriting the first.
    /// </summary>
    /// <remarks>
    /// A snapshot is identified by its OWN marker — recording the device and the backup session — not by
    /// its name alone, so two snapshots from the same minute never merge.
    /// </remarks>
    internal static string ResolveSnapshotFolder(string backupRoot, string? deviceId, string? deviceName, long sessionSeconds)
    {
        // A last resort in case the snapshot folder can't be created; the friendly name is primary.
        var byId = Path.Combine(backupRoot, SanitizeId(deviceId!));

        var name = SanitizeFolderName(deviceName);
        if (name.Length == 0)
        {
            var safeId = SanitizeId(deviceId!);
            // Without a usable device name, the label is the first up to 8 characters of the
            // sanitised id.
            name = safeId[..Math.Min(8, safeId.Length)];
        }
        // The moment the snapshot was taken, to minute precision — "25-05-2026 18-30", not a raw Unix
        // timestamp. Hyphens rather than colons (which are illegal in Windows folder names).
        var at = DateTimeOffset.FromUnixTimeSeconds(sessionSeconds).ToLocalTime();
        // The format is day-month-year and then hour-minute, two digits each (four for the year),
        // using the invariant culture so the digits do not depend on locale.
        var when = at.ToString("dd-MM-yyyy HH-mm", System.Globalization.CultureInfo.InvariantCulture);
        var baseName = $"{name} {when}";
        // The marker holds both device and session, so two sessions from one device in the same
        // minute get separate folders.
        var marker = $"{deviceId}|{sessionSeconds}";

        try
        {
            Directory.CreateDirectory(backupRoot);

            // This tries the base name and then "(2)" through "(100)". A missing folder is created
            // and claimed with this session's marker. A folder carrying the same marker is reused,
            // so every file of one session lands together. A folder with no marker or a different
            // marker is skipped.
            for (var i = 1; i <= 100; i++)
            {
                var folderName = i == 1 ? baseName : $"{baseName} ({i})";
                var candidate = Path.Combine(backupRoot, folderName);
                var markerFile = Path.Combine(candidate, DeviceMarkerFile);

                if (!Directory.Exists(candidate))
                {
                    Directory.CreateDirectory(candidate);
                    File.WriteAllText(markerFile, marker);
                    return candidate;
                }

                if (File.Exists(markerFile) && File.ReadAllText(markerFile).Trim() == marker)
                {
                    return candidate;
                }
            }

            // More than 100 distinct names at the same minute — not a real backup. id folder, never an overwrite.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // This is reached after 100 taken names or an IO or access failure. The id folder is
        // returned uncreated; the caller creates the directory it writes into.
        return byId;
    }

    private static CloudEntry FromWire(CloudEntryWire w) => new()
    {
        Name = w.Name,
        RelativePath = w.RelativePath,
        IsDirectory = w.IsDirectory,
        Size = w.Size,
        ModifiedAt = DateTimeOffset.FromUnixTimeSeconds(w.ModifiedAt)
    };

    /// <summary>
    /// The destination folder an upload targets: the parent directory of a
    /// file's own path, since the request names the file itself in the last segment.
    /// </summary>
    private static string ParentOf(string relativePath)
    {
        // Both separators are accepted and outer slashes are dropped. "docs\a.txt" gives "docs",
        // "/x/y/z.txt/" gives "x/y", and "a.txt" gives "" (the root).
        var normalized = relativePath.Replace('\\', '/').Trim('/');
        var lastSlash = normalized.LastIndexOf('/');
        return lastSlash < 0 ? "" : normalized[..lastSlash];
    }
}
