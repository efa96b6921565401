using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneLio.Core.Interfaces;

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
