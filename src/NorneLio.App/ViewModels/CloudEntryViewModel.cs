/*
 * Wraps cloud entries and cloud roots for display, turning raw sizes and storage figures into
 * localized text.
 */
using NorneLio.Core.Models;
using NorneLio.App.Views;

namespace NorneLio.App.ViewModels;

public sealed class CloudEntryViewModel
{
    public CloudEntryViewModel(CloudEntry entry)
    {
        Entry = entry;
    }

    public CloudEntry Entry { get; }

    public string Name => Entry.Name;

    public bool IsDirectory => Entry.IsDirectory;

    public string Kind => Loc.Get(IsDirectory ? "PersonalCloud_KindFolder" : "PersonalCloud_KindFile");

    /// <summary>
    /// Directories show an empty size instead of a byte count.
    /// </summary>
    public string SizeText => IsDirectory ? "" : TransferFormat.Bytes(Entry.Size);
}

public sealed class PersonalCloudRootViewModel
{
    /// <summary>
    /// A snapshot supplied by the caller. StorageText formats it on each read but never refreshes
    /// it.
    /// </summary>
    private readonly CloudStorageInfo _storage;

    public PersonalCloudRootViewModel(PersonalCloudRoot root, CloudStorageInfo storage)
    {
        _storage = storage;
        Root = root;
    }

    public PersonalCloudRoot Root { get; }

    public string RootId => Root.RootId;

    public string DisplayName => Root.DisplayName;

    public string LocalPath => Root.LocalPath;

    public string StorageText => Loc.Format(
        "PersonalCloud_StorageFree",
        TransferFormat.Bytes(_storage.FreeBytes),
        TransferFormat.Bytes(_storage.TotalBytes));
}
