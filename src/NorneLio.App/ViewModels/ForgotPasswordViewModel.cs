/*
 * Drives a two-stage password reset for a view: the first command sends the trimmed email and UI
 * locale to the API and, on success, advances Stage so the second command can submit the code and
 * new password. Both commands validate locally and return with ErrorMessage set, or else raise
 * IsBusy, clear the old error, await the API, show server errors verbatim and wrap any other
 * exception in a localized message. Stage moves only forward, and only after a successful call.
 */
using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Two-step password reset: request a reset code by email, then choose a new password.
/// </summary>
public sealed partial class ForgotPasswordViewModel : ObservableObject
{
    private readonly IPeerApiClient _api;

    [ObservableProperty]
    private ForgotPasswordStage _stage = ForgotPasswordStage.EnterEmail;

    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _resetCode = "";
    [ObservableProperty] private string _newPassword = "";
    [ObservableProperty] private string _confirmPassword = "";

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _infoMessage;
    [ObservableProperty] private bool _isBusy;

    public ForgotPasswordViewModel(IPeerApiClient api)
        => _api = api;

    [RelayCommand]
    private async System.Threading.Tasks.Task RequestResetAsync()
    {
        var email = Email.Trim();
        if (email.Length == 0)
        {
            ErrorMessage = Loc.Get("Err_EnterEmail");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _api.RequestPasswordResetAsync(email, CurrentLocale());
            // Writes the trimmed value back so the second step resends exactly the address the
            // code was sent to.
            Email = email;
            InfoMessage = Loc.Format("Info_ResetCodeSent", email);
            Stage = ForgotPasswordStage.ResetPassword;
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotRequestReset", ex.Message);
        }
        finally
        {
            // Runs on success and on both catch paths, so the view is never left busy after an
            // exception.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ResetPasswordAsync()
    {
        var code = ResetCode.Trim();
        // The new password is checked untrimmed, so a password of only spaces, such as "  ",
        // passes this check.
        if (code.Length == 0 || NewPassword.Length == 0)
        {
            ErrorMessage = Loc.Get("Err_EnterResetCodeAndPassword");
            return;
        }
        if (NewPassword != ConfirmPassword)
        {
            ErrorMessage = Loc.Get("Err_PasswordsDontMatch");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _api.ResetPasswordAsync(Email.Trim(), code, NewPassword);
            Stage = ForgotPasswordStage.Done;
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotResetPassword", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private static string CurrentLocale()
        => System.Globalization.CultureInfo.CurrentCulture.Name is { Length: > 0 } name ? name : "en-US";
}
