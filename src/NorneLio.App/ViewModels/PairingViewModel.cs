using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorneLio.Core.Abstractions;
using NorneLio.Core.Exceptions;
using NorneLio.Core.Models;

namespace NorneLio.App.ViewModels;

/// <summary>
/// Drives the one-time pairing wizard. The hosting device creates a pairing and shows a
/// short code (and a QR payload) until the pairing expires; the other device types the
/// code in. The host confirms once the other device has joined; the joining device
/// confirms and then waits, polling, until the host's confirmation arrives.
///
/// Stage outputs are reported through <see cref="Stage"/>; the QR payload string is
/// produced as text here — the UI shell is responsible for rendering it as a QR image.
/// </summary>
public sealed partial class PairingViewModel : ObservableObject
{
    /// <summary>
    /// Status is polled on every second Tick. The countdown still updates on every Tick.
    /// </summary>
    private const int StatusPollIntervalTicks = 2; // how often (at the timer tick rate) pairing status is polled

    private readonly IPeerApiClient _api;
    private readonly IPeerSessionManager _sessionManager;
    private readonly IPeerDeviceRegistrar _registrar;
    private readonly IAppLogger _logger;

    [ObservableProperty]
    private PairingStage _stage;

    [ObservableProperty]
    private string _enteredCode;

    [ObservableProperty]
    private string? _generatedCode;

    [ObservableProperty]
    private string? _qrPayload;

    [ObservableProperty]
    private string? _peerDeviceName;

    [ObservableProperty]
    private string? _peerPlatform;

    [ObservableProperty]
    private int _remainingSeconds;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    private string? _pairingId;
    private DateTimeOffset? _expiresAt;
    private int _tickCount;
    private bool _polling;
    private bool _isHost;
    private bool _waitingForCounterpartConfirmation;
    private int _consecutivePollFailures;

    public PairingViewModel(
        IPeerApiClient api,
        IPeerSessionManager sessionManager,
        IIdentityStore identityStore,
        IPeerDeviceRegistrar registrar,
        IAppLogger logger)
    {
        _api = api;
        _sessionManager = sessionManager;
        _registrar = registrar;
        _logger = logger;
        _enteredCode = "";
    }

    /// <summary>
    /// Raised once the pairing has reached <see cref="PairingStage.Done"/>.
    /// </summary>
    public event EventHandler? Paired;

    // ---- Commands -------------------------------------------------------

    [RelayCommand]
    private void ChooseHostRole()
    {
        ResetTransientState();
        _isHost = true;
        // Picking the host role only records it. Creating the pairing waits for StartHostingAsync.
        Stage = PairingStage.ChooseRole;
    }

    [RelayCommand]
    private void ChooseGuestRole()
    {
        ResetTransientState();
        _isHost = false;
        Stage = PairingStage.EnteringCode;
    }

