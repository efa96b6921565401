/*
 * Shows the common file-open dialog in folder-only mode and returns the chosen file-system path
 * together with its last segment. PickSingleFolder adds the folder options to the dialog's current
 * ones and shows it owned by the given window. It then reads the result item's file-system path,
 * freeing the unmanaged string and releasing the dialog whether or not a step throws.
 */
namespace NorneLio.App;

using System.Runtime.InteropServices;

// Win32 common file dialog (IFileDialog), used as a folder picker for the
// unpackaged desktop app.

/// <summary>A folder selected in the native folder picker.</summary>
internal sealed record PickedFolder(string Path, string Name);

internal static partial class NativeFolderPicker
{
    /// <summary>
    /// These flags are ORed into the options the dialog already has, so its existing defaults are
    /// kept.
    /// </summary>
    private const uint FosPickFolders = 0x20;
    private const uint FosForceFilesystem = 0x40;
    private const uint FosPathMustExist = 0x800;
    private const uint SigdnFileSysPath = 0x80058000;
    /// <summary>
    /// Show's HRESULT is compared with this value to turn cancellation into a null result instead
    /// of an exception.
    /// </summary>
    private const int Cancelled = unchecked((int)0x800704C7);

    public static PickedFolder? PickSingleFolder(nint ownerWindow, string? title = null)
    {
        var dialog = (IFileDialog)new FileOpenDialogCoClass();
        try
        {
            dialog.GetOptions(out var options);
            dialog.SetOptions(
                options | FosPickFolders | FosForceFilesystem | FosPathMustExist);
            // A null or empty title leaves the dialog's own title in place.
            if (title is { Length: > 0 })
            {
                dialog.SetTitle(title);
            }

            var hr = dialog.Show(ownerWindow);
            if (hr == Cancelled)
            {
                return null;
            }

            // Any other failing HRESULT is thrown here, and success values pass through.
            Marshal.ThrowExceptionForHR(hr);

            dialog.GetResult(out var item);
            // The name comes back as CoTaskMem memory, and the finally frees it even if the
            // conversion or record creation throws.
            item.GetDisplayName(SigdnFileSysPath, out var namePtr);
            try
            {
                var path = Marshal.PtrToStringUni(namePtr);
                // An empty path returns null, the same as a cancel.
                return string.IsNullOrEmpty(path) ? null : new PickedFolder(path, LastSegmentOf(path));
            }
            finally
            {
                Marshal.FreeCoTaskMem(namePtr);
            }
        }
        finally
        {
            // Releases the dialog even when Show, GetResult or GetDisplayName throws.
            Marshal.ReleaseComObject(dialog);
        }
    }

    private static string LastSegmentOf(string path)
    {
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        // Trailing separators are trimmed first, so "D:\Photos\" gives "Photos". A root such as
        // "C:\" trims to "C:", where GetFileName is empty, so the full path is returned instead.
        return name.Length > 0 ? name : path;
    }

    /// <summary>
    /// ComImport calls methods by slot position, so these declarations must stay in the native
    /// order. Removing or reordering any entry, even an unused one, would call the wrong method.
    /// </summary>
    [ComImport]
    [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT so that cancellation can be checked. The other
        /// methods throw on a failing HRESULT.
        /// </summary>
        [PreserveSig]
        int Show(nint parent);

        void SetFileTypes(uint fileTypes, nint filterSpec);

        void SetFileTypeIndex(uint fileType);

        void GetFileTypeIndex(out uint fileType);

        void Advise(nint events, out uint cookie);

        void Unadvise(uint cookie);

        void SetOptions(uint options);

        void GetOptions(out uint options);

        void SetDefaultFolder(IShellItem folder);

        void SetFolder(IShellItem folder);

        void GetFolder(out IShellItem folder);

        void GetCurrentSelection(out IShellItem item);

        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);

        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);

        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);

        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);

        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);

        void GetResult(out IShellItem item);

        void AddPlace(IShellItem item, int alignment);

        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);

        void Close(int result);

        void SetClientGuid(ref Guid client);

        void ClearClientData();

        void SetFilter(nint filter);
    }

    /// <summary>
    /// Only GetDisplayName is called, but the entries before it keep it in the right slot.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, ref Guid handler, ref Guid riid, out nint result);

        void GetParent(out IShellItem parent);

        void GetDisplayName(uint form, out nint name);

        void GetAttributes(uint mask, out uint attributes);

        void Compare(IShellItem other, uint hint, out int order);
    }
}
