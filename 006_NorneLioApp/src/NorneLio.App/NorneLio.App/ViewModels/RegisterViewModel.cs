using CommunityToolkit.Mvvm.ComponentModel;
using NorneLio.Core.Interfaces;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Three-stage state machine: details → email verify → username pick.
/// </summary>
public enum RegisterStage
{
    EnterDetails,
    VerifyEmail,
    ChooseUsername
}
