/*
 * Hosts the personal-cloud screen: the user manages the folders shared from this device and
 * browses or edits the entries inside one of them, while a view model resolved from the app's
 * service container does the actual work. Both lists bind straight to the view model's Roots and
 * Entries collections, so each handler calls a view-model method and then a Render method that
 * only adjusts visibility and the breadcrumb. Handlers that change data clear the error line first
 * and show the view model's ErrorMessage when the call returns false. Sharing, removing and
 * deleting each wait for a confirmation dialog whose default button is Cancel.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Extensions.DependencyInjection;
using NorneLio.App.ViewModels;

namespace NorneLio.App.Views;

/// <summary>
/// Personal cloud: a list of roots the device shares, with inline
/// browse/edit. Adding a root opens the shared native folder picker; the page
/// itself does no filesystem work.
/// </summary>
public sealed partial class PersonalCloudPage : Page
{
    /// <summary>
    /// Single view model for the page's lifetime; its Roots, Entries and current-root state are
    /// what every Render method reads.
    /// </summary>
    private readonly PersonalCloudViewModel _viewModel;

    public PersonalCloudPage()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model is not registered, so construction fails
        // rather than leaving the page half bound.
        _viewModel = App.Services.GetRequiredService<PersonalCloudViewModel>();
        RootsList.ItemsSource = _viewModel.Roots;
        EntriesList.ItemsSource = _viewModel.Entries;
        // Roots are loaded before RenderRoots so the empty-state text reflects the loaded count
        // instead of an unfilled list.
        _viewModel.RefreshRoots();
        RenderRoots();
    }

    private async void OnAddRootClick(object sender, RoutedEventArgs e)
    {
        App.MainWindowInstance?.Activate();
        // The picker is parented to the main window's handle; a null result means nothing was
        // chosen and nothing is shared.
        var picked = NativeFolderPicker.PickSingleFolder(WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindowInstance), null);
        if (picked == null) return;

        // Confirm the share against the shown disclosure — never
        // silently share a path the picker handed back.
        var confirm = new ContentDialog
        {
            Title = Loc.Get("PersonalCloud_ConfirmAddTitle"),
            Content = Loc.Format("PersonalCloud_ConfirmAddBody", picked.Path),
            PrimaryButtonText = Loc.Get("PersonalCloud_ConfirmAddYes"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        // Closing or dismissing the dialog returns anything other than Primary, so only an
        // explicit yes reaches AddRoot.
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        // Clears any earlier message so a successful add does not leave a stale error showing.
        ShowError(null);
        if (!_viewModel.AddRoot(picked.Path, picked.Name))
        {
            ShowError(_viewModel.ErrorMessage);
        }
        RenderRoots();
    }

    private void OnOpenRootClick(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its row view model in Tag; a click from anything else is
        // ignored.
        if (sender is Button button && button.Tag is PersonalCloudRootViewModel row)
        {
            _viewModel.OpenRoot(row.RootId);
            RenderBrowse();
        }
    }

    private async void OnRemoveRootClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button button && button.Tag is PersonalCloudRootViewModel row))
            return;
        var confirm = new ContentDialog
        {
            Title = Loc.Get("PersonalCloud_RemoveRootTitle"),
            Content = Loc.Format("PersonalCloud_RemoveRootBody", row.DisplayName),
            PrimaryButtonText = Loc.Get("PersonalCloud_Remove"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        // Both renders follow removal so the roots empty text and the choice between the roots and
        // browse panels are recomputed from the view model's updated state.
        _viewModel.RemoveRoot(row.RootId);
        RenderRoots();
        RenderBrowse();
    }

    private void RenderRoots()
    {
        RootsEmptyText.Visibility = _viewModel.Roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnNavigateUpClick(object sender, RoutedEventArgs e)
    {
        // When NavigateUp reports false the view leaves browsing entirely, and RenderBrowse then
        // shows the roots panel once CurrentRootId is null.
        if (!_viewModel.NavigateUp())
        {
            _viewModel.CloseBrowse();
        }
        RenderBrowse();
    }

    private void OnEntryTapped(object sender, TappedRoutedEventArgs e)
    {
        // Only directory entries react to a tap; tapping a file does nothing.
        if (sender is TextBlock text && text.Tag is CloudEntryViewModel row && row.IsDirectory)
        {
            _viewModel.OpenFolder(row.Entry.RelativePath);
            RenderBrowse();
        }
    }

    private async void OnNewFolderClick(object sender, RoutedEventArgs e)
    {
        var box = new TextBox { PlaceholderText = Loc.Get("PersonalCloud_NewFolderPlaceholder") };
        var dialog = new ContentDialog
        {
            Title = Loc.Get("PersonalCloud_NewFolder"),
            Content = box,
            PrimaryButtonText = Loc.Get("PersonalCloud_Create"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var name = box.Text;
        // An empty name is dropped silently, with no view-model call and no error.
        if (name == null || name.Length == 0) return;
        ShowError(null);
        if (!_viewModel.CreateFolder(name))
        {
            ShowError(_viewModel.ErrorMessage);
        }
        RenderBrowse();
    }

    private async void OnRenameEntryClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button button && button.Tag is CloudEntryViewModel row))
            return;
        var box = new TextBox { Text = row.Name };
        var dialog = new ContentDialog
        {
            Title = Loc.Get("PersonalCloud_Rename"),
            Content = box,
            PrimaryButtonText = Loc.Get("PersonalCloud_Rename"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var name = box.Text;
        // An unchanged or empty name skips the rename call, so no error or refresh results from a
        // no-op edit.
        if (name == null || name.Length == 0 || name == row.Name) return;
        ShowError(null);
        if (!_viewModel.Rename(row.Entry, name))
        {
            ShowError(_viewModel.ErrorMessage);
        }
        RenderBrowse();
    }

    private async void OnDeleteEntryClick(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button button && button.Tag is CloudEntryViewModel row))
            return;
        var confirm = new ContentDialog
        {
            Title = Loc.Get("PersonalCloud_DeleteTitle"),
            Content = Loc.Format("PersonalCloud_DeleteBody", row.Name),
            PrimaryButtonText = Loc.Get("PersonalCloud_Delete"),
            CloseButtonText = Loc.Get("Devices_Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

        ShowError(null);
        if (!_viewModel.Delete(row.Entry))
        {
            ShowError(_viewModel.ErrorMessage);
        }
        RenderBrowse();
    }

    private void RenderBrowse()
    {
        // A non-null CurrentRootId means a root is open; otherwise only the roots panel is shown
        // and the breadcrumb is left untouched.
        bool inRoot = _viewModel.CurrentRootId != null;
        RootsPanel.Visibility = inRoot ? Visibility.Collapsed : Visibility.Visible;
        BrowsePanel.Visibility = inRoot ? Visibility.Visible : Visibility.Collapsed;
        if (!inRoot) return;

        string path = _viewModel.CurrentRelativePath;
        // With root "Photos" and path "a/b" the breadcrumb reads "Photos/a/b"; an empty path shows
        // just "Photos". If CurrentRoot were null with a path, C# concatenation would yield
        // "/a/b".
        BreadcrumbText.Text = (path == null || path.Length == 0)
            ? (_viewModel.CurrentRoot?.DisplayName ?? "")
            : _viewModel.CurrentRoot?.DisplayName + "/" + path;
        EntriesEmptyText.Visibility = _viewModel.Entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string? message)
    {
        ErrorText.Text = message ?? "";
        // An empty string hides the error line just like null does.
        ErrorText.Visibility = !string.IsNullOrEmpty(message) ? Visibility.Visible : Visibility.Collapsed;
    }
}
