/*
 * Gives file access confined to folders the user has registered as roots, and keeps the root list
 * in the injected store. Each operation looks up its root by id again, then turns the relative
 * path into an absolute one through ResolveSafePath, which normalizes it with Path.GetFullPath and
 * throws if the result lies outside the root. Rename and Delete use ResolveSafeItemPath, which
 * also refuses the root itself, and new names pass through SafeCombine. Containment is a
 * case-insensitive prefix test on paths that end with a separator.
 */
using System.IO;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.PersonalCloud;

/// <summary>
/// IPersonalCloudManager 구현. 경로 검증, CRUD, 용량 조회.
/// <para>
/// 보안 경계: PersonalCloud 는 "PC 전체 파일 공유" 가 아니라, 명시적으로 추가된
/// 루트 폴더(PersonalCloudRoot) 아래만 접근한다. 모든 상대경로는 루트 밖으로
/// 빠져나가지 못하도록 Path.GetFullPath 로 정규화한 뒤 루트 경계 포함 여부를 검증한다.
/// </para>
/// </summary>
public sealed class PersonalCloudManager : IPersonalCloudManager
{
    /// <summary>
    /// Roots are read from the store again on every call, so a root added or removed is seen by the
    /// next operation at once.
    /// </summary>
    private readonly IPersonalCloudRootStore rootStore;

    public PersonalCloudManager(IPersonalCloudRootStore store)
    {
        rootStore = store;
    }

    public IReadOnlyList<PersonalCloudRoot> GetRoots()
    {
        return rootStore.GetAll();
    }

    public PersonalCloudRoot AddRoot(string localPath, string displayName)
    {
        // Storing the normalized full path matters because IsWithin and PathsOverlap compare plain
        // strings.
        string full = Path.GetFullPath(localPath);
        if (!Directory.Exists(full))
        {
            throw new DirectoryNotFoundException("Folder not found: " + full);
        }

        var existing = rootStore.GetAll().ToList();
        // Refuses the same folder, a subfolder of an existing root, or a parent of one: an
        // existing C:\Data blocks C:\Data\Photos and C:\, but not C:\Data2.
        bool overlaps = existing.Any(r => PathsOverlap(r.LocalPath, full));
        if (overlaps)
        {
            throw new InvalidOperationException("This folder overlaps an already-added PersonalCloud root.");
        }

        // A blank or whitespace-only display name falls back to the last path segment, so
        // C:\Users\me\Photos becomes Photos.
        string name = displayName.Trim();
        PersonalCloudRoot root = new PersonalCloudRoot
        {
            RootId = Guid.NewGuid().ToString("N"),
            DisplayName = name.Length > 0 ? name : Path.GetFileName(full),
            LocalPath = full
        };
        // The whole list is written back, so the store receives every root and not only the new
        // one.
        existing.Add(root);
        rootStore.Save(existing);
        return root;
    }

    public void RemoveRoot(string rootId)
    {
        // Only the stored entry is dropped and no files are touched. An unknown id saves the list
        // unchanged, with no error.
        rootStore.Save(rootStore.GetAll().Where(r => r.RootId != rootId).ToList());
    }

    public CloudStorageInfo GetStorageInfo(string rootId)
    {
        PersonalCloudRoot root = RequireRoot(rootId);
        // The sizes describe the whole volume holding the root, not the space used inside the root
        // folder.
        string? driveRoot = Path.GetPathRoot(root.LocalPath);
        var drive = new DriveInfo(driveRoot!);
        return new CloudStorageInfo
        {
            TotalBytes = drive.TotalSize,
            FreeBytes = drive.AvailableFreeSpace
        };
    }

    public IReadOnlyList<CloudEntry> ListEntries(string rootId, string relativePath)
    {
        string absolute = ResolveSafePath(rootId, relativePath);
        // A missing path, or one that names a file, yields an empty list rather than an error.
        if (!Directory.Exists(absolute))
        {
            return Array.Empty<CloudEntry>();
        }

        var list = new List<CloudEntry>();
        // Folders are listed before files. Within each group the order is whatever the enumeration
        // returns.
        foreach (string dir in Directory.EnumerateDirectories(absolute))
        {
            list.Add(ToEntry(dir, relativePath, isDirectory: true));
        }

        foreach (string file in Directory.EnumerateFiles(absolute))
        {
            list.Add(ToEntry(file, relativePath, isDirectory: false));
        }

        return list;
    }

    public CloudEntry? GetEntry(string rootId, string relativePath)
    {
        // An empty path resolves to the root folder, so this can also describe the root.
        // RelativePath is echoed back exactly as the caller gave it.
        string absolute = ResolveSafePath(rootId, relativePath);
        if (Directory.Exists(absolute))
        {
            var info = new DirectoryInfo(absolute);
            return new CloudEntry
            {
                Name = info.Name,
                RelativePath = relativePath,
                IsDirectory = true,
                Size = 0,
                ModifiedAt = info.LastWriteTimeUtc
            };
        }

        if (File.Exists(absolute))
        {
            var info = new FileInfo(absolute);
            return new CloudEntry
            {
                Name = info.Name,
                RelativePath = relativePath,
                IsDirectory = false,
                Size = info.Length,
                ModifiedAt = info.LastWriteTimeUtc
            };
        }

        return null;
    }

