using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorneLio.Transfer;

public static class FolderSendPlan
{
    public static (List<string> paths, List<string?> rels) Build(string folderPath)
    {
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
            string sender = string.Join('/', new[] { name, rel == "." ? "" : rel }.Where(s => s.Length > 0));
            paths.Add(p);
            rels.Add(sender.Length > 0 ? sender : null);
        }
        return (paths, rels);
    }
}
