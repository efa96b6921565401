namespace NorneLio.App;

using System.Runtime.InteropServices;

internal static partial class NativeFolderPicker
{
    // The shell's common file open dialog (CLSID_FileOpenDialog); creating it through COM
    // yields the object PickSingleFolder drives through IFileDialog.
    [ComImport]
    [Guid("dc1c5a9c-e88a-4dde-a5a1-60f82a20aef7")]
    [ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialogCoClass
    {
    }
}
