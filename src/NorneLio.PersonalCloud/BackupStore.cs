using System.IO;

namespace NorneLio.PersonalCloud;

/// <summary>
/// The backups other devices keep on this PC, as PersonalCloudRemoteService serves them under the
/// <c>_backup</c> root. A device only ever sees its own folders: its device folder and its snapshot
/// folders, recognised by their <c>.taltaren-device</c> markers (or its id-named fallback folder).
/// </summary>
public static class BackupStore
{
    public sealed record BackupFolder(string Name, long SizeBytes, long ModifiedUnixSeconds);

    public sealed record BackupEntry(string Name, string RelativePath, bool IsDirectory, long SizeBytes, long ModifiedUnixSeconds);

    /// <summary>The folder that holds every device's backups.</summary>
    public static string RootFolder(string? configuredBackupFolder) =>
        string.IsNullOrEmpty(configuredBackupFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "NorneLioBackups")
            : configuredBackupFolder;

    /// <summary>The asking device's own backup folders.</summary>
    public static IReadOnlyList<BackupFolder> List(string backupRoot, string? deviceId)
    {
        // Without a device id nothing is owned, so the result is an empty list rather than an
        // error.
        if (string.IsNullOrEmpty(deviceId) || !Directory.Exists(backupRoot))
        {
            return [];
        }

        // Only direct children of the backup root count as backup folders. A folder's size sums
        // every file below it except the marker.
        return Directory.EnumerateDirectories(backupRoot)
            .Where(dir => Owns(dir, deviceId))
            .Select(dir => new BackupFolder(
                Path.GetFileName(dir),
                Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
                    .Where(f => Path.GetFileName(f) != PersonalCloudRemoteService.DeviceMarkerFile)
                    .Sum(f => new FileInfo(f).Length),
                new DateTimeOffset(Directory.GetLastWriteTimeUtc(dir)).ToUnixTimeSeconds()))
            .ToList();
    }

    /// <summary>The entries at <paramref name="path"/> ("folder/sub"), inside one of the device's own folders.</summary>
    public static IReadOnlyList<BackupEntry> ListEntries(string backupRoot, string? deviceId, string path)
    {
        // Throws UnauthorizedAccessException for a path outside the device's folders. A missing
        // folder or a path naming a file gives an empty list.
        var absolute = Resolve(backupRoot, deviceId, path);
        if (!Directory.Exists(absolute))
        {
            return [];
        }

        // Entry paths are "/"-separated under the request's prefix. For example, "snap1/docs" plus
        // "a.txt" gives "snap1/docs/a.txt".
        var prefix = path.Replace('\\', '/').Trim('/');
        var entries = new List<BackupEntry>();
        foreach (var dir in Directory.EnumerateDirectories(absolute))
        {
            var name = Path.GetFileName(dir);
            entries.Add(new BackupEntry(name, prefix + "/" + name, true, 0,
                new DateTimeOffset(Directory.GetLastWriteTimeUtc(dir)).ToUnixTimeSeconds()));
        }

        foreach (var file in Directory.EnumerateFiles(absolute))
        {
            var info = new FileInfo(file);
            // The ownership marker is hidden from listings.
            if (info.Name == PersonalCloudRemoteService.DeviceMarkerFile)
            {
                continue;
            }

            entries.Add(new BackupEntry(info.Name, prefix + "/" + info.Name, false, info.Length,
                new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()));
        }

        return entries;
    }

    /// <summary>Deletes a whole backup folder or a file or folder inside one of the device's own folders.</summary>
    public static void Delete(string backupRoot, string? deviceId, string path)
    {
        var absolute = Resolve(backupRoot, deviceId, path);
        if (Directory.Exists(absolute))
        {
            // A path naming only the top folder deletes the whole backup, marker included.
            Directory.Delete(absolute, recursive: true);
        }
        else if (File.Exists(absolute))
        {
            File.Delete(absolute);
        }
        else
        {
            throw new FileNotFoundException("Backup not found.", path);
        }
    }

    private static string Resolve(string backupRoot, string? deviceId, string path)
    {
        // The first segment picks the backup folder, and the rest is the path inside it.
        var segments = path.Replace('\\', '/').Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (string.IsNullOrEmpty(deviceId) || segments.Length == 0 || segments[0] is "." or "..")
        {
            throw new UnauthorizedAccessException("Not one of this device's backups.");
        }

        var folder = Path.GetFullPath(Path.Combine(backupRoot, segments[0]));
        var boundary = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        var resolved = Path.GetFullPath(Path.Combine([folder, .. segments[1..]]));
        // The folder must be a direct child of the root and owned by this device, and the target
        // must be the folder itself or lie below it. The trailing separator in boundary keeps
        // "/b/dev1x/f" from passing as inside "/b/dev1".
        if (Path.GetDirectoryName(folder) != Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupRoot))
            || !Owns(folder, deviceId)
            || (resolved != folder && !resolved.StartsWith(boundary, StringComparison.OrdinalIgnoreCase)))
        {
            throw new UnauthorizedAccessException("Not one of this device's backups.");
        }

        return resolved;
    }

    /// <summary>
    /// A folder belongs to a device when its marker names it (a device folder holds the id, a
    /// snapshot "id|session"), or when it is that device's id-named fallback folder.
    /// </summary>
    private static bool Owns(string folder, string deviceId)
    {
        var marker = Path.Combine(folder, PersonalCloudRemoteService.DeviceMarkerFile);
        if (File.Exists(marker))
        {
            var owner = File.ReadAllText(marker).Trim();
            // The "|" after the id keeps id "ab" from claiming a snapshot marked "abc|s1".
            return owner == deviceId || owner.StartsWith(deviceId + "|", StringComparison.Ordinal);
        }

        // A folder with a marker is decided by the marker alone. Only unmarked folders fall back
        // to matching the sanitized id as the folder name.
        return Path.GetFileName(folder) == PersonalCloudRemoteService.SanitizeId(deviceId);
    }
}
