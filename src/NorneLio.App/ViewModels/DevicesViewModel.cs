/*
 * View model for a devices page. RefreshAsync registers this PC if needed, fetches the account's
 * devices and the trusted devices through the session manager, and fills three observable
 * collections from one DeviceLists.Build result. Rename, RevokeAsync, RevokeDeviceAsync and
 * SetPermissionAsync then act on rows in those collections and patch them in place instead of
 * reloading. Every operation reports failures through ErrorMessage instead of throwing, so the
 * bound view reads errors from that one property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Dispatching;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

public sealed partial class DevicesViewModel : ObservableObject
{
    private readonly IPeerApiClient _api;
    private readonly IPeerSessionManager _sessionManager;
    private readonly IIdentityStore _identityStore;
    private readonly IPeerDeviceRegistrar _registrar;
    private readonly IAppLogger _logger;
    private readonly IDeviceNicknameStore _nicknames;

    /// <summary>
    /// The toolkit's source generator turns these fields into the bindable ThisDeviceName,
    /// ErrorMessage and IsBusy properties, and [RelayCommand] methods below become RefreshCommand,
    /// RevokeCommand and RevokeDeviceCommand.
    /// </summary>
    [ObservableProperty] private string _thisDeviceName = "";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    public DevicesViewModel(
        IPeerApiClient api,
        IPeerSessionManager sessionManager,
        IIdentityStore identityStore,
        IPeerDeviceRegistrar registrar,
        IAppLogger logger,
        IDeviceNicknameStore nicknames)
    {
        _api = api;
        _sessionManager = sessionManager;
        _identityStore = identityStore;
        _registrar = registrar;
        _logger = logger;
        _nicknames = nicknames;
    }

    /// <summary>The signed in account's own devices, with whether each has a trust link.</summary>
    public ObservableCollection<DeviceRow> MyDevices { get; } = new();
    public ObservableCollection<DeviceRow> TrustedDevices { get; } = new();
    public ObservableCollection<PeerDevice> SendableDevices { get; } = new();

    public event EventHandler? DeviceRevoked;

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The saved name is read before registration, so the machine name only fills in while
            // no name has been saved yet.
            ThisDeviceName = _identityStore.SavedDeviceName() ?? Environment.MachineName;
            await _registrar.EnsureRegisteredAsync();

            // The name is read again after registration. If it is still empty, this PC is treated
            // as revoked: listeners are told and the lists are left untouched, while the finally
            // block still clears IsBusy.
            if (string.IsNullOrEmpty(_identityStore.SavedDeviceName()))
            {
                DeviceRevoked?.Invoke(this, EventArgs.Empty);
                return;
            }

            // The two calls run one after the other. If either throws, the collections below are
            // never cleared, so the view keeps the previous lists next to the error.
            IReadOnlyList<PeerDevice> owned = await _sessionManager.ExecuteAsync((token, ct) => _api.ListDevicesAsync(token, ct));
            IReadOnlyList<PeerDevice> trusted = await _sessionManager.ExecuteAsync((token, ct) => _api.ListTrustedDevicesAsync(token, ct));

            DeviceListing listing = DeviceLists.Build(owned, trusted, IsThisPc);
            _logger.Info("Devices", $"/peer/devices returned {owned.Count}, /peer/trusted-devices returned {trusted.Count}.");


            // Each list is cleared and refilled only after both calls have succeeded and the
            // listing is built.
            MyDevices.Clear();
            foreach (AccountDevice account in listing.AccountDevices)
            {
                if (!account.IsTrusted)
                {
                    _logger.Info("Devices",
                        "Account device " + Describe(account.Device)
                        + " has no trust link, so its trust actions stay hidden. It is not in /peer/trusted-devices.");
                }
                // Own-account rows keep their trust flag, so an untrusted account device still
                // appears here, only without trust actions.
                MyDevices.Add(new DeviceRow(account.Device, account.IsTrusted, isOwnAccountDevice: true));
            }

            TrustedDevices.Clear();
            foreach (PeerDevice device in listing.OtherAccountDevices)
            {
                TrustedDevices.Add(new DeviceRow(device, isTrusted: true, isOwnAccountDevice: false));
            }

            SendableDevices.Clear();
            foreach (PeerDevice device in listing.Sendable)
            {
                SendableDevices.Add(device);
            }

            _logger.Info("Devices",
                $"Lists built: {MyDevices.Count} account device(s) "
                + $"({MyDevices.Count(r => r.IsTrusted)} of them trusted), {TrustedDevices.Count} from other accounts.");
        }
        catch (PeerApiException ex)
        {
            // A peer error already carries a message meant for display. Any other exception is
            // wrapped in a localized text.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotLoadDevices", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Saves a device's nickname and shows it straight away, without another call to the peer.</summary>
    public void Rename(DeviceRow row, string nickname)
    {
        // Without an ID there is no key for the nickname store, so nothing is saved and no row
        // changes.
        string? deviceId = row.Device.DeviceId;
        if (string.IsNullOrEmpty(deviceId))
        {
            return;
        }

        _nicknames.Set(deviceId, nickname);

        foreach (ObservableCollection<DeviceRow> rows in new[] { MyDevices, TrustedDevices })
        {
            int index = rows.IndexOf(row);
            if (index >= 0)
            {
                // Setting an item at the same index raises a Replace change, which makes bound
                // views rebuild that row. The new row carries the same device and flags, and no
                // peer call is made.
                rows[index] = new DeviceRow(row.Device, row.IsTrusted, row.IsOwnAccountDevice);
            }
        }
    }

    private static string Describe(PeerDevice device) =>
        $"'{device.Name}' (id={device.DeviceId}, platform={device.Platform}, state={device.State})";

    /// <summary>
    /// True when this entry is the account's record of this very PC.
    /// Compared with all the identifiers we hold, not just the server's device ID.
    /// </summary>
    private bool IsThisPc(PeerDevice device)
    {
        // The three identifiers are read from the store on every call, so a registration done
        // earlier in the same refresh is already taken into account.
        return PeerDeviceIdentity.IsLocal(
            device,
            _identityStore.RegisteredDeviceId,
            _identityStore.InstallationId,
            _identityStore.PublicKeyFingerprint);
    }

    [RelayCommand]
    private async Task RevokeAsync(DeviceRow row)
    {
        string? deviceId = row.Device.DeviceId;
        if (deviceId == null) return;
        try
        {
            // The lists change only after the server call succeeds. On failure they stay as they
            // were.
            await _sessionManager.ExecuteAsync((token, ct) => _api.RemoveTrustedDeviceAsync(token, deviceId, ct));
            TrustedDevices.Remove(row);
            int index = MyDevices.IndexOf(row);
            if (index >= 0)
            {
                // The device stays in the account list and loses only its trust flag.
                // SendableDevices is not touched here.
                MyDevices[index] = new DeviceRow(row.Device, isTrusted: false, isOwnAccountDevice: true);
            }
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotRevokeDevice", ex.Message);
        }
    }

    /// <summary>
    /// Revokes one of the signed in account's own devices and drops it from every list.
    /// </summary>
    [RelayCommand]
    private async Task RevokeDeviceAsync(DeviceRow row)
    {
        string? deviceId = row.Device.DeviceId;
        if (deviceId == null) return;
        try
        {
            await _sessionManager.ExecuteAsync((token, ct) => _api.RevokeDeviceAsync(token, deviceId, ct));
            Remove(deviceId, row);
            _logger.Info("Devices", $"Revoked account device {Describe(row.Device)}.");
        }
        catch (PeerApiException ex) when (ex.ErrorCode == "device_revoked")
        {
            // Already gone server side. Drop the row rather than leaving a dead one behind.
            Remove(deviceId, row);
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotRevokeDevice", ex.Message);
        }
    }

    /// <summary>
    /// MyDevices is matched by the row object, while the other two lists are matched by device ID.
    /// A copy of a device that appears in several lists is therefore removed everywhere.
    /// </summary>
    private void Remove(string deviceId, DeviceRow row)
    {
        MyDevices.Remove(row);
        // ToList takes a snapshot first, because removing items from an ObservableCollection while
        // it is being enumerated throws.
        foreach (DeviceRow other in TrustedDevices.Where(r => SameDevice(r.Device, deviceId)).ToList())
        {
            TrustedDevices.Remove(other);
        }
        foreach (PeerDevice device in SendableDevices.Where(d => SameDevice(d, deviceId)).ToList())
        {
            SendableDevices.Remove(device);
        }
    }

    /// <summary>
    /// IDs are compared ignoring case, so "ABC" matches "abc".
    /// </summary>
    private static bool SameDevice(PeerDevice device, string deviceId) =>
        string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets only the permission the user changed. The others are sent as null.
    /// </summary>
    public async Task<bool> SetPermissionAsync(PeerDevice device, TrustPermission permission, bool value)
    {
        // A missing ID returns false without setting ErrorMessage.
        string? deviceId = device.DeviceId;
        if (deviceId == null) return false;
        try
        {
            // Each permission owns one fixed argument slot, in the order AutoReceive, Browse,
            // Backup, Sync, Clipboard, Stream, RemoteManage, Upload. For example, Browse set to
            // true sends null, true, then six nulls. An unlisted value throws when the lambda
            // runs.
            await _sessionManager.ExecuteAsync((token, ct) => permission switch
            {
                TrustPermission.AutoReceive =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, value, null, null, null, null, null, null, null, ct),
                TrustPermission.Browse =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, null, value, null, null, null, null, null, null, ct),
                TrustPermission.Backup =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, null, null, value, null, null, null, null, null, ct),
                TrustPermission.Sync =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, null, null, null, value, null, null, null, null, ct),
                TrustPermission.Clipboard =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, null, null, null, null, value, null, null, null, ct),
                TrustPermission.Stream =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, null, null, null, null, null, value, null, null, ct),
                TrustPermission.RemoteManage =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, null, null, null, null, null, null, value, null, ct),
                TrustPermission.Upload =>
                    _api.UpdateTrustedDevicePermissionsAsync(token, deviceId, null, null, null, null, null, null, null, value, ct),
                _ => throw new ArgumentOutOfRangeException(nameof(permission))
            });
            // True only after the server call completes. Every failure path returns false and sets
            // ErrorMessage.
            return true;
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotUpdatePermission", ex.Message);
            return false;
        }
    }
}
