using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Names this PC and either registers it as a new device or reclaims one of
/// the user's recoverable devices.
/// </summary>
public sealed partial class DeviceSetupViewModel : ObservableObject
{
    private readonly IPeerDeviceRegistrar _registrar;
    private readonly IIdentityStore _identityStore;

    public DeviceSetupViewModel(IPeerDeviceRegistrar registrar, IIdentityStore identityStore)
    {
        _registrar = registrar;
        _identityStore = identityStore;
        _deviceName = "";
    }

    [ObservableProperty] private string _deviceName;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Raised once the device is registered (new or reclaimed).</summary>
    public event EventHandler? DeviceRegistered;

    /// <summary>Prefills the name with the last-registered name, falling back to the host name.</summary>
    public void LoadDefaults()
    {
        // The saved name comes first. The machine name is used only when no saved name exists.
        DeviceName = _identityStore.SavedDeviceName() ?? Environment.MachineName;
    }

    public Task<IReadOnlyList<PeerDevice>> GetRecoverableDevicesAsync() =>
        _registrar.GetRecoverableDevicesAsync();

    [RelayCommand]
    private async Task ReclaimAsync(string deviceId)
    {
        string name = DeviceName.Trim();
        // The name is trimmed, and an empty name or one over 128 characters is rejected before any
        // server call. SaveAsync applies the same rule.
        if (name.Length is 0 or > 128)
        {
            ErrorMessage = Loc.Get("Err_GivePcName");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await _registrar.ReclaimAsync(deviceId, name);
            // Raised only after success. Any failure leaves the page open with ErrorMessage set.
            DeviceRegistered?.Invoke(this, EventArgs.Empty);
        }
        catch (PeerApiException ex)
        {
            // Server errors are shown as they arrive. Other exceptions are wrapped in a localized
            // message.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotRestorePc", ex.Message);
        }
        finally
        {
            // Cleared in finally, so the page is never left busy after an error.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        string name = DeviceName.Trim();
        if (name.Length is 0 or > 128)
        {
            ErrorMessage = Loc.Get("Err_GivePcName");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await RegisterWithRevokedRecoveryAsync(name);
            DeviceRegistered?.Invoke(this, EventArgs.Empty);
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotRegisterPc", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Registers the device. If the server answers that the device is revoked,
    /// the local identity is reset and registration is tried once more; any
    /// other failure is passed on as-is.
    /// </summary>
    private async Task RegisterWithRevokedRecoveryAsync(string name)
    {
        try
        {
            await _registrar.RegisterAsync(name);
        }
        catch (PeerApiException ex) when (ex.ErrorCode == "device_revoked" || ex.Message.Contains("revoked", StringComparison.OrdinalIgnoreCase))
        {
            // Only one retry. If the second attempt fails, the error is not caught here and
            // reaches SaveAsync's handlers.
            _identityStore.ResetIdentity();
            await _registrar.RegisterAsync(name);
        }
    }
}
