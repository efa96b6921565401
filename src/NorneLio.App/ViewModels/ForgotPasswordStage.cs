using CommunityToolkit.Mvvm.ComponentModel;

namespace NorneLio.App.ViewModels;

/// <summary>
/// State machine: EnterEmail → ResetPassword → Done.
/// </summary>
public enum ForgotPasswordStage
{
    /// <summary>
    /// The view model only moves forward through these stages and never back to EnterEmail.
    /// </summary>
    EnterEmail,
    ResetPassword,
    Done
}
