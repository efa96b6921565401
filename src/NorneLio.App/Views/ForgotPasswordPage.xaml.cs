/*
 * Runs the forgot-password flow as a three-stage page. The view model comes from the app's service
 * container and holds the stage, the messages and the busy flag. The page redraws every panel from
 * that state whenever any property changes. Button handlers copy the text and password boxes into
 * the view model before running its async commands, so each command sees the current input.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorneLio.App.ViewModels;

namespace NorneLio.App.Views;

public sealed partial class ForgotPasswordPage : Page
{
    private readonly ForgotPasswordViewModel _viewModel;

    public ForgotPasswordPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<ForgotPasswordViewModel>();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Render runs once here so the starting stage shows before any property change arrives.
        Render();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Render();
    }

    private void Render()
    {
        EnterEmailPanel.Visibility = ToVisibility(_viewModel.Stage == ForgotPasswordStage.EnterEmail);
        ResetPasswordPanel.Visibility = ToVisibility(_viewModel.Stage == ForgotPasswordStage.ResetPassword);
        DonePanel.Visibility = ToVisibility(_viewModel.Stage == ForgotPasswordStage.Done);

        InfoText.Text = _viewModel.InfoMessage ?? "";
        Busy.IsActive = _viewModel.IsBusy;
        // Disabling the whole page while busy stops a second click from starting a command again.
        IsEnabled = !_viewModel.IsBusy;

        // A null or empty error hides the error text instead of showing a blank line.
        if (!string.IsNullOrEmpty(_viewModel.ErrorMessage))
        {
            ErrorText.Text = _viewModel.ErrorMessage;
            ErrorText.Visibility = Visibility.Visible;
        }
        else
        {
            ErrorText.Visibility = Visibility.Collapsed;
        }
    }

    private static Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private async void OnRequestResetClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Email = EmailBox.Text;
        await _viewModel.RequestResetCommand.ExecuteAsync(null);
    }

    private async void OnResetClick(object sender, RoutedEventArgs e)
    {
        _viewModel.ResetCode = CodeBox.Text;
        _viewModel.NewPassword = NewPasswordBox.Password;
        _viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
        await _viewModel.ResetPasswordCommand.ExecuteAsync(null);
    }

    private void OnBackToLoginClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(LoginPage));
    }
}
