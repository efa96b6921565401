using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Which pairing flow stage the view is showing.
/// </summary>
public enum PairingStage
{
    ChooseRole,
    ShowingCode,      // host: show the code
    EnteringCode,     // joiner: type the code
    ConfirmingHost,   // host: show fingerprint, await user confirmation
    ConfirmingJoin,   // joiner: show fingerprint, await user confirmation
    /// <summary>
    /// Tick ignores Done and Expired. Only a role choice or Cancel starts over.
    /// </summary>
    Done,
    Expired
}
