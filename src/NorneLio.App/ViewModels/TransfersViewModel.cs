/*
 * Keeps two observable lists for the transfers screen, active jobs and history, in step with a
 * transfer manager. RefreshAsync rebuilds both from the manager's current jobs and stored history.
 * After that, each TransferUpdated event is queued onto the UI thread, and ApplyUpdate moves a row
 * between the lists as its state turns terminal or live again. Each row is a TransferJobViewModel
 * that swaps in the latest job snapshot, recomputes a smoothed throughput and raises change
 * notifications for its derived display values. The constructor subscribes to the manager's event
 * and Dispose unsubscribes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using NorneLio.App.Views;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using NorneLio.Core.Protocol;
using NorneLio.Transfer;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Wraps one transfer. Job is replaced wholesale on every Update, so each derived property reads
/// from the latest snapshot.
/// </summary>
public sealed class TransferJobViewModel : ObservableObject
{
    /// <summary>
    /// This flag only affects CanRemoveHistory.
    /// </summary>
    private bool _isHistoryItem;
    private long _lastBytes;
    /// <summary>
    /// A default value means no sample has been taken yet, so the next update only records a
    /// baseline.
    /// </summary>
    private DateTime _lastSampleAt;
    /// <summary>
    /// A value of zero or less means there is no estimate, and the next valid sample seeds the
    /// average directly.
    /// </summary>
    private double _bytesPerSecond;

    public TransferJobViewModel(TransferJob job, bool isHistoryItem = false)
    {
        Job = job;
        _isHistoryItem = isHistoryItem;
    }

    public TransferJob Job { get; private set; }
    public string TransferId => Job.TransferId;
    public string DirectionArrow => TransferFormat.DirectionArrow(Job.Direction);
    public string FileSummary => TransferFormat.FileSummary(Job.Files);
    // The name the rest of the app shows for this device.
    public string PeerDeviceName => DeviceNames.Display(Job.PeerDeviceId, Job.PeerDeviceName);
    public string PeerText => TransferFormat.PeerLabel(Job.Direction, PeerDeviceName);
    public double ProgressFraction => Job.ProgressFraction;
    public string StateLabel => TransferFormat.StateLabel(Job.State, Job.Direction);
    public string ProgressText => TransferFormat.Progress(Job.TransferredBytes, Job.TotalSize);
    public string SelectedTransport => Job.SelectedTransport ?? "";
    public string ErrorMessage => Job.ErrorMessage ?? "";

    // Throughput is shown while data is actually moving. The engine reports the live figure; we
    // keep a short moving average as a fallback for when it does not.
    public string SpeedText
    {
        get
        {
            if (Job.State != TransferState.Transferring) return "";
            // When neither the engine's figure nor the fallback is positive, the text is empty
            // rather than showing a zero rate.
            if (Job.CurrentBytesPerSecond <= 0 && _bytesPerSecond <= 0) return "";
            // The engine's figure wins whenever it is positive. For example, an engine rate of 0
            // with a fallback of 500000 shows the formatted 500000 followed by the per-second
            // suffix.
            var bytesPerSecond = Job.CurrentBytesPerSecond > 0 ? Job.CurrentBytesPerSecond : _bytesPerSecond;
            return TransferFormat.Bytes((long)bytesPerSecond) + Loc.Get("Format_PerSecond");
        }
    }

    public Visibility HasError => TransferFormat.HasError(Job.ErrorMessage);
    public Visibility CanPause => TransferFormat.CanPause(Job.State);
    public Visibility CanResume => TransferFormat.CanResume(Job.State);
    public Visibility CanRetry => TransferFormat.CanRetry(Job.State);
    public Visibility CanCancel => TransferFormat.CanCancel(Job.State);
    public Visibility CanOpenFolder => TransferFormat.CanOpenFolder(Job.State);
    public Visibility CanRemoveHistory => TransferFormat.CanRemoveHistory(_isHistoryItem, Job.State);

    public string? FirstLocalPath => Job.Files.Count > 0 ? Job.Files[0].LocalPath : null;

    private void UpdateThroughput()
    {
        // Samples at most every quarter second and smooths them, so the figure stays readable
        // rather than flickering.
        var now = DateTime.UtcNow;
        var bytes = Job.TransferredBytes;

        // The first call only records the baseline, so the rate stays at its previous value.
        if (_lastSampleAt == default)
        {
            _lastSampleAt = now;
            _lastBytes = bytes;
            return;
        }

        var elapsed = (now - _lastSampleAt).TotalSeconds;
        // A too-early call returns without touching the baseline, so the next sample covers the
        // whole longer span.
        if (elapsed < 0.25) return;

        var delta = bytes - _lastBytes;
        _lastSampleAt = now;
        _lastBytes = bytes;

        if (delta < 0) // byte counting restarted
        {
            // Zeroing makes the next valid sample restart the average instead of blending with
            // stale data.
            _bytesPerSecond = 0;
            return;
        }

        var instant = delta / elapsed;
        // With a previous average of 1000000 B/s and an instant reading of 2000000, the new value
        // is 700000 + 600000 = 1300000.
        _bytesPerSecond = _bytesPerSecond <= 0 ? instant : _bytesPerSecond * 0.7 + instant * 0.3;
    }

    /// <summary>
    /// Only properties that can change during a transfer are raised. TransferId, DirectionArrow,
    /// FileSummary, PeerText and FirstLocalPath are not, so their bindings keep the values they
    /// first read.
    /// </summary>
    public void Update(TransferJob job)
    {
        Job = job;
        // Sampling happens before SpeedText is raised, so the binding reads the new average.
        UpdateThroughput();
        OnPropertyChanged(nameof(ProgressFraction));
        OnPropertyChanged(nameof(StateLabel));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(SelectedTransport));
        OnPropertyChanged(nameof(ErrorMessage));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(CanPause));
        OnPropertyChanged(nameof(CanResume));
        OnPropertyChanged(nameof(CanRetry));
        OnPropertyChanged(nameof(CanCancel));
        OnPropertyChanged(nameof(CanOpenFolder));
        OnPropertyChanged(nameof(CanRemoveHistory));
    }

    public void SetHistoryItem(bool value)
    {
        // Skips the notification when the flag is unchanged.
        if (_isHistoryItem == value) return;
        _isHistoryItem = value;
        OnPropertyChanged(nameof(CanRemoveHistory));
    }
}

public sealed partial class TransfersViewModel : ObservableObject, IDisposable
{
    private readonly IPeerTransferManager _transferManager;
    /// <summary>
    /// Captures the queue of the thread that builds this view model. OnTransferUpdated posts
    /// updates back onto that thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();

    public ObservableCollection<TransferJobViewModel> ActiveJobs { get; } = new();
    public ObservableCollection<TransferJobViewModel> History { get; } = new();

    [ObservableProperty] private string? _errorMessage;

    public TransfersViewModel(IPeerTransferManager transferManager)
    {
        _transferManager = transferManager;
        _transferManager.TransferUpdated += OnTransferUpdated;
    }

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // Both lists are emptied before the await, so the screen briefly shows no history while it
        // loads.
        ActiveJobs.Clear();
        foreach (var job in _transferManager.ActiveJobs)
            ActiveJobs.Add(new TransferJobViewModel(job));

        History.Clear();
        var history = await _transferManager.GetHistoryAsync();
        foreach (var job in history)
        {
            // A job present in both sources is shown only as active, so every id appears in at
            // most one list.
            if (ActiveJobs.Any(a => a.TransferId == job.TransferId)) continue;
            History.Add(new TransferJobViewModel(job, isHistoryItem: true));
        }
    }

    /// <summary>
    /// The toolkit turns each of these methods into a command that takes the row as its parameter
    /// and forwards its transfer id to the manager.
    /// </summary>
    [RelayCommand]
    private Task PauseAsync(TransferJobViewModel job) => _transferManager.PauseAsync(job.TransferId);

    [RelayCommand]
    private Task ResumeAsync(TransferJobViewModel job) => _transferManager.ResumeAsync(job.TransferId);

    [RelayCommand]
    private Task CancelAsync(TransferJobViewModel job) => _transferManager.CancelAsync(job.TransferId);

    [RelayCommand]
    private Task RetryAsync(TransferJobViewModel job) => _transferManager.RetryAsync(job.TransferId);

    /// <summary>
    /// The finished transfers that can be removed from the log: completed, cancelled and failed.
    /// </summary>
    public IReadOnlyList<TransferJobViewModel> RemovableHistory()
        => History.Where(j => j.Job.State is TransferState.Completed
            or TransferState.CancelledBySender or TransferState.CancelledByReceiver or TransferState.Failed).ToList();

    /// <summary>
    /// Received files that are still on disk — what "Delete files" actually removes. Gone or
    /// moved files are ignored, so the dialog only offers what's there to offer.
    /// </summary>
    public static IReadOnlyList<string> ReceivedFilesOnDisk(IEnumerable<TransferJobViewModel> jobs)
        => jobs.Where(j => j.Job.Direction == TransferDirection.Receive)
               .SelectMany(j => j.Job.Files)
               .Select(f => f.LocalPath)
               .Where(p => p is { Length: > 0 } && File.Exists(p))
               .Distinct(StringComparer.OrdinalIgnoreCase)
               .ToList();

    /// <summary>
    /// Removing a single entry never touches its files.
    /// </summary>
    public Task DeleteHistoryAsync(TransferJobViewModel job)
        => DeleteHistoryAsync(new[] { job }, deleteFiles: false);

    /// <summary>
    /// Removes transfers from the log, and optionally the files they left behind. Files go to
    /// the Recycle Bin, so a mistake here is recoverable rather than a deletion.
    /// </summary>
    public async Task DeleteHistoryAsync(IReadOnlyList<TransferJobViewModel> jobs, bool deleteFiles)
    {
        // Count visits every file, so each path is tried even after one fails. For example, with 3
        // files where 1 cannot be recycled, stuck is 1, the other 2 are gone, and the log entry
        // stays.
        int filesNotDeleted = 0;
        string? failure = null;

        foreach (var job in jobs)
        {
            if (deleteFiles && job.Job.Direction == TransferDirection.Receive)
            {
                var stuck = job.Job.Files.Count(f =>
                    !string.IsNullOrEmpty(f.LocalPath) && !FileRecycler.TryRecycle(f.LocalPath!));
                if (stuck > 0)
                {
                    filesNotDeleted += stuck;
                    continue; // keep the entry — its file is still there
                }
            }

            // The manager deletes first and the row leaves the list only if that succeeds. If it
            // throws, the row stays and only the last failure's message is kept.
            try
            {
                await _transferManager.DeleteHistoryAsync(job.TransferId);
                History.Remove(job);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }
        }

        // A manager failure message takes precedence over the file count. When neither happened,
        // null clears any earlier error.
        ErrorMessage = failure ?? (filesNotDeleted > 0 ? Loc.Format("Transfers_FilesNotDeleted", filesNotDeleted) : null);
    }

    public async Task SendFilesAsync(long targetUserId, string targetDeviceId, string targetDeviceName, IReadOnlyList<string> filePaths)
    {
        try
        {
            await _transferManager.SendFilesAsync(targetUserId, targetDeviceId, targetDeviceName, filePaths);
            // Refreshing rebuilds both lists, so the newly created job appears even if no update
            // event has arrived yet.
            await RefreshAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    /// <summary>
    /// Sends the files to several devices at once and reports how many of them failed.
    /// </summary>
    public async Task SendFilesToManyAsync(IReadOnlyList<PeerDevice> targets, IReadOnlyList<string> filePaths)
    {
        try
        {
            // Every target must have a TargetUserId. One without it makes Value throw before any
            // send starts, and the outer catch shows that message.
            var recipients = targets.Select(d => (d.TargetUserId!.Value, d.DeviceId, d.Name ?? Loc.Get("Transfers_UnknownDevice"))).ToList();
            var results = await _transferManager.SendFilesToManyAsync(recipients, filePaths);
            // Failures come back as results with an Error rather than as exceptions. For example,
            // 1 failure out of 3 targets formats the message with 1 and 3.
            var failed = results.Where(r => r.Error is not null).ToList();
            if (failed.Count > 0)
                ErrorMessage = Loc.Format("Transfers_MultiSendPartialFailure", failed.Count, targets.Count);
            await RefreshAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    /// <summary>
    /// Sends a whole folder to several devices, tree and all. The offer is per device, so one
    /// failure doesn't stop the sends to the rest.
    /// </summary>
    public async Task SendFolderToManyAsync(IReadOnlyList<PeerDevice> targets, string folderPath)
    {
        try
        {
            // The plan is built once and reused for every target.
            var (files, relativePaths) = FolderSendPlan.Build(folderPath);
            if (files.Count == 0)
            {
                ErrorMessage = Loc.Get("Transfers_FolderEmpty");
                return;
            }

            int failed = 0;
            foreach (var target in targets)
            {
                try
                {
                    // Sends run one after another, each awaited before the next target starts.
                    await _transferManager.SendFilesAsync(
                        target.TargetUserId!.Value, target.DeviceId,
                        target.Name ?? Loc.Get("Transfers_UnknownDevice"), files, relativePaths);
                }
                catch
                {
                    // Only the count is kept and the exception itself is dropped, so a bad target
                    // doesn't stop the rest.
                    failed++;
                }
            }

            if (failed > 0)
                ErrorMessage = Loc.Format("Transfers_MultiSendPartialFailure", failed, targets.Count);
            await RefreshAsync();
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private void OnTransferUpdated(object? sender, TransferProgressEventArgs e)
    {
        var job = e.Job;
        // If the queue refuses the work, the update is applied on the thread that raised the
        // event.
        if (!_dispatcher.TryEnqueue(() => ApplyUpdate(job)))
            ApplyUpdate(job);
    }

    private void ApplyUpdate(TransferJob job)
    {
        // Failed is not terminal here, so a failed job stays in ActiveJobs.
        var isTerminal = job.State is TransferState.Completed or TransferState.CancelledBySender
            or TransferState.CancelledByReceiver;

        var existing = ActiveJobs.FirstOrDefault(j => j.TransferId == job.TransferId);
        if (existing is not null)
        {
            // The row is updated before it moves, so the history entry shows the final state.
            existing.Update(job);
            if (isTerminal)
            {
                ActiveJobs.Remove(existing);
                // The flag is set before insertion so CanRemoveHistory is already correct when the
                // row appears in history.
                existing.SetHistoryItem(true);
                MoveToHistory(existing);
            }
            return;
        }

        var inHistory = History.FirstOrDefault(j => j.TransferId == job.TransferId);
        // A history job reporting a non-terminal state goes back to the end of ActiveJobs as the
        // same row object.
        if (inHistory is not null)
        {
            inHistory.Update(job);
            if (!isTerminal)
            {
                History.Remove(inHistory);
                inHistory.SetHistoryItem(false);
                ActiveJobs.Add(inHistory);
            }
            return;
        }

        // An unseen job is created directly in the list that matches its state.
        var viewModel = new TransferJobViewModel(job, isHistoryItem: isTerminal);
        if (isTerminal) MoveToHistory(viewModel);
        else ActiveJobs.Add(viewModel);
    }

    private void MoveToHistory(TransferJobViewModel job)
    {
        // If the id is already in history the row is not added, which prevents duplicates. New
        // entries go to the top, so history lists newest first.
        if (History.Any(h => h.TransferId == job.TransferId)) return;
        History.Insert(0, job);
    }

    public void Dispose()
    {
        // After this the manager no longer calls into this view model, though updates already
        // queued on the dispatcher still run.
        _transferManager.TransferUpdated -= OnTransferUpdated;
    }
}
