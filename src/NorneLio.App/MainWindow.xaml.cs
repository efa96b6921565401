/*
 * Hosts the app's single root frame and chooses at start-up between sign-in, device setup and the
 * main shell, starting the peer services only for the shell. For the window's lifetime it listens
 * to the session manager and the transfer manager, and it queues their events onto the UI thread.
 * An incoming offer goes through a chain of checks: personal cloud jobs are skipped, resumable
 * states are accepted again silently, auto-receive is tried when storage allows, and otherwise an
 * accept/decline dialog is shown, with a folder picker when no receive folder is set. Closing the
 * window stops the services and exits the app.
 */
namespace NorneLio.App;

using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        this.InitializeComponent();
        this.SetWindowIcon();

        var sessionManager = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerSessionManager>();
        var transferManager = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerTransferManager>();
        // Handlers are attached before NavigateToStartPage starts the services, so an expiry or
        // offer raised during start-up already has a listener.
        sessionManager.SessionExpired += this.OnSessionExpired;
        transferManager.IncomingTransferOffered += this.OnIncomingTransferOffered;
        // On close, the handlers are detached first and then each service is stopped in turn. The
        // finally block disposes the host and exits even if a StopAsync throws, so shutdown still
        // completes when a stop fails.
        this.Closed += async (_, _) =>
        {
            sessionManager.SessionExpired -= this.OnSessionExpired;
            transferManager.IncomingTransferOffered -= this.OnIncomingTransferOffered;
            try
            {
                await App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerConnectionManager>().StopAsync();
                await transferManager.StopAsync();
                await App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPersonalCloudRemoteService>().StopAsync();
                await App.Services.GetRequiredService<NorneLio.Streaming.IPeerStreamingService>().StopAsync();
            }
            finally
            {
                App.Host.Dispose();
                Application.Current.Exit();
            }
        };

        this.NavigateToStartPage();
    }

    private void SetWindowIcon()
    {
        try
        {
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "NorneLio.ico");
            // A missing icon file returns early and leaves the window's icon as it is.
            if (!File.Exists(iconPath))
            {
                return;
            }

            // Goes from the XAML window to its Win32 handle, then to a window id, to reach the
            // AppWindow that carries the icon.
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            appWindow.SetIcon(iconPath);
        }
        catch
        {
            // Icon is cosmetic; never fail startup over it.
        }
    }

    private void NavigateToStartPage()
    {
        // GetService is used instead of GetRequiredService, so an unregistered store counts as
        // having no token or no device name instead of throwing.
        var store = App.Services.GetService(typeof(NorneLio.Core.Abstractions.ISessionStore)) as NorneLio.Core.Abstractions.ISessionStore;
        var hasRefresh = store is not null && !string.IsNullOrEmpty(store.RefreshToken());

        var identity = App.Services.GetService(typeof(NorneLio.Core.Abstractions.IIdentityStore)) as NorneLio.Core.Abstractions.IIdentityStore;
        var hasDevice = !string.IsNullOrEmpty(identity?.SavedDeviceName());

        // The order matters here: with no refresh token, sign-in is always shown, even if a device
        // name is saved. A token with no saved device name opens device setup.
        if (!hasRefresh)
        {
            this.RootFrame.Navigate(typeof(Views.LoginPage));
        }
        else if (!hasDevice)
        {
            this.RootFrame.Navigate(typeof(Views.DeviceSetupPage));
        }
        else
        {
            // Start the background services before the UI attaches.
            _ = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerTransferManager>().StartAsync();
            // These tasks are discarded, like the transfer manager start above, so navigation does
            // not wait for them and their exceptions are not observed here.
            _ = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPersonalCloudRemoteService>().StartAsync();
            _ = App.Services.GetRequiredService<NorneLio.Streaming.IPeerStreamingService>().StartAsync();
            // Resolving the service only constructs it, and the instance is not kept here.
            App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerSearchService>(); // answers trusted devices' searches
            App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerConnectionManager>().Start();
            this.RootFrame.Navigate(typeof(Views.ShellPage));
        }
    }

    public void ReloadForLanguageChange(Type openPage)
    {
        // The work is queued on the dispatcher so the method can be called from any thread.
        // ShellPage receives openPage as its navigation parameter, and clearing the back stack
        // afterwards removes the earlier pages so Back cannot return to them.
        this.DispatcherQueue.TryEnqueue(() =>
        {
            this.RootFrame.Navigate(typeof(Views.ShellPage), openPage);
            this.RootFrame.BackStack.Clear();
        });
    }

    private void OnSessionExpired(object? sender, EventArgs e)
    {
        var logger = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IAppLogger>();
        logger.Warn("Session", "Session expired; navigating to sign-in.");
        // Frame navigation has to run on the UI thread, so it is queued on the window's dispatcher
        // whatever thread raised the expiry.
        this.DispatcherQueue.TryEnqueue(() => this.RootFrame.Navigate(typeof(NorneLio.App.Views.LoginPage)));
    }

    private void OnIncomingTransferOffered(object? sender, NorneLio.Core.Abstractions.IncomingTransferEventArgs e)
    {
        // The work runs on the UI thread because it may show a ContentDialog. Nothing awaits the
        // queued lambda, so exceptions are caught and logged inside it.
        this.DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                await this.HandleIncomingTransferOfferedAsync(e.Job);
            }
            catch (Exception ex)
            {
                var logger = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IAppLogger>();
                logger.Error("Transfer", $"Could not show or handle incoming transfer {e.Job.TransferId}: {ex.Message}");
            }
        });
    }

    private async Task HandleIncomingTransferOfferedAsync(NorneLio.Core.Models.TransferJob job)
    {
        if (job.PersonalCloud is not null)
        {
            // Personal cloud uploads get no dialog.
            return;
        }

        // In these states, accept again without a dialog into the receive folder,
        // or into the folder that already holds partly received files.
        var settings = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IAppSettingsStore>().Get();
        if (job.State is NorneLio.Core.Protocol.TransferState.AwaitingAccept
            or NorneLio.Core.Protocol.TransferState.PeerOffline
            or NorneLio.Core.Protocol.TransferState.PeerUnreachable
            or NorneLio.Core.Protocol.TransferState.Rejected)
        {
            // The destination is the configured receive folder if one is set. Failing that, it is
            // AcceptedFolder of the first file with bytes received and a local path, for example a
            // file with 4,096 bytes received. If neither exists it is null, and the offer falls
            // through to the checks below.
            var destinationFolder = !string.IsNullOrEmpty(settings.ReceiveFolder)
                ? settings.ReceiveFolder
                : job.Files.FirstOrDefault(f => f.BytesTransferred > 0 && !string.IsNullOrEmpty(f.LocalPath)) is { } partlyReceived
                    ? NorneLio.Transfer.PeerTransferManager.AcceptedFolder(partlyReceived)
                    : null;
            if (!string.IsNullOrEmpty(destinationFolder))
            {
                await App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerTransferManager>()
                    .AcceptAsync(job.TransferId, destinationFolder);
                return;
            }
        }

        // No offer is taken without asking when it would leave the receive volume under the threshold.
        var freeBytes = ReceiveVolumeFreeBytes(settings);
        // Example: 10 GB free, a 9 GB offer and a 2 GB threshold leave 1 GB, which is under the
        // threshold, so auto-receive is skipped and the dialog warns with the 10 GB figure.
        // Unknown free space is long.MaxValue, which makes lowStorage false for any non-negative
        // size.
        var lowStorage = freeBytes - job.TotalSize < settings.LowStorageThresholdBytes;
        if (!lowStorage && await IsAutoReceiveAllowedAsync(job.PeerDeviceId, settings, job.TotalSize))
        {
            // Peer has auto-receive enabled for this device: accept into the
            // configured receive folder, else Downloads.
            await App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerTransferManager>()
                .AcceptAsync(job.TransferId, GetAutoReceiveFolder(settings));
            return;
        }

        // Passing null when storage is fine leaves the warning out of the dialog.
        await this.ShowIncomingTransferDialogAsync(job, settings, lowStorage ? freeBytes : null);
    }

    private static string GetAutoReceiveFolder(NorneLio.Core.Models.AppSettings settings)
    {
        // Both branches create the folder if it is missing, so callers always get an existing
        // directory. This also happens when the folder is only being measured for free space.
        if (!string.IsNullOrEmpty(settings.ReceiveFolder))
        {
            Directory.CreateDirectory(settings.ReceiveFolder);
            return settings.ReceiveFolder;
        }

        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(downloads);
        return downloads;
    }

    private static long ReceiveVolumeFreeBytes(NorneLio.Core.Models.AppSettings settings)
    {
        try
        {
            // Measures the drive at the root of the auto-receive folder, which is the configured
            // folder or Downloads.
            return new DriveInfo(Path.GetPathRoot(GetAutoReceiveFolder(settings))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return long.MaxValue; // A network share has no drive to measure.
        }
    }

    private static async Task<bool> IsAutoReceiveAllowedAsync(string? peerDeviceId, NorneLio.Core.Models.AppSettings settings, long totalSize)
    {
        // With no peer device id there is no trusted device to match, so the dialog path is taken.
        if (string.IsNullOrEmpty(peerDeviceId))
        {
            return false;
        }

        try
        {
            var api = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerApiClient>();
            var session = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerSessionManager>();
            // ExecuteAsync supplies the session token to the API call. The list is fetched for
            // every offer and is not cached here.
            var devices = await session.ExecuteAsync(
                (token, ct) => api.ListTrustedDevicesAsync(token, ct),
                CancellationToken.None);
            // Granted for this device, or by "auto-accept files from trusted devices" up to its size cap.
            var autoAccept = settings.AutoAcceptFromTrusted && totalSize <= settings.AutoAcceptMaxSizeBytes;
            // Either way, the peer must appear in the trusted list. Example: with auto-accept on
            // and a 100 MB cap, a 150 MB offer from a trusted device whose CanAutoReceive is null
            // or false is declined for auto-receive. If CanAutoReceive is true, the offer is
            // accepted at any size.
            return devices.Any(d => d.DeviceId == peerDeviceId && (d.CanAutoReceive == true || autoAccept));
        }
        catch
        {
            // Any failure while listing devices counts as not allowed, so the user is asked
            // instead.
            return false;
        }
    }

    private async Task ShowIncomingTransferDialogAsync(
        NorneLio.Core.Models.TransferJob job,
        NorneLio.Core.Models.AppSettings settings,
        long? lowStorageFreeBytes)
    {
        var manager = App.Services.GetRequiredService<NorneLio.Core.Abstractions.IPeerTransferManager>();

        // A single file shows its name, while zero or several files show a pluralised count.
        var fileSummary = job.Files.Count == 1 ? job.Files[0].Metadata.Name : Loc.Plural("Transfers_Files", job.Files.Count);

        // The low-storage warning is appended after a blank line only when a free-space figure was
        // passed. XamlRoot ties the dialog to this window's content, which WinUI requires for a
        // ContentDialog.
        var dialog = new ContentDialog
        {
            Title = Loc.Get("Transfers_IncomingTitle"),
            Content = Loc.Format(
                "Transfers_IncomingBody",
                DeviceNames.Display(job.PeerDeviceId, job.PeerDeviceName),
                fileSummary,
                Views.TransferFormat.Bytes(job.TotalSize))
                + (lowStorageFreeBytes is { } free
                    ? Environment.NewLine + Environment.NewLine + Loc.Format("Transfers_LowStorageWarning", Views.TransferFormat.Bytes(free))
                    : ""),
            PrimaryButtonText = Loc.Get("Transfers_Accept"),
            CloseButtonText = Loc.Get("Transfers_Decline"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.RootFrame.XamlRoot,
        };

        var result = await dialog.ShowAsync();
        // Decline, and any other non-primary result such as dismissing the dialog, rejects the
        // offer.
        if (result != ContentDialogResult.Primary)
        {
            await manager.RejectAsync(job.TransferId);
            return;
        }

        var destinationFolder = !string.IsNullOrEmpty(settings.ReceiveFolder)
            ? settings.ReceiveFolder
            : this.PickReceiveFolder();
        // Cancelling the folder picker also rejects the offer instead of leaving it pending.
        if (destinationFolder is null)
        {
            await manager.RejectAsync(job.TransferId);
            return;
        }

        await manager.AcceptAsync(job.TransferId, destinationFolder);
    }

    private string? PickReceiveFolder()
    {
        // Brings the window forward so the picker, which is owned by this window's handle, appears
        // in front of it.
        this.Activate();
        var picked = NativeFolderPicker.PickSingleFolder(WindowNative.GetWindowHandle(this));
        return picked?.Path;
    }
}