    public void CreateFolder(string rootId, string relativePath, string name)
    {
        // The parent may be the root itself, because an empty relativePath is allowed.
        // CreateDirectory also succeeds when the folder already exists.
        string parent = ResolveSafePath(rootId, relativePath);
        string newPath = SafeCombine(parent, name);
        Directory.CreateDirectory(newPath);
    }

    public void Rename(string rootId, string relativePath, string newName)
    {
        // The item variant refuses the root, so a root folder cannot be renamed. If neither a
        // folder nor a file exists at the path, the method returns without doing anything.
        string oldAbsolute = ResolveSafeItemPath(rootId, relativePath);
        string parent = Path.GetDirectoryName(oldAbsolute)!;
        // The item stays in the same parent, because SafeCombine rejects names that contain
        // separators.
        string newAbsolute = SafeCombine(parent, newName);

        if (Directory.Exists(oldAbsolute))
        {
            Directory.Move(oldAbsolute, newAbsolute);
            return;
        }

        if (File.Exists(oldAbsolute))
        {
            File.Move(oldAbsolute, newAbsolute);
        }
    }

    /// <summary>PersonalCloud 루트 내부 항목을 다른 위치로 이동한다(목적지가 이미 있으면 실패). 폴더와 파일 모두 지원.</summary>
    public void Move(string rootId, string sourceRelativePath, string destinationRelativePath)
    {
        string sourceAbsolute = ResolveSafePath(rootId, sourceRelativePath);
        string destinationAbsolute = ResolveSafePath(rootId, destinationRelativePath);

        // Checked first, so a move never replaces an existing item.
        if (Directory.Exists(destinationAbsolute) || File.Exists(destinationAbsolute))
            throw new IOException("Destination already exists: " + destinationRelativePath);

        string? destinationParent = Path.GetDirectoryName(destinationAbsolute);
        // Missing parent folders are created, so an item can be moved into a subfolder that does
        // not exist yet.
        if (destinationParent != null)
            Directory.CreateDirectory(destinationParent);

        if (Directory.Exists(sourceAbsolute))
        {
            Directory.Move(sourceAbsolute, destinationAbsolute);
            return;
        }

        if (File.Exists(sourceAbsolute))
        {
            File.Move(sourceAbsolute, destinationAbsolute);
            return;
        }

        throw new FileNotFoundException("Source not found in PersonalCloud root.", sourceRelativePath);
    }

    /// <summary>PersonalCloud 루트 내부의 폴더(재귀 포함)나 파일을 다른 위치로 복사한다(목적지가 이미 있으면 실패).</summary>
    public void Copy(string rootId, string sourceRelativePath, string destinationRelativePath)
    {
        string sourceAbsolute = ResolveSafePath(rootId, sourceRelativePath);
        string destinationAbsolute = ResolveSafePath(rootId, destinationRelativePath);

        if (Directory.Exists(destinationAbsolute) || File.Exists(destinationAbsolute))
            throw new IOException("Destination already exists: " + destinationRelativePath);

        // Blocks copying a folder into itself. For example, copying a to a/b would make the
        // recursion enumerate the copy it is still creating.
        if (IsWithin(sourceAbsolute, destinationAbsolute))
            throw new IOException("Destination is inside the source folder: " + destinationRelativePath);

        string? destinationParent = Path.GetDirectoryName(destinationAbsolute);
        if (destinationParent != null)
            Directory.CreateDirectory(destinationParent);

        if (Directory.Exists(sourceAbsolute))
        {
            CopyDirectoryRecursive(sourceAbsolute, destinationAbsolute);
            return;
        }

        if (File.Exists(sourceAbsolute))
        {
            // File.Copy does not overwrite here, which is consistent with the destination check
            // above.
            File.Copy(sourceAbsolute, destinationAbsolute);
            return;
        }

        throw new FileNotFoundException("Source not found in PersonalCloud root.", sourceRelativePath);
    }

    private static void CopyDirectoryRecursive(string sourceDir, string destinationDir)
    {
        // Files are copied first, then each subfolder is recursed into depth-first under the same
        // name.
        Directory.CreateDirectory(destinationDir);
        foreach (string file in Directory.EnumerateFiles(sourceDir))
            File.Copy(file, Path.Combine(destinationDir, Path.GetFileName(file)));
        foreach (string dir in Directory.EnumerateDirectories(sourceDir))
            CopyDirectoryRecursive(dir, Path.Combine(destinationDir, Path.GetFileName(dir)));
    }

