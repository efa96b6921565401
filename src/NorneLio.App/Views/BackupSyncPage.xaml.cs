/*
 * Lets the user create, enable or disable, run and remove backup sync rules, and shows a health
 * summary for them. The constructor resolves a BackupSyncViewModel from the app's service
 * container, binds its Rules collection to the list, refreshes it and renders the summary. Each
 * row handler reads its SyncRuleViewModel from the sender's Tag and calls one view model operation
 * by RuleId. The add and run handlers show the view model's ErrorMessage when the call returns
 * false. Every handler that acts calls Render afterward, so the empty-state text and health lines
 * follow the view model.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorneLio.App.ViewModels;
using NorneLio.Core.Models;
using System;
using System.Collections.Generic;

namespace NorneLio.App.Views;

public sealed partial class BackupSyncPage : Page
{
    private readonly BackupSyncViewModel _viewModel;

    public BackupSyncPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<BackupSyncViewModel>();
        // Assigned only once, so the list shows rule changes only if the view model updates this
        // same collection in place.
        RulesList.ItemsSource = _viewModel.Rules;
        _viewModel.Refresh();
        Render();
    }

    private async void OnAddRuleClick(object sender, RoutedEventArgs e)
    {
        App.MainWindowInstance?.Activate();
        var picked = NativeFolderPicker.PickSingleFolder(WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance), null);
        // A null result means the picker was dismissed, so nothing is created.
        if (picked == null)
        {
            return;
        }

        var nameBox = new TextBox { Header = Loc.Get("BackupSync_RuleName"), Text = picked.Name };
        var modeBox = new ComboBox { Header = Loc.Get("BackupSync_Mode"), HorizontalAlignment = HorizontalAlignment.Stretch };
        modeBox.Items.Add(Loc.Get("BackupSync_ModeOneWay"));
        modeBox.Items.Add(Loc.Get("BackupSync_ModeTwoWay"));
        modeBox.Items.Add(Loc.Get("BackupSync_ModeMirror"));
        modeBox.SelectedIndex = 0;
        var includeBox = new TextBox { Header = Loc.Get("BackupSync_IncludeFilters"), PlaceholderText = "*.jpg, *.png" };
        var excludeBox = new TextBox { Header = Loc.Get("BackupSync_ExcludeFilters"), PlaceholderText = "*.tmp, node_modules" };

        // The device the rule backs up to: one a transfer can be sent to, as the Transfers page finds them.
        var devicesViewModel = App.Services.GetRequiredService<DevicesViewModel>();
        // Refreshed before reading SendableDevices so the choices in the dialog are current.
        await devicesViewModel.RefreshCommand.ExecuteAsync(null);
        // Keeps only devices with both a target user and a device id, which is why DeviceId can be
        // dereferenced with ! below.
        var devices = devicesViewModel.SendableDevices
            .Where(d => d.TargetUserId is not null && d.DeviceId is not null)
            .ToList();
        var deviceBox = new ComboBox { Header = Loc.Get("BackupSync_Device"), HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var device in devices)
        {
            deviceBox.Items.Add(DeviceNames.Display(device.DeviceId!, device.Name));
        }
        // With no eligible device, nothing is selected and the rule is added without a peer
        // device.
        deviceBox.SelectedIndex = devices.Count > 0 ? 0 : -1;

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(nameBox);
        panel.Children.Add(modeBox);
        panel.Children.Add(includeBox);
        panel.Children.Add(excludeBox);
        panel.Children.Add(deviceBox);

        var dialog = new ContentDialog
        {
            Title = Loc.Get("BackupSync_AddRule"),
            Content = panel,
            PrimaryButtonText = Loc.Get("PersonalCloud_Create"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // Indexes follow the order the items were added to the combo box. Any other value,
        // including -1, falls back to OneWay.
        var mode = modeBox.SelectedIndex switch
        {
            1 => SyncMode.TwoWay,
            2 => SyncMode.Mirror,
            _ => SyncMode.OneWay,
        };

        IReadOnlyList<string> includes = SplitFilters(includeBox.Text);
        IReadOnlyList<string> excludes = SplitFilters(excludeBox.Text);
        // Clears any message left from an earlier attempt before this one is tried.
        ShowError(null);
        // Items were added in the same order as the devices list, so the selected index maps
        // straight to it. -1 gives a null peer.
        var peerDevice = deviceBox.SelectedIndex >= 0 ? devices[deviceBox.SelectedIndex] : null;
        if (!_viewModel.AddRule(nameBox.Text, mode, picked.Path, includes, excludes, peerDevice))
        {
            ShowError(_viewModel.ErrorMessage);
        }

        Render();
    }

    private static IReadOnlyList<string> SplitFilters(string text)
    {
        // For example, " *.jpg, ,*.png " yields ["*.jpg", "*.png"]. Empty or blank text yields an
        // empty array.
        return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private void OnRuleEnabledToggled(object sender, RoutedEventArgs e)
    {
        // Only a change by the user: making or rebuilding the row sets IsOn from the rule too.
        if (sender is not ToggleSwitch toggle || toggle.Tag is not SyncRuleViewModel rule || toggle.IsOn == rule.Enabled)
        {
            return;
        }

        // Render runs afterward so the health summary reflects the change.
        _viewModel.SetEnabled(rule.RuleId, toggle.IsOn);
        Render();
    }

    private async void OnRunNowClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SyncRuleViewModel rule)
        {
            return;
        }

        ShowError(null);
        // A false result means the run failed, and the reason is read from ErrorMessage.
        if (!await _viewModel.RunOnceAsync(rule.RuleId))
        {
            ShowError(_viewModel.ErrorMessage);
        }

        Render();
    }

    private void OnRemoveRuleClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not SyncRuleViewModel rule)
        {
            return;
        }

        _viewModel.RemoveRule(rule.RuleId);
        Render();
    }

    private void Render()
    {
        RulesEmptyText.Visibility = _viewModel.Rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A null LastRunAt shows the localized "never" text. Otherwise it shows local time in the
        // short "g" date-time format.
        HealthLastRunText.Text = Loc.Format("BackupSync_HealthLastRun", _viewModel.LastRunAt?.ToLocalTime().ToString("g") ?? Loc.Get("BackupSync_Never"));
        HealthQueueText.Text = Loc.Format("BackupSync_HealthQueue", _viewModel.QueueDepth);
        HealthConflictsText.Text = Loc.Format("BackupSync_HealthConflicts", _viewModel.Conflicts.Count);
        // All recent errors are joined into one line, separated by "; ".
        HealthErrorsText.Text = _viewModel.RecentErrors.Count == 0
            ? Loc.Get("BackupSync_HealthNoErrors")
            : Loc.Format("BackupSync_HealthErrors", string.Join("; ", _viewModel.RecentErrors));
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        // An empty message hides the text, just like null.
        ErrorText.Visibility = !string.IsNullOrEmpty(message) ? Visibility.Visible : Visibility.Collapsed;
    }
}
