using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Binds to the Devices-page row.
/// </summary>
public sealed class DeviceRow
{
    /// <summary>
    /// Values are fixed at construction and the row raises no change notifications. A change in
    /// trust or ownership needs a new row.
    /// </summary>
    public DeviceRow(PeerDevice device, bool isTrusted, bool isOwnAccountDevice)
    {
        Device = device;
        IsTrusted = isTrusted;
        IsOwnAccountDevice = isOwnAccountDevice;
    }

    public PeerDevice Device { get; }
    public bool IsTrusted { get; }
    public bool IsOwnAccountDevice { get; }

    /// <summary>Name shown for the device.</summary>
    public string Name => DeviceNames.Display(Device.DeviceId, Device.Name);

    public bool HasNickname => DeviceNames.Nickname(Device.DeviceId) is not null;

    /// <summary>
    /// Shown only when a nickname replaces the device's own name. A null name becomes "".
    /// </summary>
    public string OriginalNameText => Loc.Format("Devices_OriginalName", Device.Name ?? "");

    public Visibility OriginalNameVisibility => HasNickname ? Visibility.Visible : Visibility.Collapsed;

    public string Platform => Device.Platform;
    public string Model => Device.Model;
    /// <summary>
    /// Uses the localized label for this presence value, or the raw value when no label exists.
    /// </summary>
    public string Presence => Loc.TryGet("Devices_Presence_" + Device.Presence) ?? Device.Presence;

    /// <summary>Collapses the trust actions when the device isn't trusted.</summary>
    public Visibility TrustActionsVisibility => IsTrusted ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Revoking is offered only for devices of the user's own account.</summary>
    public Visibility RevokeDeviceVisibility =>
        IsOwnAccountDevice ? Visibility.Visible : Visibility.Collapsed;

    public ImageSource? PlatformImage => DevicePlatformImages.For(Device.Platform);

    /// <summary>
    /// Collapsed for unknown platforms, so the platform glyph shows instead.
    /// </summary>
    public Visibility PlatformImageVisibility =>
        PlatformImage is null ? Visibility.Collapsed : Visibility.Visible;
}
