/*
 * Code-behind for a page that shows two device lists, both bound directly to collections on a view
 * model taken from the app's service container. Each refresh runs the view model's refresh command
 * and then copies its device name and error message into text blocks, choosing which empty-state
 * hints to show. Row buttons carry their DeviceRow in Tag, and the revoke, rename and permission
 * handlers each show a ContentDialog before acting through the view model. A DeviceRevoked event
 * from the view model sends the main window's frame back to the device setup page.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorneLio.App.Views;

public sealed partial class DevicesPage : Page
{
    private readonly ViewModels.DevicesViewModel _viewModel;

    public DevicesPage()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model was not registered, so the page cannot be
        // built without it.
        _viewModel = App.Services.GetRequiredService<ViewModels.DevicesViewModel>();

        // The empty-state texts are not bound to these collections, so every path that can change
        // their counts must call UpdateEmptyStates itself.
        MyDevicesList.ItemsSource = _viewModel.MyDevices;
        DevicesList.ItemsSource = _viewModel.TrustedDevices;
        _viewModel.DeviceRevoked += OnDeviceRevoked;

        // The refresh runs each time the page raises Loaded rather than in the constructor, after
        // the named elements and XamlRoot are in place.
        Loaded += async (_, _) => await RefreshAsync();
    }

    // This PC was revoked: the window goes back to setting the device up.
    private void OnDeviceRevoked(object? sender, EventArgs e)
    {
        (App.MainWindowInstance?.Content as Frame)?.Navigate(typeof(DeviceSetupPage));
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void OnPairDeviceClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(PairingPage));
    }

    private async Task RefreshAsync()
    {
        // The previous error is hidden first so that a stale message does not remain after a
        // refresh that succeeds.
        ErrorText.Visibility = Visibility.Collapsed;
        await _viewModel.RefreshCommand.ExecuteAsync(null);
        ThisDeviceNameText.Text = _viewModel.ThisDeviceName;

        var errorMessage = _viewModel.ErrorMessage;
        // On error both empty hints are collapsed, so lists left empty by a failed load are not
        // shown as having no devices.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            ErrorText.Text = errorMessage;
            ErrorText.Visibility = Visibility.Visible;
            MyDevicesEmptyText.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Collapsed;
        }
        else
        {
            UpdateEmptyStates();
        }
    }

    private void UpdateEmptyStates()
    {
        // For example, with zero items in MyDevices and two in TrustedDevices, only
        // MyDevicesEmptyText becomes visible.
        MyDevicesEmptyText.Visibility = _viewModel.MyDevices.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Visibility = _viewModel.TrustedDevices.Count == 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnRevokeClick(object sender, RoutedEventArgs e)
    {
        // Returns silently when the sender is not a Button or its Tag is not a DeviceRow.
        if (sender is not Button { Tag: ViewModels.DeviceRow row })
            return;

        var dialog = new ContentDialog
        {
            Title = Loc.Get("Devices_RevokeTitle"),
            Content = Loc.Format("Devices_RevokeBody", row.Device.Name),
            PrimaryButtonText = Loc.Get("Devices_RevokeConfirm"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // Only the empty hints are recomputed afterwards, with no full refresh.
            await _viewModel.RevokeCommand.ExecuteAsync(row);
            UpdateEmptyStates();
        }
    }

    private async void OnPermissionsClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ViewModels.DeviceRow row })
            return;

        var device = row.Device;

        var panel = new StackPanel { Spacing = 12, MinWidth = 320 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("Devices_PermissionsIntro"),
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        });

        // Comparing with true turns a null permission into false, so an unknown value starts with
        // the switch off.
        AddPermissionToggle(panel, Loc.Get("Devices_Perm_AutoReceive"), device.CanAutoReceive == true, ViewModels.TrustPermission.AutoReceive, device);
        AddPermissionToggle(panel, Loc.Get("Devices_Perm_Browse"), device.CanBrowse == true, ViewModels.TrustPermission.Browse, device);
        AddPermissionToggle(panel, Loc.Get("Devices_Perm_Upload"), device.CanUpload == true, ViewModels.TrustPermission.Upload, device);
        AddPermissionToggle(panel, Loc.Get("Devices_Perm_Backup"), device.CanBackup == true, ViewModels.TrustPermission.Backup, device);
        AddPermissionToggle(panel, Loc.Get("Devices_Perm_Sync"), device.CanSync == true, ViewModels.TrustPermission.Sync, device);
        AddPermissionToggle(panel, Loc.Get("Devices_Perm_Stream"), device.CanStream == true, ViewModels.TrustPermission.Stream, device);
        AddPermissionToggle(panel, Loc.Get("Devices_Perm_RemoteManage"), device.CanRemoteManage == true, ViewModels.TrustPermission.RemoteManage, device);

        var dialog = new ContentDialog
        {
            Title = Loc.Format("Devices_PermissionsFor", device.Name),
            Content = panel,
            CloseButtonText = Loc.Get("Devices_Done"),
            XamlRoot = XamlRoot,
        };

        await dialog.ShowAsync();
        // Refreshes after the dialog closes, so the lists show whatever the toggles changed.
        await RefreshAsync();
    }

    private void AddPermissionToggle(StackPanel panel, string label, bool initial,
        ViewModels.TrustPermission permission, Core.Models.PeerDevice device)
    {
        var toggle = new ToggleSwitch
        {
            Header = label,
            IsOn = initial,
        };
        // The handler is declared as null first so the lambda can refer to itself when it detaches
        // and reattaches.
        RoutedEventHandler? handler = null;
        handler = async (toggleSender, args) =>
        {
            var sw = (ToggleSwitch)toggleSender;
            sw.Toggled -= handler; // prevent re-entrancy during async
            var desired = sw.IsOn;
            // The switch is disabled while the request is awaited, so the user cannot flip it
            // again mid-call.
            sw.IsEnabled = false;
            var ok = await _viewModel.SetPermissionAsync(device, permission, desired);
            sw.IsEnabled = true;
            // Setting IsOn back raises Toggled, but the handler is detached at this point, so the
            // revert does not send another SetPermissionAsync call.
            if (!ok) sw.IsOn = !desired; // revert on failure
            sw.Toggled += handler;
        };
        toggle.Toggled += handler;
        panel.Children.Add(toggle);
    }

    private async void OnRenameClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ViewModels.DeviceRow row })
            return;

        // The current name is fully preselected so typing replaces it, and input is capped at 64
        // characters.
        var nameBox = new TextBox
        {
            Text = row.Name ?? "",
            PlaceholderText = Loc.Get("Devices_RenamePlaceholder"),
            MaxLength = 64,
            SelectionStart = 0,
            SelectionLength = (row.Name ?? "").Length,
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 320 };
        panel.Children.Add(new TextBlock
        {
            Text = Loc.Get("Devices_RenameBody"),
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(nameBox);

        var dialog = new ContentDialog
        {
            Title = Loc.Get("Devices_RenameTitle"),
            Content = panel,
            PrimaryButtonText = Loc.Get("Devices_RenameSave"),
            SecondaryButtonText = row.HasNickname ? Loc.Get("Devices_RenameReset") : "",
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // Focus is set once the dialog has opened, because the box is not in the visual tree
        // before that.
        dialog.Opened += (_, _) => nameBox.Focus(FocusState.Programmatic);

        var result = await dialog.ShowAsync();
        // Closing or cancelling the dialog matches neither case and leaves the name unchanged.
        switch (result)
        {
            case ContentDialogResult.Primary:
                _viewModel.Rename(row, nameBox.Text);
                break;
            case ContentDialogResult.Secondary:
                // Reset passes null rather than an empty string, and rename does not change list
                // counts, so the empty hints are not recomputed.
                _viewModel.Rename(row, null);
                break;
        }
    }

    private async void OnRevokeDeviceClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ViewModels.DeviceRow row })
            return;

        var dialog = new ContentDialog
        {
            Title = Loc.Get("Devices_RevokeDeviceTitle"),
            Content = Loc.Format("Devices_RevokeDeviceBody", row.Device.Name),
            PrimaryButtonText = Loc.Get("Devices_RevokeDeviceConfirm"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Close, // destructive — default to cancel
            XamlRoot = XamlRoot,
        };

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // This uses RevokeDeviceCommand and its own dialog text, separate from the
            // RevokeCommand path in OnRevokeClick.
            await _viewModel.RevokeDeviceCommand.ExecuteAsync(row);
            UpdateEmptyStates();
        }
    }
}
