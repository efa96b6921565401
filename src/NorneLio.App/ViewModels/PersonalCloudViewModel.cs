/*
 * Mirrors a cloud manager's roots, and the contents of one open folder, into two bound
 * collections, rebuilding each in full after any change. Opening a root resets the path to its top
 * level. Opening a folder, moving up, or changing entries then reloads Entries from the current
 * root and path. The add, create, rename and delete operations catch manager failures, put a
 * display message in ErrorMessage and return false. RemoveRoot lets exceptions propagate.
 */
using System.Collections.ObjectModel;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Backs the Personal Cloud page: browse this device's own roots and the entries inside
/// them. <see cref="Roots"/> and <see cref="Entries"/> are plain ObservableCollections the
/// page list views bind directly; <see cref="CurrentRootId"/>/<see cref="CurrentRelativePath"/>
/// track where in the tree the page currently is.
/// </summary>
public sealed class PersonalCloudViewModel
{
    private readonly IPersonalCloudManager _manager;

    public PersonalCloudViewModel(IPersonalCloudManager manager)
    {
        _manager = manager;
        Roots = new ObservableCollection<PersonalCloudRootViewModel>();
        Entries = new ObservableCollection<CloudEntryViewModel>();
        CurrentRelativePath = "";
    }

    public ObservableCollection<PersonalCloudRootViewModel> Roots { get; }

    public ObservableCollection<CloudEntryViewModel> Entries { get; }

    /// <summary>Root id of the currently open folder, or null at the root-list level.</summary>
    public string? CurrentRootId { get; private set; }

    /// <summary>Relative path of the currently opened folder within <see cref="CurrentRootId"/> — "" at a root's top level.</summary>
    public string CurrentRelativePath { get; private set; }

    public string? ErrorMessage { get; private set; }

    /// <summary>
    /// Searched again on every read, so it is null when no root is open or when the open root id no
    /// longer appears in Roots.
    /// </summary>
    public PersonalCloudRootViewModel? CurrentRoot =>
        Roots.FirstOrDefault(r => r.RootId == CurrentRootId);

    public void RefreshRoots()
    {
        Roots.Clear();
        foreach (var root in _manager.GetRoots())
        {
            // A root whose storage info can't be read is still listed, with zero total and free
            // bytes, rather than failing the whole refresh.
            CloudStorageInfo info;
            try
            {
                info = _manager.GetStorageInfo(root.RootId);
            }
            catch
            {
                info = new CloudStorageInfo { TotalBytes = 0, FreeBytes = 0 };
            }
            Roots.Add(new PersonalCloudRootViewModel(root, info));
        }
    }

    public bool AddRoot(string path, string? displayName)
    {
        try
        {
            _manager.AddRoot(path, displayName);
            RefreshRoots();
            ErrorMessage = null;
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = RemoteErrors.ForDisplay(ex);
            return false;
        }
    }

    public void RemoveRoot(string rootId)
    {
        _manager.RemoveRoot(rootId);
        RefreshRoots();
        // If the removed root was the one being browsed, browsing ends so Entries no longer show
        // folders of a root that is gone.
        if (CurrentRootId == rootId)
        {
            CloseBrowse();
        }
    }

    public void OpenRoot(string rootId)
    {
        CurrentRootId = rootId;
        // Each root starts at its top level, because a path left over from another root would not
        // apply here.
        CurrentRelativePath = "";
        RefreshEntries();
    }

    public void OpenFolder(string relativePath)
    {
        CurrentRelativePath = relativePath;
        RefreshEntries();
    }

    /// <summary>Back up one level; false when already at the root's top level.</summary>
    public bool NavigateUp()
    {
        if (string.IsNullOrEmpty(CurrentRelativePath))
        {
            return false;
        }
        // Drops the last path segment: "a/b/c" becomes "a/b", and "a", which has no slash, becomes
        // "".
        var lastSlash = CurrentRelativePath.LastIndexOf('/');
        CurrentRelativePath = lastSlash < 0 ? "" : CurrentRelativePath[..lastSlash];
        RefreshEntries();
        return true;
    }

    public void CloseBrowse()
    {
        CurrentRootId = null;
        CurrentRelativePath = "";
        Entries.Clear();
    }

    public void RefreshEntries()
    {
        Entries.Clear();
        // A message left by an earlier failure is cleared on each reload. With no open root the
        // list simply stays empty.
        ErrorMessage = null;
        if (CurrentRootId is not { } rootId)
        {
            return;
        }

        try
        {
            // Descending on IsDirectory puts folders before files, then names sort
            // case-insensitively, so folder "b" comes before file "A.txt".
            var sorted = _manager
                .ListEntries(rootId, CurrentRelativePath)
                .OrderByDescending(e => e.IsDirectory)
                .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var entry in sorted)
            {
                Entries.Add(new CloudEntryViewModel(entry));
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = RemoteErrors.ForDisplay(ex);
        }
    }

    public bool CreateFolder(string name)
    {
        // With no open root there is no target folder, so this returns false without setting
        // ErrorMessage.
        if (CurrentRootId is not { } rootId)
        {
            return false;
        }
        try
        {
            _manager.CreateFolder(rootId, CurrentRelativePath, name);
            RefreshEntries();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = RemoteErrors.ForDisplay(ex);
            return false;
        }
    }

    public bool Rename(CloudEntry entry, string newName)
    {
        if (CurrentRootId is not { } rootId)
        {
            return false;
        }
        try
        {
            // Addresses the entry by its own path from the root, not by CurrentRelativePath.
            _manager.Rename(rootId, entry.RelativePath, newName);
            RefreshEntries();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = RemoteErrors.ForDisplay(ex);
            return false;
        }
    }

    public bool Delete(CloudEntry entry)
    {
        if (CurrentRootId is not { } rootId)
        {
            return false;
        }
        try
        {
            _manager.Delete(rootId, entry.RelativePath);
            RefreshEntries();
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = RemoteErrors.ForDisplay(ex);
            return false;
        }
    }
}
