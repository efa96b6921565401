/*
 * Contracts for this device's Personal Cloud, for remote use of it by trusted devices and of
 * theirs from here, for search across them and for share links. Local operations address a file by
 * a root id plus a path relative to that root, and ResolvePath turns such a pair into a path on
 * disk. Remote calls name the other side by user id and device id, then use the same pairing of
 * root id and path. StartAsync and StopAsync bracket the remote service's lifetime.
 */
using NorneLio.Core.Models;

namespace NorneLio.Core.Abstractions;

/// <summary>
/// The Personal Cloud on this device: its roots and the files under them.
/// Every relative path is resolved inside its root.
/// </summary>
public interface IPersonalCloudManager
{
    IReadOnlyList<PersonalCloudRoot> GetRoots();
    PersonalCloudRoot AddRoot(string localPath, string displayName);
    void RemoveRoot(string rootId);
    CloudStorageInfo GetStorageInfo(string rootId);
    IReadOnlyList<CloudEntry> ListEntries(string rootId, string relativePath);
    CloudEntry? GetEntry(string rootId, string relativePath);
    void CreateFolder(string rootId, string relativePath, string name);
    void Rename(string rootId, string relativePath, string newName);
    /// <summary>
    /// Source and destination are both relative to the one root, so Move and Copy work within a
    /// root, not between roots.
    /// </summary>
    void Move(string rootId, string sourceRelativePath, string destinationRelativePath);
    void Copy(string rootId, string sourceRelativePath, string destinationRelativePath);
    void Delete(string rootId, string relativePath);
    string ResolvePath(string rootId, string relativePath);
}

/// <summary>
/// Serves this device's Personal Cloud to trusted devices and browses theirs.
/// </summary>
public interface IPersonalCloudRemoteService
{
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();

    Task<IReadOnlyList<CloudRootSummary>> ListRootsRemoteAsync(long targetUserId, string targetDeviceId, CancellationToken ct = default);
    Task<IReadOnlyList<CloudEntry>> ListRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default);
    /// <summary>
    /// The remote counterpart of GetEntry, with the same nullable result.
    /// </summary>
    Task<CloudEntry?> StatRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default);
    Task CreateFolderRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, string name, CancellationToken ct = default);
    Task RenameRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, string newName, CancellationToken ct = default);
    Task MoveRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string sourcePath, string destinationPath, CancellationToken ct = default);
    Task CopyRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string sourcePath, string destinationPath, CancellationToken ct = default);
    Task DeleteRemoteAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default);
    Task RequestDownloadAsync(long targetUserId, string targetDeviceId, string rootId, string path, CancellationToken ct = default);
    /// <summary>
    /// Unlike the other remote calls, an upload also takes the target device's name and a local
    /// file path, naming what is sent alongside the destination path on the remote root.
    /// </summary>
    Task RequestUploadAsync(long targetUserId, string targetDeviceId, string targetDeviceName, string rootId, string destinationPath, string localFilePath, CancellationToken ct = default);
}

/// <summary>Searches the Personal Clouds of trusted devices.</summary>
public interface IPeerSearchService
{
    Task<IReadOnlyList<PeerSearchResult>> SearchAsync(string query, CancellationToken ct = default);
}

/// <summary>Share links to files and folders inside Personal Cloud roots.</summary>
public interface ISharingManager
{
    IReadOnlyList<ShareLink> GetLinks();
    /// <summary>
    /// Password, expiry and download cap are each nullable, so a link can be created with any of
    /// them left unset.
    /// </summary>
    ShareLink CreateLink(string rootId, string relativePath, string? password, DateTimeOffset? expiresAt, int? maxDownloads);
    void Revoke(string linkId);
}
