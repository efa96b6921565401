/*
 * Gives the Backup & Sync tab a snapshot of the manager's rules, health figures and conflicts.
 * Every mutating call forwards to the manager and then calls Refresh, which rebuilds both
 * collections from scratch. AddRule and RunOnceAsync catch failures, put the message in
 * ErrorMessage and return false. RemoveRule and SetEnabled let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Holds and mutates the rule list and sync health for the Backup & Sync tab.
/// The health panel is informational; the rule list drives creation,
/// pause/resume, delete, and manual "Run once" actions.
/// </summary>
public sealed class BackupSyncViewModel
{
    private readonly IBackupSyncManager _manager;

    public BackupSyncViewModel(IBackupSyncManager manager)
    {
        _manager = manager;
        Rules = new ObservableCollection<SyncRuleViewModel>();
        Conflicts = new ObservableCollection<SyncConflictViewModel>();
        // Starts empty so RecentErrors is never null before the first Refresh.
        RecentErrors = Array.Empty<string>();
    }

    public ObservableCollection<SyncRuleViewModel> Rules { get; }
    public ObservableCollection<SyncConflictViewModel> Conflicts { get; }
    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// These scalar properties raise no change notification, so a view has to read them again after
    /// Refresh.
    /// </summary>
    public DateTimeOffset? LastRunAt { get; private set; }
    public int QueueDepth { get; private set; }
    public IReadOnlyList<string> RecentErrors { get; private set; }

    /// <summary>Reloads rules and health from the manager.</summary>
    public void Refresh()
    {
        // Clearing and re-adding replaces every row view model, so per-row state held by the old
        // instances is lost.
        Rules.Clear();
        foreach (SyncRule r in _manager.GetRules())
            Rules.Add(new SyncRuleViewModel(r));

        BackupSyncHealth health = _manager.GetHealth();
        LastRunAt = health.LastRunAt;
        QueueDepth = health.QueueDepth;
        RecentErrors = health.RecentErrors;

        Conflicts.Clear();
        foreach (SyncConflict c in health.Conflicts)
            Conflicts.Add(new SyncConflictViewModel(c));
    }

    public bool AddRule(string name, SyncMode mode, string localFolder,
        IReadOnlyList<string> includeFilters, IReadOnlyList<string> excludeFilters, PeerDevice? peerDevice = null)
    {
        try
        {
            _manager.AddRule(name, mode, localFolder, includeFilters, excludeFilters, peerDevice);
            // Refresh runs inside the try, so a failure while reloading is also reported through
            // ErrorMessage and a false result.
            Refresh();
            ErrorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
    }

    public void RemoveRule(string ruleId)
    {
        _manager.RemoveRule(ruleId);
        Refresh();
    }

    public void SetEnabled(string ruleId, bool enabled)
    {
        _manager.SetEnabled(ruleId, enabled);
        Refresh();
    }

    public async Task<bool> RunOnceAsync(string ruleId)
    {
        try
        {
            // No cancellation is possible here. On success ErrorMessage keeps whatever value it
            // had before.
            await _manager.RunOnceAsync(ruleId, CancellationToken.None);
            Refresh();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
    }
}
