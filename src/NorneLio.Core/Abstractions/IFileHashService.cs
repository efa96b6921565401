namespace NorneLio.Core.Abstractions;

/// <summary>
/// Computes a file's integrity hash for transfer records.
/// </summary>
public interface IFileHashService
{
    Task<string> ComputeHashAsync(string filePath, CancellationToken ct = default);
    /// <summary>
    /// Both overloads should give the same hash for the same bytes.
    /// </summary>
    Task<string> ComputeHashAsync(Stream stream, CancellationToken ct = default);
}
