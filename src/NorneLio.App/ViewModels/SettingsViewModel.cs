using CommunityToolkit.Mvvm.ComponentModel;

namespace NorneLio.App.ViewModels;

/// <summary>Backs the settings dialog, whose only choice is the language to use.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>The language tag for English.</summary>
    public const string EnglishTag = "en-US";

    /// <summary>The language tag for Russian.</summary>
    public const string RussianTag = "ru-RU";

    /// <summary>The language tag currently shown as selected.</summary>
    [ObservableProperty] private string _selectedLanguageTag = Loc.Language;

    /// <summary>Applies a language chosen from the list.</summary>
    public bool ApplyLanguage(string tag)
    {
        // On false, the selection and the Windows override are both left unchanged.
        if (!Loc.SetLanguage(tag))
        {
            return false;
        }

        // Tell Windows too, so dialogs and system-supplied text follow along.
        try
        {
            // Windows is given Loc.Language rather than the requested tag, so it gets whatever Loc
            // settled on. A failure here is ignored, and the in-app language change still counts.
            Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = Loc.Language;
        }
        catch
        {
        }

        // The selection is also taken from Loc.Language, so it shows the language actually
        // applied.
        SelectedLanguageTag = Loc.Language;
        return true;
    }
}
