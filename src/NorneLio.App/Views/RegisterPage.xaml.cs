/*
 * Code-behind for a three-stage sign-up flow driven by a RegisterViewModel taken from the app's
 * service container. Button handlers copy their input controls into the view model and then await
 * one of its commands. The view model reports back through PropertyChanged, which triggers a full
 * Render, and through Registered, which moves on to devices or setup.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using NorneLio.App.ViewModels;

namespace NorneLio.App.Views;

public sealed partial class RegisterPage : Page
{
    private readonly RegisterViewModel _viewModel;

    public RegisterPage()
    {
        InitializeComponent();

        // GetRequiredService throws if RegisterViewModel isn't registered in App.Services.
        _viewModel = App.Services.GetRequiredService<RegisterViewModel>();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.Registered += (_, _) => AuthNavigation.GoToDevicesOrSetup(Frame);

        // Initial render so the visible panel matches the starting stage before any property
        // change arrives.
        Render();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Render();
    }

    private void Render()
    {
        EnterDetailsPanel.Visibility = ToVisibility(_viewModel.Stage == RegisterStage.EnterDetails);
        VerifyEmailPanel.Visibility = ToVisibility(_viewModel.Stage == RegisterStage.VerifyEmail);
        ChooseUsernamePanel.Visibility = ToVisibility(_viewModel.Stage == RegisterStage.ChooseUsername);

        InfoText.Text = _viewModel.InfoMessage ?? "";
        Busy.IsActive = _viewModel.IsBusy;
        // Disabling the page disables its child controls, so no button can start a second command
        // while one is running.
        IsEnabled = !_viewModel.IsBusy;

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

    private static Visibility ToVisibility(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;

    private async void OnRegisterClick(object sender, RoutedEventArgs e)
    {
        // Inputs are read from the controls only at click time, so the view model sees the latest
        // text just before the command runs.
        _viewModel.DisplayName = DisplayNameBox.Text;
        _viewModel.Email = EmailBox.Text;
        _viewModel.Password = PasswordBox.Password;
        _viewModel.ConfirmPassword = ConfirmPasswordBox.Password;
        await _viewModel.RegisterCommand.ExecuteAsync(null);
    }

    private async void OnVerifyClick(object sender, RoutedEventArgs e)
    {
        _viewModel.VerificationCode = CodeBox.Text;
        await _viewModel.VerifyCommand.ExecuteAsync(null);
    }

    private async void OnResendClick(object sender, RoutedEventArgs e)
    {
        await _viewModel.ResendCodeCommand.ExecuteAsync(null);
    }

    private async void OnConfirmUsernameClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Username = UsernameBox.Text;
        await _viewModel.ChooseUsernameCommand.ExecuteAsync(null);
    }

    private void OnBackToLoginClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(LoginPage));
    }
}
