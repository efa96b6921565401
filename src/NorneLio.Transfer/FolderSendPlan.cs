/*
 * Lists the files under a folder and its subfolders in case-insensitive path order. It pairs each
 * full path with the folder that holds it, written with forward slashes and measured from the
 * folder's parent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorneLio.Transfer;

public static class FolderSendPlan
{
    public static (List<string> paths, List<string?> rels) Build(string folderPath)
    {
        // Trimming the trailing separator lets GetFileName return "Photos" for "C:\data\Photos\".
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        string name = Path.GetFileName(root);
        var enumOpts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
        };
        var paths = new List<string>();
        var rels = new List<string?>();
        foreach (string p in Directory.EnumerateFiles(root, "*", enumOpts)
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            string dir = Path.GetDirectoryName(p)!;
            string rel = Path.GetRelativePath(root, dir).Replace('\\', '/');
            // Files directly in the root have rel "." and yield just "Photos", while a file in
            // Photos\2020 yields "Photos/2020".
            string senderFolder = string.Join('/', new[] { name, rel == "." ? "" : rel }.Where(s => s.Length > 0));
            paths.Add(p);
            // The entry is null when name is empty, as for files directly in a drive root.
            rels.Add(senderFolder.Length > 0 ? senderFolder : null);
        }
        return (paths, rels);
    }
}
