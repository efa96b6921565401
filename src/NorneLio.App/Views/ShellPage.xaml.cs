using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace NorneLio.App.Views;

/// <summary>
/// Where a signed-in user with a registered device works: a navigation pane over the app's
/// pages and the frame they open in. A page type passed as the navigation parameter opens
/// that page (a language change reopens the page it was made on); otherwise Devices opens.
/// </summary>
public sealed partial class ShellPage : Page
{
    /// <summary>
    /// Keys must match the Tag values of the navigation items. An invoked item whose tag is missing
    /// here is ignored.
    /// </summary>
    private static readonly Dictionary<string, Type> Pages = new()
    {
        ["Devices"] = typeof(DevicesPage),
        ["Transfers"] = typeof(TransfersPage),
        ["PersonalCloud"] = typeof(PersonalCloudPage),
        ["BackupSync"] = typeof(BackupSyncPage),
        ["Sharing"] = typeof(SharingPage),
        ["Settings"] = typeof(SettingsPage),
    };

    public ShellPage()
    {
        InitializeComponent();
        DevicesItem.Content = Loc.Get("Shell_Devices");
        TransfersItem.Content = Loc.Get("Shell_Transfers");
        PersonalCloudItem.Content = Loc.Get("Shell_PersonalCloud");
        BackupSyncItem.Content = Loc.Get("Shell_BackupSync");
        SharingItem.Content = Loc.Get("Shell_Sharing");
        SettingsItem.Content = Loc.Get("Shell_Settings");
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any parameter that is not a Type opens Devices.
        Open(e.Parameter as Type ?? typeof(DevicesPage));
    }

    private void OnNavigationItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        if (args.InvokedItemContainer?.Tag is string tag && Pages.TryGetValue(tag, out var pageType))
        {
            Open(pageType);
        }
    }

    private void Open(Type pageType)
    {
        // Navigating to the type already shown would create a new page instance, so that is
        // skipped.
        if (ContentFrame.CurrentSourcePageType != pageType)
        {
            ContentFrame.Navigate(pageType);
        }

        // The selection is set even when no navigation happened, so the pane highlights a page
        // opened through the parameter. It becomes null when no item maps to the type.
        NavView.SelectedItem = ItemFor(pageType);
    }

    private NavigationViewItem? ItemFor(Type pageType)
    {
        // This list must cover every key in Pages, or that page opens with nothing selected in the
        // pane.
        foreach (var item in new[] { DevicesItem, TransfersItem, PersonalCloudItem, BackupSyncItem, SharingItem, SettingsItem })
        {
            if (item.Tag is string tag && Pages.TryGetValue(tag, out var type) && type == pageType)
            {
                return item;
            }
        }

        return null;
    }
}
