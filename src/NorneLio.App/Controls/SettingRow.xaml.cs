/*
 * A settings row whose dependency properties are pushed straight into named parts of its markup by
 * property-changed callbacks rather than by bindings. Title fills a text block, Description fills
 * a second text block that collapses when empty, Value becomes the content of a presenter, and
 * ShowDivider sets a top border. Because the content property is Value, anything written between
 * the control's tags lands in that presenter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorneLio.App.Controls;

[Microsoft.UI.Xaml.Markup.ContentPropertyAttribute(Name = nameof(Value))]
public sealed partial class SettingRow : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(SettingRow),
        new PropertyMetadata(string.Empty, (d, e) => ((SettingRow)d).TitleText.Text = (string)e.NewValue ?? string.Empty));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description), typeof(string), typeof(SettingRow),
        new PropertyMetadata(string.Empty, (d, e) => ((SettingRow)d).ShowDescription((string)e.NewValue)));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(object), typeof(SettingRow),
        new PropertyMetadata(null, (d, e) => ((SettingRow)d).ValuePresenter.Content = e.NewValue));

    public static readonly DependencyProperty ShowDividerProperty = DependencyProperty.Register(
        nameof(ShowDivider), typeof(bool), typeof(SettingRow),
        new PropertyMetadata(true, (d, e) => ((SettingRow)d).RowGrid.BorderThickness = new Thickness(0, (bool)e.NewValue ? 1 : 0, 0, 0)));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool ShowDivider
    {
        get => (bool)GetValue(ShowDividerProperty);
        set => SetValue(ShowDividerProperty, value);
    }

    private void ShowDescription(string? text)
    {
        DescriptionText.Text = text ?? string.Empty;
        // Null and empty both collapse the block, so a row without a description takes no vertical
        // space.
        DescriptionText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    public SettingRow()
    {
        InitializeComponent();
    }
}
