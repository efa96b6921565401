using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Login: email + password.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly IPeerApiClient _api;
    private readonly ISessionStore _sessionStore;
    private readonly IIdentityStore _identityStore;

    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isBusy;

    public LoginViewModel(IPeerApiClient api, ISessionStore sessionStore, IIdentityStore identityStore)
    {
        _api = api;
        _sessionStore = sessionStore;
        _identityStore = identityStore;
    }

    /// <summary>Raised when login or registration succeeds.</summary>
    public event EventHandler? LoggedIn;

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Whitespace-only input counts as empty. Only the email is trimmed before sending, and the
        // password goes as typed.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = Loc.Get("Err_EnterEmailPassword");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var deviceName = _identityStore.SavedDeviceName() ?? Environment.MachineName;

            var session = await _api.LoginAsync(
                Email.Trim(), Password, _identityStore.InstallationId, deviceName);

            // The session is saved before LoggedIn fires, so handlers can already rely on it.
            _sessionStore.Save(session);
            LoggedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (PeerApiException ex) when (ex.ErrorCode == "registration_incomplete")
        {
            // The account exists but its registration was never completed;
            // a random username is assigned here so the user can be signed
            // in without extra friction.
            await AutoCompleteRegistrationAsync(
                Email.Trim(), Password, _identityStore.SavedDeviceName() ?? Environment.MachineName);
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotSignIn", ex.Message);
        }
        finally
        {
            // The finally block also runs after the awaited auto-completion in the catch, so
            // IsBusy stays set through that second request.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Completes registration without asking for a username. On the rare
    /// chance this random username is taken, it fails honestly rather than
    /// retrying silently.
    /// </summary>
    private async Task AutoCompleteRegistrationAsync(string email, string password, string deviceName)
    {
        // Next excludes its upper bound, so names run from user100000 to user999999, always six
        // digits.
        var generatedUsername = "user" + Random.Shared.Next(100_000, 1_000_000);
        try
        {
            var session = await _api.CompleteRegistrationAsync(
                email,
                password,
                generatedUsername,
                _identityStore.InstallationId,
                deviceName);

            _sessionStore.Save(session);

            // Surface it as a gentle status note, not an error.
            ErrorMessage = Loc.Format("Info_UsernameAutoAssigned", generatedUsername);

            // This is raised while ErrorMessage still holds the assigned-username note, so a
            // listener can read it.
            LoggedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotSignIn", ex.Message);
        }
    }
}
