/*
 * Lets the user name this device and either register it fresh or reclaim a previously registered
 * one. The constructor resolves the view model from the app's service container, loads its
 * defaults into the name box and subscribes to DeviceRegistered. When the page loads, it fills the
 * restore dropdown from the view model's recoverable devices. Both button handlers copy the typed
 * name into the view model, lock the buttons while the command runs, then show any ErrorMessage.
 * Navigation away happens only through the DeviceRegistered handler.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using NorneLio.App.ViewModels;

namespace NorneLio.App.Views;

public sealed partial class DeviceSetupPage : Page
{
    private readonly DeviceSetupViewModel _viewModel;

    public DeviceSetupPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<DeviceSetupViewModel>();
        // Subscribed before any command can run, so a successful save or reclaim moves the frame
        // on.
        _viewModel.DeviceRegistered += OnDeviceRegistered;
        _viewModel.LoadDefaults();
        DeviceNameBox.Text = _viewModel.DeviceName;
        Loaded += OnLoaded;
    }

    private async void OnContinueClick(object sender, RoutedEventArgs e)
    {
        _viewModel.DeviceName = DeviceNameBox.Text;

        ContinueButton.IsEnabled = false;
        Busy.IsActive = true;
        ErrorText.Visibility = Visibility.Collapsed;

        // Failure is reported through ErrorMessage, which is read once the command has finished.
        await _viewModel.SaveCommand.ExecuteAsync(null);

        Busy.IsActive = false;
        ContinueButton.IsEnabled = true;
        if (!string.IsNullOrEmpty(_viewModel.ErrorMessage))
        {
            ErrorText.Text = _viewModel.ErrorMessage;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Populate the "restore" dropdown. Any failure simply leaves the panel hidden,
        // which is safe: the user can always register fresh via the normal path.
        try
        {
            // Drops entries without an id and those with Revoked true; Revoked null still passes,
            // since null != true.
            var candidates = (await _viewModel.GetRecoverableDevicesAsync())
                .Where(d => !string.IsNullOrEmpty(d.DeviceId) && d.Revoked != true)
                .ToList();
            foreach (var peer in candidates)
            {
                // The PeerDevice rides in Tag so OnRestoreClick can get it back from the
                // selection.
                PreviousDevicesCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"{peer.Name ?? peer.DeviceId} ({peer.Platform ?? Loc.Get("DeviceSetup_UnknownPlatform")})",
                    Tag = peer,
                });
            }
            RestorePanel.Visibility = PreviousDevicesCombo.Items.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch
        {
            // Leave the panel hidden; see comment above.
        }
    }

    private async void OnRestoreClick(object sender, RoutedEventArgs e)
    {
        // With no selection or an empty id, the click does nothing.
        if (PreviousDevicesCombo.SelectedItem is not ComboBoxItem item
            || item.Tag is not NorneLio.Core.Models.PeerDevice peer
            || string.IsNullOrEmpty(peer.DeviceId))
        {
            return;
        }

        _viewModel.DeviceName = DeviceNameBox.Text;

        // Both buttons are locked so a save and a reclaim cannot overlap.
        RestoreButton.IsEnabled = ContinueButton.IsEnabled = false;
        Busy.IsActive = true;
        ErrorText.Visibility = Visibility.Collapsed;

        await _viewModel.ReclaimCommand.ExecuteAsync(peer.DeviceId);

        Busy.IsActive = false;
        RestoreButton.IsEnabled = ContinueButton.IsEnabled = true;
        if (!string.IsNullOrEmpty(_viewModel.ErrorMessage))
        {
            ErrorText.Text = _viewModel.ErrorMessage;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void OnDeviceRegistered(object? sender, EventArgs e)
    {
        AuthNavigation.GoToDevicesOrSetup(Frame);
    }
}
