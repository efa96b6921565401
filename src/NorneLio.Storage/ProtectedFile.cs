using System.Security.Cryptography;

namespace NorneLio.Storage;

/// <summary>
/// Reads and writes a small secret file under the storage directory, encrypted with DPAPI for
/// the current user where the OS has it (Windows); elsewhere the same file is kept unencrypted.
/// A file that exists but cannot be read or decrypted is moved aside to "*.corrupt", so the
/// next write does not replace it.
/// </summary>
internal static class ProtectedFile
{
    public static byte[]? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            // On Windows a file that cannot be decrypted for the current user throws here and is
            // moved aside.
            return OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser)
                : bytes;
        }
        catch
        {
            // The bad file is kept as "*.corrupt" rather than deleted, and callers treat it as
            // missing.
            File.Move(path, path + ".corrupt", overwrite: true);
            return null;
        }
    }

    public static void Write(string path, byte[] plain)
    {
        var bytes = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser)
            : plain;
        // Outside Windows the temp file holds the plain bytes.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // The rename replaces the old file only after the new bytes are fully written.
        File.Move(tmp, path, overwrite: true);
    }
}
