using Microsoft.Extensions.DependencyInjection;
using NorneLio.Core.Abstractions;

namespace NorneLio.App;

// How a device is called everywhere the user reads a list of them. The nickname a device was
// given locally always wins: it is what the person typed, while the reported name is only the
// device's own word for itself.
internal static class DeviceNames
{
    /// <summary>
    /// The store is looked up on every call, so before App.Services exists every nickname is simply
    /// null.
    /// </summary>
    private static IDeviceNicknameStore? Store => App.Services?.GetService<IDeviceNicknameStore>();

    public static string Display(string deviceId, string? reportedName) => Nickname(deviceId) ?? reportedName ?? "";

    public static string? Nickname(string deviceId)
    {
        if (deviceId is not { Length: > 0 })
            return null;
        var nickname = Store?.Get(deviceId);
        // An empty stored nickname counts as none, so Display falls through to the reported name.
        return nickname is { Length: > 0 } ? nickname : null;
    }
}