    public void Delete(string rootId, string relativePath)
    {
        string absolute = ResolveSafeItemPath(rootId, relativePath);
        if (Directory.Exists(absolute))
        {
            // The recursive delete removes the whole subtree. A path that does not exist is a
            // no-op.
            Directory.Delete(absolute, recursive: true);
            return;
        }

        if (File.Exists(absolute))
        {
            File.Delete(absolute);
        }
    }

    /// <summary>
    /// 상위 계층이 검증된 실제 로컬 경로를 얻을 수 있도록 한다.
    /// 루트 탈출 검증은 이 클래스 내부에서 수행된다.
    /// </summary>
    public string ResolvePath(string rootId, string relativePath)
    {
        // Applies the same root checks as the internal operations, so a caller gets either a path
        // inside the root or an exception.
        return ResolveSafePath(rootId, relativePath);
    }

    private PersonalCloudRoot RequireRoot(string rootId)
    {
        // Any public operation given an unknown rootId fails with this same exception.
        return rootStore.GetAll().FirstOrDefault(r => r.RootId == rootId)
            ?? throw new InvalidOperationException("Unknown PersonalCloud root '" + rootId + "'.");
    }

    /// <summary>Like <see cref="ResolveSafePath"/>, for an item inside a root: the root itself is refused as well.</summary>
    private string ResolveSafeItemPath(string rootId, string relativePath)
    {
        string absolute = ResolveSafePath(rootId, relativePath);
        // absolute is already inside the root, so this test is true only when it equals the root,
        // for example with the path "sub/..".
        if (IsWithin(absolute, RequireRoot(rootId).LocalPath))
        {
            throw new UnauthorizedAccessException("Path escapes the PersonalCloud root.");
        }

        return absolute;
    }

    /// <summary>
    /// 상대경로를 루트 기준 절대경로로 변환하되, 루트 밖으로 빠져나가면 예외.
    /// 모든 CRUD/조회는 반드시 이 메서드를 거친다.
    /// </summary>
    private string ResolveSafePath(string rootId, string relativePath)
    {
        PersonalCloudRoot root = RequireRoot(rootId);
        // A null or empty path means the root itself.
        if (string.IsNullOrEmpty(relativePath))
        {
            return root.LocalPath;
        }

        // GetFullPath collapses "." and "..", so "a/../../x" resolves outside the root and is
        // caught below. An absolute relativePath replaces the root in Path.Combine and is caught
        // the same way.
        string combined = Path.GetFullPath(Path.Combine(root.LocalPath, relativePath));
        if (!IsWithin(root.LocalPath, combined))
        {
            throw new UnauthorizedAccessException("Path escapes the PersonalCloud root.");
        }

        return combined;
    }

    private static string SafeCombine(string parentAbsolute, string name)
    {
        // Invalid file-name characters include directory separators, so a valid name is always a
        // single segment. "." and ".." are refused because they point at the folder itself or its
        // parent.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
        {
            throw new ArgumentException("Invalid name.", nameof(name));
        }

        string combined = Path.GetFullPath(Path.Combine(parentAbsolute, name));
        if (!IsWithin(parentAbsolute, combined))
        {
            throw new UnauthorizedAccessException("Path escapes the PersonalCloud root.");
        }

        return combined;
    }

    private static bool IsWithin(string root, string candidate)
    {
        // Ending both sides with a separator keeps C:\Data from matching C:\Data2. Equal paths
        // count as within, and case is ignored.
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        string normalizedCandidate = Path.GetFullPath(candidate) + Path.DirectorySeparatorChar;
        return normalizedCandidate.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>두 경로가 같거나, 한쪽이 다른 쪽 하위에 있으면 true. 중첩 루트 등록 방지용.</summary>
    private static bool PathsOverlap(string a, string b)
    {
        string na = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)) + Path.DirectorySeparatorChar;
        string nb = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)) + Path.DirectorySeparatorChar;
        // The test is symmetric: it is true when either normalized path is a prefix of the other.
        return na.StartsWith(nb, StringComparison.OrdinalIgnoreCase) || nb.StartsWith(na, StringComparison.OrdinalIgnoreCase);
    }

    private static CloudEntry ToEntry(string path, string parentRelativePath, bool isDirectory)
    {
        string name = Path.GetFileName(path);
        // Child paths are joined with "/" on every platform, so parent "docs" and file a.txt give
        // "docs/a.txt". At the root the path is just the name.
        string rel = string.IsNullOrEmpty(parentRelativePath) ? name : parentRelativePath + "/" + name;
        // Folders report a size of 0, and only files read their Length.
        FileSystemInfo info = isDirectory ? new DirectoryInfo(path) : new FileInfo(path);
        return new CloudEntry
        {
            Name = name,
            RelativePath = rel,
            IsDirectory = isDirectory,
            Size = isDirectory ? 0 : ((FileInfo)info).Length,
            ModifiedAt = info.LastWriteTimeUtc
        };
    }
}
