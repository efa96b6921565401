/*
 * Signs a user in through a view model from the app's service container. The busy spinner, the
 * button state and the error text are set by hand around the login command, not by listening for
 * property changes. Moving on to other pages happens only when the view model raises its logged-in
 * event.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorneLio.App.ViewModels;

namespace NorneLio.App.Views;

public sealed partial class LoginPage : Page
{
    private readonly LoginViewModel _viewModel;

    public LoginPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<LoginViewModel>();
        _viewModel.LoggedIn += OnLoggedIn;
    }

    private async void OnSignInClick(object sender, RoutedEventArgs e)
    {
        _viewModel.Email = EmailBox.Text;
        _viewModel.Password = PasswordBox.Password;

        // The button stays disabled and the old error stays hidden until the command finishes, and
        // the error message is read only after that.
        SignInButton.IsEnabled = false;
        Busy.IsActive = true;
        ErrorText.Visibility = Visibility.Collapsed;

        await _viewModel.LoginCommand.ExecuteAsync(null);

        Busy.IsActive = false;
        SignInButton.IsEnabled = true;

        if (!string.IsNullOrEmpty(_viewModel.ErrorMessage))
        {
            ErrorText.Text = _viewModel.ErrorMessage;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private void OnLoggedIn(object? sender, EventArgs e)
    {
        AuthNavigation.GoToDevicesOrSetup(Frame);
    }

    private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(ForgotPasswordPage));
    }

    private void OnCreateAccountClick(object sender, RoutedEventArgs e)
    {
        Frame.Navigate(typeof(RegisterPage));
    }
}
