/*
 * Shows the active and past transfers held by a view model taken from the app's service container,
 * and turns button clicks into that view model's commands. Sending files or a folder first asks
 * which devices to target in a checkbox dialog, then opens a picker, and calls the view model only
 * when both steps return something. Per-job buttons carry their job in Tag. Removing history may
 * first ask whether received files on disk go too, and the clear-history button is re-evaluated
 * whenever History changes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using NorneLio.App.ViewModels;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;

namespace NorneLio.App.Views;

public sealed partial class TransfersPage : Page
{
    private readonly TransfersViewModel _viewModel;
    /// <summary>
    /// Used only by PickTargetDevicesAsync to refresh and list the devices that can be targets.
    /// </summary>
    private readonly DevicesViewModel _devicesViewModel;
    private readonly IAppSettingsStore _settingsStore;

    public TransfersPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<TransfersViewModel>();
        _devicesViewModel = App.Services.GetRequiredService<DevicesViewModel>();
        _settingsStore = App.Services.GetRequiredService<IAppSettingsStore>();
        ActiveList.ItemsSource = _viewModel.ActiveJobs;
        HistoryList.ItemsSource = _viewModel.History;
        // RemovableHistory depends on History's contents, so any add or remove can flip the
        // button's enabled state.
        _viewModel.History.CollectionChanged += (_, _) => UpdateClearHistoryButton();
        Loaded += async (_, _) =>
        {
            // The refresh is awaited first so the button check below sees the loaded history
            // rather than an empty list.
            await _viewModel.RefreshCommand.ExecuteAsync(null);
            UpdateClearHistoryButton();
        };
    }

    /// <summary>
    /// For example, zero removable entries disables the button and one or more enables it.
    /// </summary>
    private void UpdateClearHistoryButton()
        => ClearHistoryButton.IsEnabled = _viewModel.RemovableHistory().Count > 0;

    private async void OnSendFilesClick(object sender, RoutedEventArgs e)
    {
        // A null result means cancel or no selection, so the file picker never opens.
        var targets = await PickTargetDevicesAsync();
        if (targets is null)
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            ViewMode = Windows.Storage.Pickers.PickerViewMode.List,
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
        };
        // The picker needs at least one filter entry, and "*" lets any file type be chosen.
        picker.FileTypeFilter.Add("*");
        // In a desktop WinUI app the picker must be tied to the main window's handle before it is
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
        var files = await picker.PickMultipleFilesAsync();
        // A cancelled picker gives an empty or null list, and both skip sending.
        if (files is { Count: > 0 })
        {
            // All chosen file paths go as one list to every selected device.
            await _viewModel.SendFilesToManyAsync(targets, files.Select(f => f.Path).ToList());
        }
    }

    private async void OnSendFolderClick(object sender, RoutedEventArgs e)
    {
        var targets = await PickTargetDevicesAsync();
        if (targets is null)
        {
            return;
        }

        var folder = NativeFolderPicker.PickSingleFolder(WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance));
        // A null result is treated as no folder chosen, so nothing is sent.
        if (folder is not null)
        {
            await _viewModel.SendFolderToManyAsync(targets, folder.Path);
        }
    }

    /// <summary>
    /// Shows a ContentDialog with the sendable devices as checkboxes.
    /// Returns the selected devices, or null when cancelled or none are selected.
    /// </summary>
    private async Task<List<PeerDevice>?> PickTargetDevicesAsync()
    {
        // Refreshing first makes the dialog list the current devices rather than a stale set.
        await _devicesViewModel.RefreshCommand.ExecuteAsync(null);
        // Devices without a target user ID or device ID are left out, so every checkbox maps to a
        // device that has both.
        var candidates = _devicesViewModel.SendableDevices
            .Where(d => d.TargetUserId is not null && d.DeviceId is not null)
            .ToList();
        // With no candidates an info dialog is shown and null returned, which callers treat the
        // same as a cancel.
        if (candidates.Count == 0)
        {
            var info = new ContentDialog
            {
                Title = Loc.Get("Transfers_NoDevicesTitle"),
                Content = Loc.Get("Transfers_NoDevicesBody"),
                CloseButtonText = Loc.Get("Transfers_Ok"),
                XamlRoot = XamlRoot
            };
            await info.ShowAsync();
            return null;
        }

        var list = new StackPanel { Spacing = 8 };
        // Each checkbox is paired with its device so the checked ones can be read back after the
        // dialog closes.
        var checks = new List<(CheckBox box, PeerDevice device)>();
        foreach (var candidate in candidates)
        {
            var box = new CheckBox { Content = DeviceNames.Display(candidate.DeviceId, candidate.Name) };
            checks.Add((box, candidate));
            list.Children.Add(box);
        }

        // The height cap keeps a long device list scrollable inside the dialog.
        var scroller = new ScrollViewer { Content = list, MaxHeight = 320 };
        var dialog = new ContentDialog
        {
            Title = Loc.Get("Transfers_PickDeviceTitle"),
            Content = scroller,
            PrimaryButtonText = Loc.Get("Transfers_Continue"),
            CloseButtonText = Loc.Get("Transfers_Cancel2"),
            XamlRoot = XamlRoot
        };
        // Any result other than Primary, such as the Close button or Escape, counts as cancel.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // IsChecked is a nullable bool, so only an explicit true selects a device.
        var selected = checks.Where(c => c.box.IsChecked == true).Select(c => c.device).ToList();
        // Pressing Continue with nothing checked returns null and so acts like Cancel.
        return selected.Count == 0 ? null : selected;
    }

    private async void OnPauseClick(object sender, RoutedEventArgs e)
    {
        // Each job button stores its job in Tag, and a click from any other sender is ignored; the
        // next three handlers follow the same pattern.
        if (sender is Button { Tag: TransferJobViewModel job })
        {
            await _viewModel.PauseCommand.ExecuteAsync(job);
        }
    }

    private async void OnResumeClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TransferJobViewModel job })
        {
            await _viewModel.ResumeCommand.ExecuteAsync(job);
        }
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TransferJobViewModel job })
        {
            await _viewModel.RetryCommand.ExecuteAsync(job);
        }
    }

    private async void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: TransferJobViewModel job })
        {
            await _viewModel.CancelCommand.ExecuteAsync(job);
        }
    }

    private async void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TransferJobViewModel job })
        {
            return;
        }

        var path = job.FirstLocalPath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        // GetDirectoryName returns null for a root path, and a folder that no longer exists cannot
        // be opened.
        var folder = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return;
        }

        if (File.Exists(path))
        {
            // Open the containing folder with the file selected.
            var options = new FolderLauncherOptions();
            // ItemsToSelect takes StorageFile objects, so the path is turned into one first.
            var itemFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            options.ItemsToSelect.Add(itemFile);
            await Launcher.LaunchFolderPathAsync(folder, options);
        }
        else
        {
            // When the file itself is gone, only its folder is opened.
            await Launcher.LaunchFolderPathAsync(folder);
        }
    }

    private async void OnRemoveHistoryClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TransferJobViewModel job })
        {
            return;
        }

        // Stays false when confirmation is off in settings, so the entry is removed and files on
        // disk are kept.
        var deleteFiles = false;
        if (_settingsStore.Get().ConfirmHistoryDeletion)
        {
            // Only this job's received files still on disk are passed, which decides whether file
            // deletion is offered.
            var choice = await AskHistoryDeletionAsync(
                Loc.Get("Transfers_RemoveHistoryTitle"),
                Loc.Format("Transfers_RemoveHistoryBody", job.FileSummary),
                TransfersViewModel.ReceivedFilesOnDisk(new[] { job }));
            if (choice is HistoryDeletion.Cancel)
            {
                return;
            }
            // HistoryOnly leaves deleteFiles false; only HistoryAndFiles sets it.
            deleteFiles = choice is HistoryDeletion.HistoryAndFiles;
        }
        await _viewModel.DeleteHistoryAsync(new[] { job }, deleteFiles);
    }

    private async void OnClearHistoryClick(object sender, RoutedEventArgs e)
    {
        var jobs = _viewModel.RemovableHistory();
        if (jobs.Count == 0)
        {
            return;
        }

        // Clearing everything always asks, unlike single removal, which follows the
        // ConfirmHistoryDeletion setting.
        var choice = await AskHistoryDeletionAsync(
            Loc.Get("Transfers_ClearHistoryTitle"),
            Loc.Format("Transfers_ClearHistoryBody", Loc.Plural("Transfers_Entries", jobs.Count)),
            TransfersViewModel.ReceivedFilesOnDisk(jobs));
        if (choice is HistoryDeletion.Cancel)
        {
            return;
        }

        await _viewModel.DeleteHistoryAsync(jobs, deleteFiles: choice is HistoryDeletion.HistoryAndFiles);
        // Re-evaluated once the deletion has finished, so the button reflects the remaining
        // entries.
        UpdateClearHistoryButton();
    }

    /// <summary>
    /// The three outcomes of the deletion dialog; Cancel means no change at all.
    /// </summary>
    private enum HistoryDeletion { Cancel, HistoryOnly, HistoryAndFiles }

    /// <summary>
    /// Asks whether to delete only the history entry or also the files received in it on disk.
    /// </summary>
    private async Task<HistoryDeletion> AskHistoryDeletionAsync(string title, string intro, IReadOnlyList<string> receivedFiles)
    {
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock { Text = intro, TextWrapping = TextWrapping.Wrap });
        // The note gives the count of received files on disk, or says there are none.
        content.Children.Add(new TextBlock
        {
            Text = receivedFiles.Count > 0
                ? Loc.Format("Transfers_HistoryFilesNote", receivedFiles.Count)
                : Loc.Get("Transfers_HistoryNoFilesNote"),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        });
        // The secondary button is disabled when no received files exist, so HistoryAndFiles can
        // only be chosen when there is something to delete, and Close as default makes Enter
        // cancel.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = Loc.Get("Transfers_DeleteHistoryOnly"),
            SecondaryButtonText = Loc.Get("Transfers_DeleteHistoryAndFiles"),
            IsSecondaryButtonEnabled = receivedFiles.Count > 0,
            CloseButtonText = Loc.Get("Transfers_Cancel2"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Overrides the ContentDialogMaxWidth resource for this dialog alone, allowing it to grow
        // to 640 pixels wide.
        dialog.Resources["ContentDialogMaxWidth"] = 640.0;
        var result = await dialog.ShowAsync();
        // Closing by the Close button, Escape or any other means maps to Cancel.
        return result switch
        {
            ContentDialogResult.Primary => HistoryDeletion.HistoryOnly,
            ContentDialogResult.Secondary => HistoryDeletion.HistoryAndFiles,
            _ => HistoryDeletion.Cancel
        };
    }
}
