using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using NorneLio.Core.Abstractions;
using NorneLio.Streaming;

namespace NorneLio.App.Views;

// Where the sign-in, registration and device setup pages send a signed-in user.
internal static class AuthNavigation
{
    /// <summary>
    /// With a saved device name, (re)starts the background services and opens the shell;
    /// without one, opens device setup.
    /// </summary>
    public static void GoToDevicesOrSetup(Frame frame)
    {
        var identity = App.Services.GetRequiredService<IIdentityStore>();
        // A null or empty saved name both mean this PC has no device set up yet.
        if (string.IsNullOrEmpty(identity.SavedDeviceName()))
        {
            frame.Navigate(typeof(DeviceSetupPage));
            return;
        }

        // Not awaited, so the shell opens at once; a failure while restarting only reaches the
        // log.
        _ = RestartBackgroundServicesAsync();
        frame.Navigate(typeof(ShellPage));
    }

    // A sign-in after a session expiry comes back here with the services still running, so
    // whatever runs is stopped first, in the order MainWindow stops them on close, and then
    // everything is started as MainWindow.NavigateToStartPage starts it.
    private static async Task RestartBackgroundServicesAsync()
    {
        var connectionManager = App.Services.GetRequiredService<IPeerConnectionManager>();
        var transferManager = App.Services.GetRequiredService<IPeerTransferManager>();
        var remoteService = App.Services.GetRequiredService<IPersonalCloudRemoteService>();
        var streamingService = App.Services.GetRequiredService<IPeerStreamingService>();
        try
        {
            // All four stops are awaited in turn, so nothing is started while an earlier instance
            // is still stopping.
            await connectionManager.StopAsync();
            await transferManager.StopAsync();
            await remoteService.StopAsync();
            await streamingService.StopAsync();

            // Starts are fired without awaiting; the connection manager comes last, after the
            // services that handle its peers.
            _ = transferManager.StartAsync();
            _ = remoteService.StartAsync();
            _ = streamingService.StartAsync();
            App.Services.GetRequiredService<IPeerSearchService>(); // answers trusted devices' searches
            connectionManager.Start();
        }
        catch (Exception ex)
        {
            App.Services.GetRequiredService<IAppLogger>()
                .Error("Session", $"Could not restart the background services: {ex.Message}");
        }
    }
}
