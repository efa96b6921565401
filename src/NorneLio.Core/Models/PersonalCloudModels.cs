namespace NorneLio.Core.Models;

/// <summary>
/// A root folder on the Personal Cloud. A root is a local folder that this
/// device is willing to expose - either publicly (forming a browsable
/// cross-catalog index) or privately (only a paired peer can read it).
/// </summary>
public sealed record PersonalCloudRoot
{
    public required string RootId { get; init; }
    public required string DisplayName { get; init; }
    public required string LocalPath { get; init; }
    public string? PeerDeviceId { get; init; }   // null = unsynced root
    public string? RemoteRootId { get; init; }   // the same root's id on the peer
    /// <summary>
    /// A root built without these settings defaults to SyncMode.Read and is enabled.
    /// </summary>
    public SyncMode SyncMode { get; init; } = SyncMode.Read;
    public bool Enabled { get; init; } = true;
    public DateTimeOffset? LastSyncAt { get; init; }
    public long TotalSize { get; init; }
    public int FileCount { get; init; }
    /// <summary>
    /// Each default is evaluated separately at construction, so AddedAt and ModifiedAt can differ
    /// by a few ticks on a new root.
    /// </summary>
    public DateTimeOffset AddedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// A with-expression copies the existing value and does not rerun this initializer, so any edit
    /// has to set ModifiedAt explicitly.
    /// </summary>
    public DateTimeOffset ModifiedAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// The public browse index entry for a root - what an anonymous user
/// sees when they open a peer's mirror URL but are not paired.
/// </summary>
public sealed record CloudRootSummary
{
    public required string RootId { get; init; }
    public required string DisplayName { get; init; }
}

/// <summary>
/// Free space on the volume holding the personal-cloud store, derived
/// from <see cref="System.IO.DriveInfo"/>. Drives the quota bar - the app
/// never sets or tracks a quota itself, it reflects the disk.
/// </summary>
public sealed record CloudStorageInfo
{
    public required long TotalBytes { get; init; }
    public required long FreeBytes { get; init; }
}

/// <summary>
/// One entry (file or folder) inside a root, as listed by the browse API.
/// RelativePath always uses '/' separators regardless of host OS.
/// </summary>
public sealed record CloudEntry
{
    public required string Name { get; init; }
    public required string RelativePath { get; init; }
    public required bool IsDirectory { get; init; }
    public long Size { get; init; }
    public DateTimeOffset ModifiedAt { get; init; }
}

/// <summary>
/// The reserved translation keys page code reaches for to show a localized
/// message for a remote-storage failure. <see cref="KeyFor"/> picks one of
/// these by the raw error text that crossed the boundary - mapping the known
/// phrasings the two error translators emit (SSH.NET and the SMB
/// NT_STATUS text mapping) to a key, falling back to the raw text on anything
/// else. Nullable like every other value the two translators hand across the
/// remote-storage seam.
/// </summary>
public static class RemoteErrorText
{
    /// <summary>
    /// KeyFor returns these keys after trimming whitespace, dropping trailing periods and
    /// lowercasing, so "Permission denied." and "PERMISSION DENIED" both match, while a null
    /// message yields null.
    /// </summary>
    public const string PermissionDeniedKey = "Err_RemotePermissionDenied";
    public const string NotFoundKey = "Err_RemoteNotFound";

    /// <summary>
    /// Maps a translated remote-storage error message to its reserved
    /// translation key, or null when the message is one we have no key for
    /// (the caller falls back to the raw text). Anchored on the
    /// exact message set the two translators emit - never a substring scan, so
    /// a longer legitimate message (a path with the phrase in it, a
    /// translator-glue-prefixed engine error as on the file preview path) can
    /// never mistranslate. SSH's permission denied (case-insensitive upstream)
    /// and SMB's STATUS_ACCESS_DENIED text are the two phrasings of the
    /// same platform state; SSH's file not found (case-insensitive) and SMB's
    /// STATUS_OBJECT_NAME_NOT_FOUND are likewise.
    /// </summary>
    public static string? KeyFor(string? message) =>
        message?.Trim().TrimEnd('.').ToLowerInvariant() switch
        {
            "permission denied" => PermissionDeniedKey,
            "file not found" => NotFoundKey,
            _ => null,
        };
}

/// <summary>
/// A shareable, unguessable link to a single file or folder inside a
/// personal-cloud root. Stored locally on the publishing device only - opening
/// the link does not need this record to exist anywhere else.
/// </summary>
public sealed record ShareLink
{
    public required string LinkId { get; init; }
    public required string RootId { get; init; }
    public required string RelativePath { get; init; }
    public string? PasswordHash { get; init; }           // null = no password
    public DateTimeOffset? ExpiresAt { get; init; }       // null = never expires
    public int? MaxDownloads { get; init; }               // null = unlimited
    /// <summary>
    /// This starts at zero, and because the record is immutable, counting a download means storing
    /// a with-copy.
    /// </summary>
    public int DownloadCount { get; init; }
    public bool Revoked { get; init; }
    /// <summary>
    /// Like the root timestamps, this is fixed when the record is constructed, and with-expression
    /// copies keep it unless it is set.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}
