/*
 * Binds the settings page's controls to three view models and writes each edit straight back to
 * them. The constructor loads saved values into the controls while `_initializing` is true. The
 * change handlers check that flag, so the events raised by that loading do not write the values
 * back again or restart services. The folder pickers and log export are parented to the main
 * window's handle. Turning personal cloud on or off stores the setting and then stops and restarts
 * the remote and streaming services.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorneLio.App.ViewModels;
using WinRT.Interop;
using Windows.System;

namespace NorneLio.App.Views;

public sealed partial class SettingsPage : Page
{
    private readonly SettingsViewModel _viewModel;
    private readonly DeviceSetupViewModel _deviceSetupViewModel;
    private readonly AppSettingsViewModel _appSettings;
    /// <summary>
    /// Cleared as the last step of the constructor. Setting SelectedIndex, IsOn or Value there
    /// raises change events, and handlers that see this flag return early.
    /// </summary>
    private bool _initializing = true;

    public SettingsPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<SettingsViewModel>();
        _deviceSetupViewModel = App.Services.GetRequiredService<DeviceSetupViewModel>();
        _appSettings = App.Services.GetRequiredService<AppSettingsViewModel>();

        // Loads the defaults before DeviceName is read, so the box shows the loaded name.
        _deviceSetupViewModel.LoadDefaults();
        PcNameBox.Text = _deviceSetupViewModel.DeviceName;
        LogsFolderPathText.Text = LogsFolderPath();

        // Only the "ru-RU" tag selects index 1; any other tag selects index 0.
        LanguageCombo.SelectedIndex = _viewModel.SelectedLanguageTag == "ru-RU" ? 1 : 0;

        // An empty folder setting shows localized placeholder text in the box, while the stored
        // value stays empty.
        ReceiveFolderBox.Text = string.IsNullOrEmpty(_appSettings.ReceiveFolder)
            ? Loc.Get("Settings_ReceiveFolderAsk")
            : _appSettings.ReceiveFolder;
        BackupFolderBox.Text = string.IsNullOrEmpty(_appSettings.BackupFolder)
            ? Loc.Get("Settings_BackupFolderDefault")
            : _appSettings.BackupFolder;
        AutoAcceptToggle.IsOn = _appSettings.AutoAcceptFromTrusted;
        AutoAcceptMaxSizeBox.Value = _appSettings.AutoAcceptMaxSizeMb;
        LowStorageThresholdBox.Value = _appSettings.LowStorageThresholdMb;
        BandwidthLimitBox.Value = _appSettings.BandwidthLimitKBps;
        ConfirmHistoryDeletionToggle.IsOn = _appSettings.ConfirmHistoryDeletion;
        PersonalCloudEnabledToggle.IsOn = _appSettings.PersonalCloudEnabled;
        // Any value other than "sctp" selects index 0.
        MediaTransportCombo.SelectedIndex = _appSettings.MediaStreamingTransport == "sctp" ? 1 : 0;

        _initializing = false;
    }

    /// <summary>
    /// Copies the box text into the view model and disables the button while the save runs. It also
    /// hides any earlier error, and shows the error text again only if ErrorMessage is non-empty
    /// after the save.
    /// </summary>
    private async void OnSavePcNameClick(object sender, RoutedEventArgs e)
    {
        _deviceSetupViewModel.DeviceName = PcNameBox.Text;
        SavePcNameButton.IsEnabled = false;
        PcNameBusy.IsActive = true;
        PcNameErrorText.Visibility = Visibility.Collapsed;
        await _deviceSetupViewModel.SaveCommand.ExecuteAsync(null);
        PcNameBusy.IsActive = false;
        SavePcNameButton.IsEnabled = true;
        if (!string.IsNullOrEmpty(_deviceSetupViewModel.ErrorMessage))
        {
            PcNameErrorText.Text = _deviceSetupViewModel.ErrorMessage;
            PcNameErrorText.Visibility = Visibility.Visible;
        }
    }

    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing)
            return;
        // Selections without a ComboBoxItem carrying a string Tag are ignored.
        if (LanguageCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
            return;
        // The main window is reloaded only when ApplyLanguage returns true. This page's type is
        // passed to that reload.
        if (_viewModel.ApplyLanguage(tag))
            (App.MainWindowInstance as MainWindow)?.ReloadForLanguageChange(typeof(SettingsPage));
    }

    private void OnBrowseReceiveFolderClick(object sender, RoutedEventArgs e)
    {
        // Brings the main window forward before opening a picker parented to its handle.
        App.MainWindowInstance?.Activate();
        var folder = NativeFolderPicker.PickSingleFolder(WindowNative.GetWindowHandle(App.MainWindowInstance!));
        // Null means the picker was cancelled, so the setting is left unchanged.
        if (folder is null)
            return;
        _appSettings.ReceiveFolder = folder.Path;
        ReceiveFolderBox.Text = folder.Path;
    }

    private void OnClearReceiveFolderClick(object sender, RoutedEventArgs e)
    {
        // Stores an empty string, which the constructor also treats as unset and shows as the
        // placeholder.
        _appSettings.ReceiveFolder = "";
        ReceiveFolderBox.Text = Loc.Get("Settings_ReceiveFolderAsk");
    }

    private void OnBrowseBackupFolderClick(object sender, RoutedEventArgs e)
    {
        App.MainWindowInstance?.Activate();
        var folder = NativeFolderPicker.PickSingleFolder(WindowNative.GetWindowHandle(App.MainWindowInstance!));
        if (folder is null)
            return;
        _appSettings.BackupFolder = folder.Path;
        BackupFolderBox.Text = folder.Path;
    }

    private void OnClearBackupFolderClick(object sender, RoutedEventArgs e)
    {
        _appSettings.BackupFolder = "";
        BackupFolderBox.Text = Loc.Get("Settings_BackupFolderDefault");
    }

    private void OnAutoAcceptToggled(object sender, RoutedEventArgs e)
    {
        if (_initializing)
            return;
        _appSettings.AutoAcceptFromTrusted = AutoAcceptToggle.IsOn;
    }

    private void OnAutoAcceptMaxSizeChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // NaN arrives when the box is cleared and is skipped, so the last value is kept. The cast
        // truncates, for example 12.7 becomes 12.
        if (_initializing || double.IsNaN(args.NewValue))
            return;
        _appSettings.AutoAcceptMaxSizeMb = (int)args.NewValue;
    }

    private void OnLowStorageThresholdChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_initializing || double.IsNaN(args.NewValue))
            return;
        _appSettings.LowStorageThresholdMb = (int)args.NewValue;
    }

    private void OnBandwidthLimitChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_initializing || double.IsNaN(args.NewValue))
            return;
        _appSettings.BandwidthLimitKBps = (int)args.NewValue;
    }

    private void OnConfirmHistoryDeletionToggled(object sender, RoutedEventArgs e)
    {
        if (_initializing)
            return;
        _appSettings.ConfirmHistoryDeletion = ConfirmHistoryDeletionToggle.IsOn;
    }

    private void OnMediaTransportChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing)
            return;
        if (MediaTransportCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
        {
            // Any tag other than "sctp" is stored as "http".
            _appSettings.MediaStreamingTransport = tag == "sctp" ? "sctp" : "http";
        }
    }

    private async void OnPersonalCloudEnabledToggled(object sender, RoutedEventArgs e)
    {
        if (_initializing)
            return;
        // The setting is stored first. Then each service is stopped and started again in turn,
        // remote before streaming, with no cancellation token.
        _appSettings.PersonalCloudEnabled = PersonalCloudEnabledToggle.IsOn;
        var remote = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPersonalCloudRemoteService>();
        await remote.StopAsync();
        await remote.StartAsync(default);
        var streaming = App.Services.GetRequiredService<NorneLio.Streaming.IPeerStreamingService>();
        await streaming.StopAsync();
        await streaming.StartAsync(default);
    }

    private async void OnExportLogsClick(object sender, RoutedEventArgs e)
    {
        App.MainWindowInstance?.Activate();
        var folder = NativeFolderPicker.PickSingleFolder(WindowNative.GetWindowHandle(App.MainWindowInstance!));
        if (folder is null)
            return;
        // The status line is shown before the export. It then reports the exported path or the
        // exception message.
        DiagnosticsStatusText.Visibility = Visibility.Visible;
        try
        {
            var logger = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IAppLogger>();
            var path = await logger.ExportAsync(folder.Path);
            DiagnosticsStatusText.Text = Loc.Format("Settings_ExportLogsSuccess", path);
        }
        catch (Exception ex)
        {
            DiagnosticsStatusText.Text = Loc.Format("Settings_ExportLogsError", ex.Message);
        }
    }

    private async void OnOpenLogsFolderClick(object sender, RoutedEventArgs e)
    {
        var path = LogsFolderPath();
        // Creates the folder if it does not exist, so the launcher has a folder to open.
        Directory.CreateDirectory(path);
        await Launcher.LaunchFolderPathAsync(path);
    }

    /// <summary>
    /// Resolves to a "NorneLio\logs" folder under the user's local application data. The
    /// constructor also shows this path on the page.
    /// </summary>
    private static string LogsFolderPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorneLio", "logs");
}
