using CommunityToolkit.Mvvm.ComponentModel;
using NorneLio.Core.Interfaces;

namespace NorneLio.App.ViewModels;

/// <summary>
/// State machine: EnterEmail → ResetPassword → Done.
/// </summary>
public enum ForgotPasswordStage
{
    EnterEmail,
    ResetPassword,
    Done
}
