using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using NorneLio.App.Controls;

namespace NorneLio.App;

// Substitutes looked-up string values for whatever the markup stated itself, keyed by an
// attached Uid, so the text comes from the string tables of the current language.
public static class Localize
{
    /// <summary>
    /// Setting the Uid in markup runs the substitution at once through OnUidChanged; assigning the
    /// same value again does not re-run it.
    /// </summary>
    public static readonly DependencyProperty UidProperty = DependencyProperty.RegisterAttached(
        "Uid", typeof(string), typeof(Localize), new PropertyMetadata(null, OnUidChanged));

    public static string? GetUid(DependencyObject element) => (string?)element.GetValue(UidProperty);

    public static void SetUid(DependencyObject element, string? value) => element.SetValue(UidProperty, value);

    private static void OnUidChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        // A cleared or empty Uid leaves the current text as it is rather than blanking it.
        if (e.NewValue is not (string uid and { Length: > 0 }))
            return;

        Apply(element, uid);
    }

    /// <summary>
    /// Every property is optional. A key missing from the table keeps the markup value, and a key
    /// that does not fit the element's type is ignored.
    /// </summary>
    private static void Apply(DependencyObject element, string uid)
    {
        // ToolTipService and the automation name follow the same override the visible text
        // does, so hovering an element in another language names it in that language.
        if (Loc.TryGetProperty(uid, "Text") is { } text)
            SetText(element, text);
        // Content is only set on a ContentControl; other elements with a Content key are left
        // alone.
        if (Loc.TryGetProperty(uid, "Content") is { } content && element is ContentControl control)
            control.Content = content;
        if (Loc.TryGetProperty(uid, "Header") is { } header)
            SetHeader(element, header);
        if (Loc.TryGetProperty(uid, "ToolTip") is { } toolTip)
            SetToolTip(element, toolTip);
        if (Loc.TryGetProperty(uid, "PlaceholderText") is { } placeholder)
            SetPlaceholder(element, placeholder);

        if (element is ToggleSwitch toggle)
        {
            if (Loc.TryGetProperty(uid, "OnContent") is { } on)
                toggle.OnContent = on;
            if (Loc.TryGetProperty(uid, "OffContent") is { } off)
                toggle.OffContent = off;
        }

        // A SettingRow states its text through its own Title and Description properties,
        // so those are substituted as well.
        if (element is SettingRow settingRow)
        {
            if (Loc.TryGetProperty(uid, "Title") is { } title)
                settingRow.Title = title;
            if (Loc.TryGetProperty(uid, "Description") is { } description)
                settingRow.Description = description;
        }
    }

    private static void SetToolTip(DependencyObject element, string toolTip)
    {
        ToolTipService.SetToolTip(element, toolTip);
        // Any automation name stated in the markup is replaced by the tooltip text.
        AutomationProperties.SetName(element, toolTip);
    }

    private static void SetText(DependencyObject element, string text)
    {
        // Types not listed here are ignored, so a Text key on any other element has no effect.
        switch (element)
        {
            case TextBlock textBlock:
                textBlock.Text = text;
                break;
            // Run is an inline text element rather than a control, so a Uid on a single run
            // localises just that run.
            case Run run:
                run.Text = text;
                break;
            case TextBox textBox:
                textBox.Text = text;
                break;
        }
    }

    // The header kinds differ in type but not in shape, so this keeps to a switch rather
    // than failing - a header nothing here knows about simply keeps its markup value.
    private static void SetHeader(DependencyObject element, string header)
    {
        switch (element)
        {
            case ToggleSwitch toggle:
                toggle.Header = header;
                break;
            case NumberBox numberBox:
                numberBox.Header = header;
                break;
            case TextBox textBox:
                textBox.Header = header;
                break;
            case PasswordBox passwordBox:
                passwordBox.Header = header;
                break;
            case ComboBox comboBox:
                comboBox.Header = header;
                break;
            case PivotItem pivotItem:
                pivotItem.Header = header;
                break;
        }
    }

    private static void SetPlaceholder(DependencyObject element, string placeholder)
    {
        switch (element)
        {
            case TextBox textBox:
                textBox.PlaceholderText = placeholder;
                break;
            case PasswordBox passwordBox:
                passwordBox.PlaceholderText = placeholder;
                break;
            case ComboBox comboBox:
                comboBox.PlaceholderText = placeholder;
                break;
        }
    }
}
