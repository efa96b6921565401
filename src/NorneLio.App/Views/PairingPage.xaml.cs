/*
 * Keeps the pairing page in step with a PairingViewModel. Every property change triggers a full
 * Render, which toggles the panels and refreshes their texts. A one-second timer calls the view
 * model's Tick so the countdowns advance. Entering the ConfirmingHost stage queues a modal dialog,
 * and its result runs the Confirm or Cancel command. The QR image is rebuilt only when the payload
 * string changes, and an asynchronous render that a newer payload has overtaken is dropped.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using QRCoder;
using Windows.Storage.Streams;
using NorneLio.App.ViewModels;

namespace NorneLio.App.Views;

/// <summary>
/// The pairing wizard: a peer (e.g. a phone) becomes trusted on this PC either by this PC showing a
/// short code + QR that the peer enters/scans, or by entering a code the peer shows -- no manual key copying.
/// Code/expiry and the QR image are driven off one <see cref="PairingViewModel"/>; each panel is shown
/// per its <see cref="PairingStage"/> (visibility, rather than ContentControl data templates — simpler,
/// and the set of wizard steps is fixed).
/// <see cref="PairingStage.ConfirmingHost"/> pops up a dialog showing the would-be peer and a
/// Pair / Cancel choice.
/// </summary>
public sealed partial class PairingPage : Page
{
    private readonly PairingViewModel _viewModel;
    /// <summary>
    /// The timer starts on Loaded and stops on Unloaded, so Tick only runs while the page is in the
    /// visual tree.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Holds the payload a render was last requested for, not necessarily the one on screen. It is
    /// set before the asynchronous render starts, so RenderQrCodeAsync can tell when a newer
    /// request has replaced it.
    /// </summary>
    private string? _renderedQrPayload;
    /// <summary>
    /// Stays true from queuing the dialog until its finally block runs, so repeated Stage
    /// notifications cannot open a second dialog.
    /// </summary>
    private bool _confirmationDialogPending;
    /// <summary>
    /// Set only while the confirmation dialog exists. Render uses it to update the dialog's
    /// countdown and to hide the dialog when the stage moves on.
    /// </summary>
    private ContentDialog? _confirmationDialog;
    private TextBlock? _confirmationRemainingText;

    public PairingPage()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<PairingViewModel>();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.Paired += (_, _) => { };
        _timer.Tick += (_, _) => _viewModel.Tick();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
        // Renders once up front so the panels match the view model's current state before any
        // notification arrives.
        Render();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Render runs for every property name, so each change refreshes the whole page.
        Render();
        if (e.PropertyName == nameof(PairingViewModel.Stage)
            && _viewModel.Stage == PairingStage.ConfirmingHost
            && !_confirmationDialogPending)
        {
            _confirmationDialogPending = true;
            // The dialog is queued rather than shown inside the notification handler. If
            // TryEnqueue returns false, the flag is cleared so a later Stage notification can try
            // again.
            if (!DispatcherQueue.TryEnqueue(async () => await ShowHostConfirmationDialogAsync()))
            {
                _confirmationDialogPending = false;
            }
        }
    }

    private void Render()
    {
        ChooseRolePanel.Visibility = ToVisibility(_viewModel.Stage == PairingStage.ChooseRole);
        ShowingCodePanel.Visibility = ToVisibility(_viewModel.Stage == PairingStage.ShowingCode);
        EnteringCodePanel.Visibility = ToVisibility(_viewModel.Stage == PairingStage.EnteringCode);
        ConfirmingHostPanel.Visibility = ToVisibility(_viewModel.Stage == PairingStage.ConfirmingHost);
        ConfirmingJoinPanel.Visibility = ToVisibility(_viewModel.Stage == PairingStage.ConfirmingJoin);
        DonePanel.Visibility = ToVisibility(_viewModel.Stage == PairingStage.Done);
        ExpiredPanel.Visibility = ToVisibility(_viewModel.Stage == PairingStage.Expired);

        GeneratedCodeText.Text = _viewModel.GeneratedCode ?? "";
        HostRemainingText.Text = FormatRemaining(_viewModel.RemainingSeconds);
        HostPeerNameText.Text = _viewModel.PeerDeviceName ?? Loc.Get("Pairing_Unknown");
        HostPeerPlatformText.Text = _viewModel.PeerPlatform ?? Loc.Get("Pairing_Unknown");
        HostConfirmRemainingText.Text = FormatRemaining(_viewModel.RemainingSeconds);

        if (_confirmationRemainingText is not null)
        {
            _confirmationRemainingText.Text = FormatRemaining(_viewModel.RemainingSeconds);
        }

        PeerNameText.Text = _viewModel.PeerDeviceName ?? Loc.Get("Pairing_Unknown");
        PeerPlatformText.Text = _viewModel.PeerPlatform ?? Loc.Get("Pairing_Unknown");
        GuestRemainingText.Text = FormatRemaining(_viewModel.RemainingSeconds);

        // Strings compare by value, so each Tick that repeats the same payload skips regenerating
        // the QR image.
        if (_viewModel.QrPayload != _renderedQrPayload)
        {
            _renderedQrPayload = _viewModel.QrPayload;
            _ = RenderQrCodeAsync(_viewModel.QrPayload);
        }

        Busy.IsActive = _viewModel.IsBusy;
        // Disabling the whole page while busy blocks further button clicks until the running
        // command finishes.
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

        // If the stage leaves ConfirmingHost while the dialog is open, for example on expiry, the
        // dialog is hidden here. ShowAsync then completes and the stage check after it stops any
        // command from running.
        if (_viewModel.Stage is not PairingStage.ConfirmingHost && _confirmationDialog is not null)
        {
            _confirmationDialog.Hide();
        }
    }

    private async Task ShowHostConfirmationDialogAsync()
    {
        try
        {
            // The stage may have changed between queuing and running, or the page may not be in a
            // visual tree (XamlRoot is null). Returning still runs the finally block, which clears
            // the flags.
            if (_viewModel.Stage != PairingStage.ConfirmingHost || XamlRoot is null)
            {
                return;
            }

            _confirmationRemainingText = new TextBlock
            {
                Text = FormatRemaining(_viewModel.RemainingSeconds),
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            StackPanel content = new()
            {
                Spacing = 8,
                MinWidth = 360,
            };
            content.Children.Add(DialogLine("Pairing_Name", _viewModel.PeerDeviceName ?? Loc.Get("Pairing_Unknown"), bold: true));
            content.Children.Add(DialogLine("Pairing_Platform", _viewModel.PeerPlatform ?? Loc.Get("Pairing_Unknown")));
            content.Children.Add(_confirmationRemainingText);
            _confirmationDialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Loc.Get("Pairing_ConfirmDeviceTitle"),
                Content = content,
                PrimaryButtonText = Loc.Get("Pairing_ConfirmPairing"),
                CloseButtonText = Loc.Get("Pairing_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
            };
            ContentDialogResult result = await _confirmationDialog.ShowAsync();
            // A dialog closed by Render's Hide lands here after the stage has already changed, so
            // neither Confirm nor Cancel is run for a flow that has been left.
            if (_viewModel.Stage != PairingStage.ConfirmingHost)
            {
                return;
            }

            if (result == ContentDialogResult.Primary)
            {
                await _viewModel.ConfirmCommand.ExecuteAsync(null);
            }
            else
            {
                await _viewModel.CancelCommand.ExecuteAsync(null);
            }
        }
        catch (Exception ex)
        {
            // Failures while showing the dialog or running the command end up in ErrorMessage,
            // which Render displays in ErrorText.
            _viewModel.ErrorMessage = Loc.Format("Err_CouldNotShowPairingConfirmation", ex.Message);
        }
        finally
        {
            // Clearing these stops Render from touching a closed dialog and lets the next
            // ConfirmingHost stage open a fresh one.
            _confirmationDialog = null;
            _confirmationRemainingText = null;
            _confirmationDialogPending = false;
        }
    }

    /// <summary>
    /// Builds a wrapping line made of the localized label plus a space, followed by the value as
    /// its own run so it alone can be bold. Monospace switches the font to Consolas.
    /// </summary>
    private static TextBlock DialogLine(string labelKey, string value, bool bold = false, bool monospace = false)
    {
        TextBlock text = new() { TextWrapping = TextWrapping.Wrap };
        if (monospace)
        {
            text.FontFamily = new FontFamily("Consolas");
        }

        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = Loc.Get(labelKey) + " " });
        text.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = value,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        });
        return text;
    }

    private async Task RenderQrCodeAsync(string? payload)
    {
        // A null or empty payload clears the image instead of encoding anything.
        if (string.IsNullOrEmpty(payload))
        {
            QrImage.Source = null;
            return;
        }

        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        // Uses error-correction level Q and 10 pixels per module, and produces PNG bytes.
        byte[] bytes = new PngByteQRCode(data).GetGraphic(10);
        BitmapImage image = new();
        using InMemoryRandomAccessStream stream = new();
        await stream.WriteAsync(bytes.AsBuffer());
        // Rewinds the stream to the start after writing, so the bitmap decodes from the first byte
        // of the PNG.
        stream.Seek(0);
        await image.SetSourceAsync(stream);
        // Checked after the awaits because Render may have asked for a different payload while
        // this one was decoding.
        if (payload != _renderedQrPayload)
        {
            return; // a newer payload (or none) has been rendered meanwhile
        }

        QrImage.Source = image;
    }

    /// <summary>
    /// For example, 125 seconds gives "2:05" inside the Pairing_ExpiresIn text, while 0 or fewer
    /// seconds shows Pairing_Expired.
    /// </summary>
    private static string FormatRemaining(int seconds) =>
        seconds <= 0 ? Loc.Get("Pairing_Expired") : Loc.Format("Pairing_ExpiresIn", $"{seconds / 60}:{seconds % 60:D2}");

    private static Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private async void OnStartHostingClick(object sender, RoutedEventArgs e) => await _viewModel.StartHostingCommand.ExecuteAsync(null);

    private void OnChooseGuestClick(object sender, RoutedEventArgs e) => _viewModel.ChooseGuestRoleCommand.Execute(null);

    private async void OnJoinClick(object sender, RoutedEventArgs e)
    {
        // The code box's text is copied into EnteredCode before the join command runs, so the
        // command sees what was typed.
        _viewModel.EnteredCode = EnteredCodeBox.Text;
        await _viewModel.JoinByCodeCommand.ExecuteAsync(null);
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e) => await _viewModel.ConfirmCommand.ExecuteAsync(null);

    private async void OnCancelClick(object sender, RoutedEventArgs e) => await _viewModel.CancelCommand.ExecuteAsync(null);

    private void OnStartOverClick(object sender, RoutedEventArgs e) => _viewModel.ChooseHostRoleCommand.Execute(null);

    private void OnDoneClick(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(DevicesPage));

    /// <summary>
    /// Returns to the previous page when there is back history, and otherwise goes to the devices
    /// page.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
            return;
        }

        Frame.Navigate(typeof(DevicesPage));
    }
}
