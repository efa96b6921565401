using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;

namespace NorneLio.App.ViewModels;

/// <summary>Where the registration screen's single flow is right now.</summary>
public enum RegisterStage
{
    /// <summary>Display name, email and password are still being filled in.</summary>
    EnterDetails,

    /// <summary>The verification code has been sent and is being entered.</summary>
    VerifyEmail,

    /// <summary>The account is verified and a username is being chosen.</summary>
    ChooseUsername,
}

/// <summary>
/// Drives the platform's three-step registration flow — enter your details, verify your email, then
/// pick a username.
/// </summary>
/// <remarks>
/// <see cref="ChooseUsernameAsync"/> ends with <see cref="Registered"/> on success.
/// </remarks>
public sealed partial class RegisterViewModel : ObservableObject
{
    private readonly IPeerApiClient api;
    private readonly ISessionStore sessionStore;
    private readonly IIdentityStore identityStore;

    /// <summary>Whether the screen is collecting details, waiting on a verification code, or choosing a username.</summary>
    [ObservableProperty] private RegisterStage _stage = RegisterStage.EnterDetails;

    [ObservableProperty] private string _displayName = "";

    [ObservableProperty] private string _email = "";

    [ObservableProperty] private string _password = "";

    [ObservableProperty] private string _confirmPassword = "";

    [ObservableProperty] private string _verificationCode = "";

    [ObservableProperty] private string _username = "";

    /// <summary>A problem to show under the form, or null when there is none.</summary>
    [ObservableProperty] private string? _errorMessage;

    /// <summary>A note to show under the form, or null when there is none.</summary>
    [ObservableProperty] private string? _infoMessage;

    [ObservableProperty] private bool _isBusy;

    public RegisterViewModel(IPeerApiClient api, ISessionStore sessionStore, IIdentityStore identityStore)
    {
        this.api = api;
        this.sessionStore = sessionStore;
        this.identityStore = identityStore;
    }

    /// <summary>Raised once registration succeeds and the session has been saved.</summary>
    public event EventHandler? Registered;

    /// <summary>Creates the unverified account and sends the verification code to <see cref="Email"/>.</summary>
    [RelayCommand]
    private async Task RegisterAsync()
    {
        // Only email and display name are trimmed. The password is checked and sent exactly as
        // typed, so a password of spaces passes this check.
        string email = Email.Trim();
        string displayName = DisplayName.Trim();
        if (displayName.Length == 0 || email.Length == 0 || Password.Length == 0)
        {
            ErrorMessage = Loc.Get("Err_EnterNameEmailPassword");
            return;
        }

        // This is an exact comparison, so a difference in case or spacing counts as a mismatch.
        if (Password != ConfirmPassword)
        {
            ErrorMessage = Loc.Get("Err_PasswordsDontMatch");
            return;
        }

        // Validation failures return above without touching IsBusy, so busy is only set for an
        // actual call.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            string device = identityStore.SavedDeviceName() ?? Environment.MachineName;
            await api.RegisterAsync(email, Password, displayName, CurrentLocale(), CurrentTimeZone(), device);
            // The trimmed address is written back only after the call succeeds, so verify, resend
            // and complete all send the address the account was created with.
            Email = email;
            InfoMessage = Loc.Format("Info_VerificationSent", email);
            Stage = RegisterStage.VerifyEmail;
        }
        catch (PeerApiException exception) when (exception.ErrorCode == "identity_taken")
        {
            // The account already exists, is just not verified yet — carry on to where its code goes.
            Email = email;
            // This shows as an error but still moves to the code step. IsBusy is cleared by the
            // finally below on this path too.
            ErrorMessage = Loc.Get("Err_AlreadyPending");
            Stage = RegisterStage.VerifyEmail;
        }
        catch (PeerApiException exception)
        {
            // The service's own message is shown as is. Anything else, such as a network failure,
            // falls to the next catch and is wrapped in a localized sentence.
            ErrorMessage = exception.Message;
        }
        catch (Exception exception)
        {
            ErrorMessage = Loc.Format("Err_CouldNotCreateAccount", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Marks the account's email verified, so a username can be chosen.</summary>
    [RelayCommand]
    private async Task VerifyAsync()
    {
        string code = VerificationCode.Trim();
        if (code.Length == 0)
        {
            ErrorMessage = Loc.Get("Err_EnterVerificationCode");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Email is trimmed again because the field stays bound and may have been edited since
            // registering.
            await api.VerifyEmailAsync(Email.Trim(), code);
            // The stage advances only after the call returns, so a wrong code leaves the screen on
            // VerifyEmail.
            Stage = RegisterStage.ChooseUsername;
        }
        catch (PeerApiException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (Exception exception)
        {
            ErrorMessage = Loc.Format("Err_CouldNotVerifyEmail", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Claims the username, then opens the session — raising <see cref="Registered"/> on success.</summary>
    [RelayCommand]
    private async Task ChooseUsernameAsync()
    {
        // For example, "  @Alice_99 " becomes "alice_99". Lowercasing happens before the match
        // because the pattern accepts lowercase letters only.
        string username = Username.Trim().TrimStart('@').ToLowerInvariant();
        if (!UsernamePattern().IsMatch(username))
        {
            ErrorMessage = Loc.Get("Err_InvalidUsername");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            string device = identityStore.SavedDeviceName() ?? Environment.MachineName;
            // The password from the first step is sent again here, so Password must still hold it
            // at this point.
            var session = await api.CompleteRegistrationAsync(
                Email.Trim(), Password, username, identityStore.InstallationId, device);
            // The session is saved before Registered is raised, so handlers can rely on it being
            // stored. An exception from a handler is caught below like any other failure.
            sessionStore.Save(session);
            Registered?.Invoke(this, EventArgs.Empty);
        }
        catch (PeerApiException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (Exception exception)
        {
            ErrorMessage = Loc.Format("Err_CouldNotVerifyEmail", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The pattern needs a letter first, then 4 to 31 letters, digits or underscores, so a username
    /// is 5 to 32 characters long.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[a-z][a-z0-9_]{4,31}$")]
    private static partial System.Text.RegularExpressions.Regex UsernamePattern();

    /// <summary>Sends a fresh verification code, in case the first one never arrived.</summary>
    [RelayCommand]
    private async Task ResendCodeAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Nothing checks that Email is filled in before this call.
            await api.ResendVerificationAsync(Email.Trim(), CurrentLocale());
            InfoMessage = Loc.Get("Info_NewCodeSent");
        }
        catch (PeerApiException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (Exception exception)
        {
            // On failure, InfoMessage keeps its earlier note and the error appears alongside it.
            ErrorMessage = Loc.Format("Err_CouldNotResendCode", exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>The current culture as an IETF tag such as <c>en-US</c>.</summary>
    private static string CurrentLocale() => CultureInfo.CurrentCulture.Name is { Length: > 0 } name ? name : "en-US";

    /// <summary>The device's time zone as an IANA id, or the Windows id when it cannot be converted.</summary>
    private static string CurrentTimeZone() =>
        TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out string? iana) ? iana : TimeZoneInfo.Local.Id;
}