    /// <summary>
    /// Host side: create a pairing and show its code + QR, then wait for the other device
    /// to join. Moves to <see cref="PairingStage.ShowingCode"/> once created.
    /// </summary>
    [RelayCommand]
    private async Task StartHostingAsync()
    {
        _isHost = true;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _registrar.EnsureRegisteredAsync();
            var created = await _sessionManager.ExecuteAsync(
                (token, ct) => _api.CreatePairingAsync(token, "code", ct));

            _pairingId = created.Pairing.PairingId;
            GeneratedCode = created.ShortCode;
            // Expiry comes from the local clock plus ExpiresIn. For example, ExpiresIn 300 gives
            // RemainingSeconds 300 right away.
            _expiresAt = DateTimeOffset.UtcNow.AddSeconds(created.ExpiresIn);

            // The UI shell turns this payload into a QR image; it carries the pairing id
            // and the pairing secret.
            QrPayload =
                $"nornelio://pair?pairing_id={Uri.EscapeDataString(created.Pairing.PairingId)}" +
                $"&secret={Uri.EscapeDataString(created.PairingSecret)}";

            UpdateRemainingSeconds();
            Stage = PairingStage.ShowingCode;
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotStartPairing", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Joining side: join the pairing the host created using the typed code. Moves to
    /// <see cref="PairingStage.ConfirmingJoin"/> on success.
    /// </summary>
    [RelayCommand]
    private async Task JoinByCodeAsync()
    {
        var code = EnteredCode.Trim();
        if (code.Length == 0)
        {
            ErrorMessage = Loc.Get("Err_EnterCodeOtherDevice");
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _registrar.EnsureRegisteredAsync();
            var pairing = await _sessionManager.ExecuteAsync(
                (token, ct) => _api.JoinPairingByCodeAsync(token, code, ct));

            // The joined pairing is the joiner's only source for the pairing id and expiry that
            // later confirm and poll calls use.
            ApplyCounterpart(pairing);
            // The joiner is not waiting yet. Until it confirms, Tick only counts down and does not
            // poll.
            _waitingForCounterpartConfirmation = false;
            Stage = PairingStage.ConfirmingJoin;
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotJoinPairing", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Confirms this device's side of the pairing. The host finishes right away; the joining
    /// device keeps waiting until polling sees the host's confirmation.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // A local copy keeps the id for the calls below even if Cancel clears _pairingId
        // meanwhile.
        var pairingId = _pairingId;
        if (pairingId is null)
        {
            ErrorMessage = Loc.Get("Err_PairingSessionLost");
            Stage = PairingStage.ChooseRole;
            return;
        }

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _sessionManager.ExecuteAsync(
                (token, ct) => _api.ConfirmPairingAsync(token, pairingId, ct));

            // The joiner stays in ConfirmingJoin with the waiting flag set. Polling moves it to
            // Done once the host has confirmed.
            if (!_isHost)
            {
                _waitingForCounterpartConfirmation = true;
                return;
            }

            Stage = PairingStage.Done;
            Paired?.Invoke(this, EventArgs.Empty);
        }
        catch (PeerApiException ex) when (ex.ErrorCode == "pairing_not_confirmable")
        {
            // The pairing can no longer be confirmed; it is treated as completed only when
            // the backend reports it as confirmed.
            bool confirmed;
            try
            {
                var pairing = await _sessionManager.ExecuteAsync(
                    (token, ct) => _api.GetPairingStatusAsync(token, pairingId, ct));
                // Only the "confirmed" state counts as done. Any other state, or a failed check,
                // shows the original error.
                confirmed = pairing.State == "confirmed";
            }
            catch (Exception statusEx)
            {
                _logger.Warn("Pairing", $"Pairing status check failed: {statusEx.GetType().Name}: {statusEx.Message}");
                confirmed = false;
            }

            if (confirmed)
            {
                _waitingForCounterpartConfirmation = false;
                Stage = PairingStage.Done;
                Paired?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ErrorMessage = ex.Message;
            }
        }
        catch (PeerApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = Loc.Format("Err_CouldNotConfirmPairing", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Cancels the pairing on the server, when one was created or joined, and goes back to
    /// <see cref="PairingStage.ChooseRole"/>.
    /// </summary>
    [RelayCommand]
    private async Task CancelAsync()
    {
        // The id is captured before ResetTransientState clears it. The view returns to ChooseRole
        // at once, without waiting for the server.
        var pairingId = _pairingId;
        ResetTransientState();
        Stage = PairingStage.ChooseRole;
        if (pairingId is null)
        {
            return;
        }

        try
        {
            await _sessionManager.ExecuteAsync(
                (token, ct) => _api.CancelPairingAsync(token, pairingId, ct));
        }
        catch (Exception ex)
        {
            // The pairing expires on the server in any case.
            _logger.Warn("Pairing", $"Pairing cancel failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // ---- Polling --------------------------------------------------------

    /// <summary>
    /// Called by the shell's UI timer. Refreshes the remaining countdown; while waiting on
    /// the other device (host: code displayed; guest: confirmed, waiting for the host) it
    /// also polls the backend for pairing status, moving to a terminal stage on expiry or
    /// completion.
    /// </summary>
    public void Tick()
    {
        if (Stage != PairingStage.ShowingCode
            && Stage != PairingStage.ConfirmingJoin
            && Stage != PairingStage.ConfirmingHost)
        {
            return;
        }

        UpdateRemainingSeconds();
        // Expiry is checked before polling. Without an expiry RemainingSeconds is 0, so these
        // stages turn Expired on the first Tick.
        if (RemainingSeconds <= 0)
        {
            Stage = PairingStage.Expired;
            return;
        }

        // Polling happens only while the code is shown, or for a joiner in ConfirmingJoin that has
        // already confirmed. ConfirmingHost just counts down.
        if (Stage != PairingStage.ShowingCode
            && (Stage != PairingStage.ConfirmingJoin || _isHost || !_waitingForCounterpartConfirmation))
        {
            return;
        }
        // The counter advances only on ticks that reach this point.
        if (++_tickCount % StatusPollIntervalTicks != 0)
        {
            return;
        }

        // This is fire-and-forget. PollPairingStatusAsync catches every failure itself, and
        // _polling stops polls from overlapping.
        _ = PollPairingStatusAsync();
    }

    private async Task PollPairingStatusAsync()
    {
        // A tick is skipped while an earlier poll is still in flight. The flag is a plain bool, so
        // Tick has to be called from a single thread.
        if (_polling || _pairingId is not { } pairingId)
        {
            return;
        }

        _polling = true;
        try
        {
            var pairing = await _sessionManager.ExecuteAsync(
                (token, ct) => _api.GetPairingStatusAsync(token, pairingId, ct));

            _consecutivePollFailures = 0;
            ErrorMessage = null;

            // Stage is rechecked after the await, because a cancel or another transition may have
            // happened during the request.
            if (_isHost && pairing.State == "joined" && Stage == PairingStage.ShowingCode)
            {
                ApplyCounterpart(pairing);
                Stage = PairingStage.ConfirmingHost;
                return;
            }

            if (!_isHost && _waitingForCounterpartConfirmation && pairing.State == "confirmed")
            {
                _waitingForCounterpartConfirmation = false;
                Stage = PairingStage.Done;
                Paired?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex)
        {
            _consecutivePollFailures++;
            _logger.Warn("Pairing", $"Pairing status poll failed: {ex.GetType().Name}: {ex.Message}");
            // The error appears only after three failures in a row. The next success resets the
            // count and clears the message.
            if (_consecutivePollFailures >= 3)
            {
                ErrorMessage = Loc.Format("Err_CouldNotCheckPairing", ex.Message);
            }
            // Transient failures are expected occasionally; try again next tick.
        }
        finally
        {
            _polling = false;
        }
    }

    private void ApplyCounterpart(PeerPairing pairing)
    {
        _pairingId = pairing.PairingId;
        _expiresAt = ParseExpiry(pairing.ExpiresAt);
        PeerDeviceName = pairing.CounterpartDevice?.Name;
        PeerPlatform = pairing.CounterpartDevice?.Platform;
        UpdateRemainingSeconds();
    }

    private void UpdateRemainingSeconds()
    {
        // The cast truncates, so 4.9 s left shows 4. Time past expiry clamps to 0.
        RemainingSeconds = _expiresAt is { } expiresAt
            ? Math.Max(0, (int)(expiresAt - DateTimeOffset.UtcNow).TotalSeconds)
            : 0;
    }

    /// <summary>
    /// _isHost, _polling and Stage are left alone, and callers set them. An in-flight poll still
    /// clears _polling in its finally.
    /// </summary>
    private void ResetTransientState()
    {
        ErrorMessage = null;
        GeneratedCode = null;
        QrPayload = null;
        EnteredCode = "";
        PeerDeviceName = null;
        PeerPlatform = null;
        RemainingSeconds = 0;
        _pairingId = null;
        _expiresAt = null;
        _tickCount = 0;
        _waitingForCounterpartConfirmation = false;
        _consecutivePollFailures = 0;
    }

    /// <summary>
    /// Times without an offset are read as UTC. Empty or unparseable values give null, which shows
    /// 0 seconds and expires on the next Tick.
    /// </summary>
    private static DateTimeOffset? ParseExpiry(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
               || !DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? null
            : parsed;
    }
}
