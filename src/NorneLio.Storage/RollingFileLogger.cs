/*
 * Writes redacted, timestamped lines to one log file per UTC day. Old daily files are deleted when
 * the logger is constructed. ExportAsync joins all daily files into one text file. Appends and
 * export reads share one lock, so an export never reads a file while this instance is partway
 * through a write to it.
 */
using System.Text;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Services;

namespace NorneLio.Storage;

/// <summary>
/// Local-first file logger under %LOCALAPPDATA%\NorneLio\logs\app-YYYYMMDD.log.
/// Retains 7 days, never transmits. Redacts messages before writing.
/// </summary>
public sealed class RollingFileLogger : IAppLogger
{
    /// <summary>
    /// Files last written more than this many days ago are deleted. For example, a file last
    /// written eight days ago is removed and one written six days ago is kept.
    /// </summary>
    private const int RetainedDays = 7;
    private readonly string _directory;
    private readonly Lock _lock = new();

    public RollingFileLogger(string? storageDirectory = null)
    {
        _directory = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio", "logs");
        Directory.CreateDirectory(_directory);
        // Pruning runs only here, so an instance that stays alive keeps older files until a new
        // logger is constructed.
        PruneOldFiles();
    }

    public void Info(string category, string message) => Write("INFO", category, message);
    public void Warn(string category, string message) => Write("WARN", category, message);
    public void Error(string category, string message) => Write("ERROR", category, message);

    private void Write(string level, string category, string message)
    {
        // The "O" format gives a round-trip ISO 8601 timestamp in UTC. The message is redacted
        // before it reaches disk.
        var line = $"{DateTimeOffset.UtcNow:O} [{level}] [{category}] {Redact(message)}{Environment.NewLine}";
        // Any failure while writing is swallowed, so a log call never throws into its caller.
        try
        {
            lock (_lock)
            {
                File.AppendAllText(CurrentFilePath(), line, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// The path is worked out again on every write, so lines move to a new file at UTC midnight.
    /// </summary>
    private string CurrentFilePath() =>
        Path.Combine(_directory, $"app-{DateTimeOffset.UtcNow:yyyyMMdd}.log");

    private void PruneOldFiles()
    {
        try
        {
            var cutoff = DateTime.UtcNow.AddDays(-RetainedDays);
            foreach (var file in Directory.EnumerateFiles(_directory, "app-*.log"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch { }
    }

    private static string Redact(string message) => SensitiveDataRedactor.Redact(message);

    public async Task<string> ExportAsync(string destinationFolder, CancellationToken ct = default)
    {
        Directory.CreateDirectory(destinationFolder);
        var exportPath = Path.Combine(destinationFolder,
            $"nornelio-logs-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.txt");

        // Names of the form app-yyyyMMdd.log sort in date order, so the export is chronological.
        var files = Directory.Exists(_directory)
            ? Directory.EnumerateFiles(_directory, "app-*.log").OrderBy(f => f).ToList()
            : new List<string>();

        await using var output = new FileStream(exportPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await using var writer = new StreamWriter(output, Encoding.UTF8);
        foreach (var file in files)
        {
            // Cancellation is checked between files, never partway through one.
            ct.ThrowIfCancellationRequested();
            await writer.WriteLineAsync("==== " + Path.GetFileName(file) + " ====");
            string content;
            // Reading under the log lock keeps a concurrent append from this instance from
            // changing the file mid-read.
            lock (_lock)
            {
                content = File.ReadAllText(file, Encoding.UTF8);
            }
            await writer.WriteAsync(content);
            await writer.WriteLineAsync();
        }
        return exportPath;
    }
}
