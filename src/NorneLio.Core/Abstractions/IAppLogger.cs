namespace NorneLio.Core.Abstractions;

/// <summary>
/// App-facing logging facade: callers log by category name.
/// Implementations must never log tokens, passwords, or private keys.
/// </summary>
public interface IAppLogger
{
    /// <summary>
    /// Takes finished text with no arguments to redact, so secrets must be kept out of the message
    /// itself.
    /// </summary>
    void Info(string category, string message);
    void Warn(string category, string message);
    void Error(string category, string message);

    /// <summary>
    /// Export the current log files to the destination folder.
    /// Returns the exported file's path.
    /// </summary>
    Task<string> ExportAsync(string destinationFolder, CancellationToken ct = default);
}
