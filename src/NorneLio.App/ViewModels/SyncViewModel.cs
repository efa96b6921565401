using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// View model for a single row of the backup &amp; sync rule list — exposes only the pieces the UI
/// actually shows or branches on, keeping the raw <see cref="SyncRule"/> inside it for the page to read.
/// </summary>
public sealed class SyncRuleViewModel
{
    /// <summary>Wraps a rule so the list can bind to its human-readable pieces without exposing the whole model.</summary>
    public SyncRuleViewModel(SyncRule rule)
    {
        // Every property reads from Rule on each access, and nothing is cached here. This class
        // raises no change notifications, so the row only picks up changes when it is rebuilt.
        Rule = rule;
    }

    /// <summary>The full rule this row represents.</summary>
    public SyncRule Rule { get; }

    public string RuleId => Rule.RuleId;

    public string Name => Rule.Name;

    public string LocalFolder => Rule.LocalFolder;

    public bool Enabled => Rule.Enabled;

    /// <summary>A human-readable label for the rule's mode; falls back to the raw enum name if a translation is ever missing.</summary>
    public string ModeText => Loc.TryGet($"BackupSync_Mode{Rule.Mode}") ?? Rule.Mode.ToString();

    /// <summary>The last run time, formatted in local time, or a placeholder for a rule that has never run.</summary>
    public string LastRunText => Rule.LastRunAt is { } utc ? utc.ToLocalTime().ToString("g") : Loc.Get("Common_Never");
}

/// <summary>
/// View model for a single row of the conflicts list — exposes only what the UI needs.
/// </summary>
public sealed class SyncConflictViewModel
{
    /// <summary>
    /// The conflict is kept private, so only its path and detection time reach the UI.
    /// </summary>
    private readonly SyncConflict conflict;

    public SyncConflictViewModel(SyncConflict conflict)
    {
        this.conflict = conflict;
    }

    public string RelativePath => conflict.RelativePath;

    /// <summary>The conflict's detection time, formatted in local time for display.</summary>
    public string DetectedAtText => conflict.DetectedAt.ToLocalTime().ToString("g");
}
