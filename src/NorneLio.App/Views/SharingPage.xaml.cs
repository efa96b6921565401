/*
 * Lets the user create and revoke share links on a personal cloud root. The constructor gets the
 * view model and cloud manager from App.Services, binds the root combo and links list to the view
 * model's collections, refreshes it and selects the first root if there is one. The browse dialog
 * walks the selected root's folders through the cloud manager and writes the chosen relative path
 * into PathBox. Creating a link reads the path, expiry, download limit and password controls and
 * passes them to the view model. After a create or a revoke, Render shows or hides the empty-list
 * text.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorneLio.App.ViewModels;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.App.Views;

public sealed partial class SharingPage : Page
{
    private readonly SharingViewModel _viewModel;
    private readonly IPersonalCloudManager _personalCloud;

    public SharingPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<SharingViewModel>();
        _personalCloud = App.Services.GetRequiredService<IPersonalCloudManager>();
        RootCombo.ItemsSource = _viewModel.Roots;
        LinksList.ItemsSource = _viewModel.Links;
        // Refresh runs before Roots.Count is read, so the first-root selection looks at the
        // collection after the refresh.
        _viewModel.Refresh();
        if (_viewModel.Roots.Count > 0)
        {
            RootCombo.SelectedIndex = 0;
        }
        Render();
    }

    private async void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        if (RootCombo.SelectedItem is not PersonalCloudRoot root)
        {
            return;
        }

        var selectedPath = await BrowseForRelativePathAsync(root.RootId);
        if (selectedPath is null)
        {
            return;
        }

        PathBox.Text = selectedPath;
    }

    private async System.Threading.Tasks.Task<string?> BrowseForRelativePathAsync(string rootId)
    {
        var panel = new StackPanel { Spacing = 8, MinWidth = 360 };
        // Relative path of the folder being shown, using '/' separators and no leading slash;
        // empty means the root. Refresh and both event handlers share and change it.
        var currentPath = "";

        var upButton = new Button { Content = Loc.Get("PersonalCloud_Up") };
        var breadcrumb = new TextBlock { Opacity = 0.8, Margin = new Thickness(0, 0, 0, 8) };
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            Height = 280
        };
        panel.Children.Add(upButton);
        panel.Children.Add(breadcrumb);
        panel.Children.Add(list);

        void Refresh()
        {
            breadcrumb.Text = currentPath.Length == 0 ? "/" : "/" + currentPath;
            // Directories sort first because true comes before false in descending order, then
            // entries sort by name. Each entry is wrapped so that DisplayMemberPath can show its
            // Name.
            list.ItemsSource = _personalCloud
                .ListEntries(rootId, currentPath)
                .OrderByDescending(x => x.IsDirectory)
                .ThenBy(x => x.Name)
                .Select(x => new CloudEntryViewModel(x))
                .ToList();
        }

        upButton.Click += (_, _) =>
        {
            if (currentPath.Length == 0)
            {
                return;
            }
            // Going up drops the last segment: "a/b/c" becomes "a/b", and "a" has no slash, so it
            // becomes "", the root.
            var idx = currentPath.LastIndexOf('/');
            currentPath = idx < 0 ? "" : currentPath.Substring(0, idx);
            Refresh();
        };
        list.DoubleTapped += (_, _) =>
        {
            if (list.SelectedItem is not CloudEntryViewModel entry || !entry.IsDirectory)
            {
                return;
            }

            // The path is replaced with the entry's own relative path rather than built by
            // appending its name.
            currentPath = entry.Entry.RelativePath;
            Refresh();
        };

        list.DisplayMemberPath = "Name";
        Refresh();

        var dialog = new ContentDialog
        {
            Title = Loc.Get("Sharing_Browse"),
            Content = panel,
            PrimaryButtonText = Loc.Get("Sharing_SelectCurrentFolder"),
            SecondaryButtonText = Loc.Get("Sharing_SelectFile"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Primary returns the folder on screen, which may be "" at the root. Secondary returns a
        // path only when a file is selected. Any other result, including Secondary with a folder
        // or nothing selected, returns null, and the caller then leaves PathBox as it is.
        if (result == ContentDialogResult.Primary)
        {
            return currentPath;
        }
        if (result == ContentDialogResult.Secondary
            && list.SelectedItem is CloudEntryViewModel selected
            && !selected.IsDirectory)
        {
            return selected.Entry.RelativePath;
        }

        return null;
    }

    private void OnCreateLinkClick(object sender, RoutedEventArgs e)
    {
        if (RootCombo.SelectedItem is not PersonalCloudRoot root)
        {
            return;
        }
        var path = PathBox.Text;
        if (path is null || path.Length == 0)
        {
            ShowError(Loc.Get("Sharing_ChoosePathFirst"));
            return;
        }

        var expiryDays = ExpiryDaysBox.Value;
        // A value above zero sets an expiry, for example 7 gives UtcNow plus seven days. Zero or
        // less passes null. The download limit works the same way, and the int cast drops any
        // fraction.
        DateTimeOffset? expiry = expiryDays > 0 ? DateTimeOffset.UtcNow.AddDays(expiryDays) : null;
        int? maxDownloads = MaxDownloadsBox.Value > 0 ? (int)MaxDownloadsBox.Value : null;
        var password = PasswordBox.Password;
        string? passwordOrNull = password is null || password.Length == 0 ? null : password;

        // Any earlier error is cleared before trying. On failure the view model's ErrorMessage is
        // shown and the form keeps its values.
        ShowError(null);
        if (!_viewModel.CreateLink(root.RootId, path, passwordOrNull, expiry, maxDownloads))
        {
            ShowError(_viewModel.ErrorMessage);
            return;
        }

        // The form is reset only after a successful create.
        PathBox.Text = "";
        PasswordBox.Password = "";
        ExpiryDaysBox.Value = 0;
        MaxDownloadsBox.Value = 0;
        Render();
    }

    private void OnRevokeLinkClick(object sender, RoutedEventArgs e)
    {
        // The link is read from the clicked button's Tag. A sender without a ShareLinkViewModel
        // tag is ignored.
        if (sender is not Button button || button.Tag is not ShareLinkViewModel link)
        {
            return;
        }

        _viewModel.RevokeLink(link.LinkId);
        Render();
    }

    private async void OnSearchClick(object sender, RoutedEventArgs e)
    {
        var results = await _viewModel.SearchAsync(SearchBox.Text);
        SearchResultText.Visibility = Visibility.Visible;
        SearchResultText.Text = results.Count == 0
            ? Loc.Get("Sharing_SearchNotImplemented")
            : $"{results.Count} results";
    }

    private void Render()
    {
        LinksEmptyText.Visibility = _viewModel.Links.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        // A null or empty message collapses the error text, so ShowError(null) hides it.
        ErrorText.Visibility = message is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
    }
}
