/*
 * Prepares the description of a file before sending it: the file must exist, its full contents are
 * hashed with SHA-256, and name, size, MIME type, modification time and a new file id are filled
 * in. The result pairs that metadata with the local path.
 */
using System.Security.Cryptography;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;

namespace NorneLio.Transfer;

public static class TransferFileMetadataBuilder
{
    /// <summary>
    /// 1 MiB buffer for the reads while hashing.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    public static async Task<TransferFileProgress> BuildAsync(string localPath, string? relativePath, CancellationToken ct = default)
    {
        var info = new FileInfo(localPath);
        // Fails before any hashing work is done.
        if (!info.Exists)
        {
            throw new FileNotFoundException("File to send was not found.", localPath);
        }

        // Reads the whole file, so this dominates the cost for large files; the token can cancel
        // it.
        var hash = await HashFileAsync(localPath, ct);
        var metadata = new PeerFileMetadata
        {
            FileId = $"file_{Guid.NewGuid():N}",
            Name = info.Name,
            Size = info.Length,
            Mime = MimeFromExtension(info.Extension),
            ModifiedAt = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
            HashAlgorithm = "sha256",
            Hash = hash,
            RelativePath = relativePath
        };

        return new TransferFileProgress { Metadata = metadata, LocalPath = localPath };
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        // Shared read access lets other readers keep the file open; the final argument requests
        // asynchronous I/O.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, true);
        var hash = await SHA256.HashDataAsync(stream, ct);
        // 32 hash bytes become 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }

    private static string MimeFromExtension(string extension)
    {
        // Matching ignores case, so ".JPG" gives image/jpeg; an empty or unlisted extension falls
        // back to application/octet-stream.
        return extension.ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".pdf" => "application/pdf",
            ".zip" => "application/zip",
            ".txt" => "text/plain",
            _ => "application/octet-stream"
        };
    }
}
