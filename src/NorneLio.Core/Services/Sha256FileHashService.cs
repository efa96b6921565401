/*
 * Hashes a file or stream with SHA-256 and returns lowercase hex, 64 characters. The path overload
 * opens the file and hands its stream to the stream overload.
 */
using System.Security.Cryptography;
using NorneLio.Core.Abstractions;

namespace NorneLio.Core.Services;

/// <summary>IFileHashService: lowercase hex SHA-256.</summary>
public sealed class Sha256FileHashService : IFileHashService
{
    public async Task<string> ComputeHashAsync(string filePath, CancellationToken ct = default)
    {
        // FileShare.Read lets other readers keep the file open while it is hashed.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        return await ComputeHashAsync(stream, ct);
    }

    public async Task<string> ComputeHashAsync(Stream stream, CancellationToken ct = default)
    {
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }
}
