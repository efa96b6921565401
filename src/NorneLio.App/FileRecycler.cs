using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace NorneLio.App;

// Moves a file to the Recycle Bin rather than deleting it, so a mistaken remote delete
// command on a backup is never irrecoverable.
internal static class FileRecycler
{
    public static bool TryRecycle(string path)
    {
        try
        {
            // A file that is already gone counts as recycled.
            if (!File.Exists(path))
                return true;
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
            // Success is judged by the file being gone, since a cancelled or failed recycle need
            // not throw.
            return !File.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}
