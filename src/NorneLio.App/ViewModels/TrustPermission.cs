/*
 * Lists eight permission kinds with implicit values from zero, so reordering or inserting members
 * changes their numbers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorneLio.App.ViewModels;

public enum TrustPermission
{
    AutoReceive,
    Browse,
    Backup,
    Sync,
    Clipboard,
    Stream,
    RemoteManage,
    Upload
}
