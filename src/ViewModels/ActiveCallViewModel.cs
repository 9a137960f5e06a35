/*
 * Backs the in-call screen. It mirrors the controller's active leg (party, account, state, held,
 * muted, held by the far end) and the second line, refreshed on every Calls.Changed, and sends
 * every action through SipAccountManager or its CallController. ShowError puts the manager's
 * notices during a call in the error line; the line clears once no call is left.
 */
using System.Windows.Input;
using EvroDor.Services;

namespace EvroDor.ViewModels;

public class ActiveCallViewModel : ViewModelBase
{
    private readonly SipAccountManager _accountManager;

    private string _party = string.Empty;
    public string Party { get => _party; set => SetField(ref _party, value); }

    private string _accountLabel = string.Empty;
    public string AccountLabel { get => _accountLabel; set => SetField(ref _accountLabel, value); }

    private string _callState = string.Empty;
    public string CallState { get => _callState; set => SetField(ref _callState, value); }

    private bool _isHeld;
    public bool IsHeld { get => _isHeld; set => SetField(ref _isHeld, value); }

    private bool _isMuted;
    public bool IsMuted { get => _isMuted; set => SetField(ref _isMuted, value); }

    private bool _isRemoteHeld;
    public bool IsRemoteHeld { get => _isRemoteHeld; set => SetField(ref _isRemoteHeld, value); }

    /// <summary>
    /// The held party, or the held caller while consulting; empty with one line.
    /// </summary>
    private string _otherParty = string.Empty;
    public string OtherParty { get => _otherParty; set => SetField(ref _otherParty, value); }

    private bool _hasOtherCall;
    public bool HasOtherCall { get => _hasOtherCall; set => SetField(ref _hasOtherCall, value); }

    private bool _isConsulting;
    public bool IsConsulting { get => _isConsulting; set => SetField(ref _isConsulting, value); }

    private string _transferNumber = string.Empty;
    public string TransferNumber { get => _transferNumber; set => SetField(ref _transferNumber, value); }

    private string _errorMessage = string.Empty;
    public string ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }

    public ICommand HangupCommand { get; }
    public ICommand HoldCommand { get; }
    public ICommand MuteCommand { get; }
    public ICommand SwapCommand { get; }
    public ICommand DtmfCommand { get; }
    public ICommand BlindTransferCommand { get; }
    public ICommand ConsultCommand { get; }
    public ICommand CompleteTransferCommand { get; }
    public ICommand CancelConsultationCommand { get; }

    public ActiveCallViewModel(SipAccountManager accountManager)
    {
        _accountManager = accountManager;
        var calls = accountManager.Calls;
        HangupCommand = new RelayCommand(() => _accountManager.Hangup());
        HoldCommand = new RelayCommand(() => calls.ToggleHold());
        MuteCommand = new RelayCommand(() => calls.ToggleMute());
        SwapCommand = new RelayCommand(() => calls.Swap());
        // Telephone-event codes: a digit is its own value, * is 10 and # is 11.
        DtmfCommand = new AsyncRelayCommand(p => p is string key
            ? _accountManager.SendDtmfAsync(key switch { "*" => 10, "#" => 11, _ => byte.Parse(key) })
            : Task.CompletedTask);
        BlindTransferCommand = new AsyncRelayCommand(() => _accountManager.BlindTransferAsync(TransferNumber));
        ConsultCommand = new AsyncRelayCommand(() => _accountManager.StartAttendedTransferAsync(TransferNumber));
        CompleteTransferCommand = new AsyncRelayCommand(() => _accountManager.CompleteAttendedTransferAsync());
        CancelConsultationCommand = new RelayCommand(() => _accountManager.CancelConsultation());
        calls.Changed += Refresh;
    }

    public void ShowError(string message)
    {
        ErrorMessage = message;
    }

    private void Refresh()
    {
        var calls = _accountManager.Calls;
        var active = calls.Active;
        Party = active?.Party ?? "";
        AccountLabel = active?.AccountLabel ?? "";
        CallState = active?.State.ToString() ?? "";
        IsHeld = active?.Held == true;
        IsMuted = active?.Muted == true;
        IsRemoteHeld = active?.RemoteHeld == true;
        OtherParty = calls.Other?.Party ?? "";
        HasOtherCall = calls.Other != null;
        IsConsulting = calls.Consulting;
        if (active == null)
            ErrorMessage = string.Empty;
    }
}
