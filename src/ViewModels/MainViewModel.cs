/*
 * Drives the main window. It owns the five sub view models and switches CurrentView between them.
 * It mirrors account and call state from SipAccountManager into bindable properties. The manager's
 * events for registration, the account list, call changes and notices update those properties. The
 * answer and reject commands send back the ringing legs last captured by RefreshCalls. Redials
 * from history and speed dial always go through the dial pad. All handlers are attached in the
 * constructor, before InitializeOnStartup asks the manager to initialize its accounts.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using EvroDor.Services;

namespace EvroDor.ViewModels;

/// <summary>
/// One entry in the account picker. Only RegistrationStatus and IsRegistered go through SetField.
/// AccountId and Label are plain auto-properties, so RefreshAccountList builds new entries rather
/// than editing those values. ToString returns Label as the display text when no template is used.
/// </summary>
public class AccountSummary : ViewModelBase {
    public string AccountId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Shown until a registration event or RefreshAccountList supplies the manager's own status
    /// text.
    /// </summary>
    private string _registrationStatus = "Not registered";

    public string RegistrationStatus {
        get => _registrationStatus;
        set => SetField(ref _registrationStatus, value);
    }

    private bool _isRegistered;

    public bool IsRegistered {
        get => _isRegistered;
        set => SetField(ref _isRegistered, value);
    }

    public override string ToString() => Label;
}

public class MainViewModel : ViewModelBase {
    private readonly SipAccountManager _accountManager;

    public ObservableCollection<AccountSummary> Accounts { get; } = new();

    private string _incomingCallerName = string.Empty;

    private string _incomingCallerNumber = string.Empty;

    private string _incomingAccountLabel = string.Empty;

    private string _waitingAccountLabel = string.Empty;

    private string _waitingCallerName = string.Empty;

    private string _waitingCallerNumber = string.Empty;

    /// <summary>
    /// The ringing legs captured by RefreshCalls. They are null when nothing is ringing in that
    /// slot, and the answer and reject commands pass them on unchanged.
    /// </summary>
    private CallLeg? _incoming;

    private CallLeg? _waiting;

    private ViewModelBase? _currentView;
    private bool _isInCall;
    private bool _showIncomingCall;
    private bool _showCallWaiting;
    private bool _isDoNotDisturb;
    private AccountSummary? _selectedAccount;

    public string WaitingAccountLabel {
        get => _waitingAccountLabel;
        set => SetField(ref _waitingAccountLabel, value);
    }

    public ViewModelBase? CurrentView {
        get => _currentView;
        set => SetField(ref _currentView, value);
    }

    public bool IsInCall {
        get => _isInCall;
        set => SetField(ref _isInCall, value);
    }

    public bool ShowIncomingCall {
        get => _showIncomingCall;
        set => SetField(ref _showIncomingCall, value);
    }

    public bool ShowCallWaiting {
        get => _showCallWaiting;
        set => SetField(ref _showCallWaiting, value);
    }

    public bool IsDoNotDisturb {
        get => _isDoNotDisturb;
        set => SetField(ref _isDoNotDisturb, value);
    }

    public string IncomingCallerName {
        get => _incomingCallerName;
        set => SetField(ref _incomingCallerName, value);
    }

    public string IncomingCallerNumber {
        get => _incomingCallerNumber;
        set => SetField(ref _incomingCallerNumber, value);
    }

    public string IncomingAccountLabel {
        get => _incomingAccountLabel;
        set => SetField(ref _incomingAccountLabel, value);
    }

    public string WaitingCallerName {
        get => _waitingCallerName;
        set => SetField(ref _waitingCallerName, value);
    }

    public string WaitingCallerNumber {
        get => _waitingCallerNumber;
        set => SetField(ref _waitingCallerNumber, value);
    }

    /// <summary>
    /// The manager is told only when SetField reports a change and the new value is not null. The
    /// requery runs on every set, so commands that depend on the account re-check their state.
    /// </summary>
    public AccountSummary? SelectedAccount {
        get => _selectedAccount;
        set {
            if(SetField(ref _selectedAccount, value) && value != null) {
                _accountManager.SetActiveAccount(value.AccountId);
            }

            CommandManager.InvalidateRequerySuggested();
        }
    }

    // Sub-ViewModels
    public DialPadViewModel DialPadVM { get; }
    public ActiveCallViewModel ActiveCallVM { get; }
    public CallHistoryViewModel CallHistoryVM { get; }
    public SettingsViewModel SettingsVM { get; }
    public SpeedDialViewModel SpeedDialVM { get; }

    public ICommand ShowDialPadCommand { get; }
    public ICommand ShowCallHistoryCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowSpeedDialCommand { get; }

    public ICommand AnswerIncomingCommand { get; }
    public ICommand RejectIncomingCommand { get; }
    public ICommand RegisterCommand { get; }
    public ICommand UnregisterCommand { get; }
    public ICommand ToggleDndCommand { get; }
    public ICommand AnswerWaitingCommand { get; }
    public ICommand RejectWaitingCommand { get; }

    /// <summary>
    /// Each sub view model gets the same manager and service instances. So state such as
    /// IsRegistered or the active call that DialPadViewModel checks is the same state this class
    /// mirrors.
    /// </summary>
    public MainViewModel(SipAccountManager accountManager, AudioService audioService,
            CallHistoryService callHistoryService, SettingsService settingsService, LogService log) {
        _accountManager = accountManager;

        DialPadVM = new DialPadViewModel(accountManager);
        ActiveCallVM = new ActiveCallViewModel(accountManager);
        CallHistoryVM = new CallHistoryViewModel(callHistoryService);
        SettingsVM = new SettingsViewModel(settingsService, audioService, log);
        SpeedDialVM = new SpeedDialViewModel(settingsService);

        ShowDialPadCommand = new RelayCommand(() => {
            CurrentView = DialPadVM;
        });

        // CurrentView switches first, so the history view appears at once. The list is then
        // reloaded every time the view is opened.
        ShowCallHistoryCommand = new AsyncRelayCommand(async () => {
            CurrentView = CallHistoryVM;
            await CallHistoryVM.LoadCallsAsync();
        });

        ShowSettingsCommand = new RelayCommand(() => {
            CurrentView = SettingsVM;
        });

        ShowSpeedDialCommand = new RelayCommand(() => {
            CurrentView = SpeedDialVM;
        });

        // Answer and reject act on _incoming as of the last RefreshCalls, which may be null if
        // nothing is ringing.
        AnswerIncomingCommand = new AsyncRelayCommand(() => _accountManager.AnswerAsync(_incoming));

        RejectIncomingCommand = new RelayCommand(() => _accountManager.Reject(_incoming));

        // After asking for the opposite state, the flag is read back from the manager rather than
        // flipped locally. This way IsDoNotDisturb matches what the manager actually holds.
        ToggleDndCommand = new RelayCommand(() => {
            _accountManager.SetDoNotDisturb(!IsDoNotDisturb);
            IsDoNotDisturb = _accountManager.IsDoNotDisturb;
        });

        AnswerWaitingCommand = new AsyncRelayCommand(() => _accountManager.AnswerAsync(_waiting));

        RejectWaitingCommand = new RelayCommand(() => _accountManager.Reject(_waiting));

        RegisterCommand = new RelayCommand(() => {
            if(SelectedAccount != null)
                _accountManager.RegisterAccount(SelectedAccount.AccountId);
        });

        UnregisterCommand = new RelayCommand(() => {
            if(SelectedAccount != null)
                _accountManager.UnregisterAccount(SelectedAccount.AccountId);
        });

        // IsRegistered becomes true only for the exact status text "Registered". Ids that are not
        // in Accounts are ignored, though the requery still runs.
        _accountManager.RegistrationStateChanged += (_, e) => RunOnUI(() => {
            var account = Accounts.FirstOrDefault(a => a.AccountId == e.AccountId);
            if(account != null) {
                account.RegistrationStatus = e.Status;
                account.IsRegistered = e.Status == "Registered";
            }
            CommandManager.InvalidateRequerySuggested();
        });

        _accountManager.AccountsChanged += RefreshAccountList;
        _accountManager.Calls.Changed += RefreshCalls;
        // While a call is up, notices go to the active-call view as errors. Otherwise they appear
        // in the dial pad's result line.
        _accountManager.Notice += (message) => {
            if(IsInCall)
                ActiveCallVM.ShowError(message);
            else
                DialPadVM.LastResult = message;
        };

        // History and speed dial handle redials the same way. They put the number in the pad and
        // show the pad, without placing the call.
        CallHistoryVM.DialRequested += (_, number) => RunOnUI(() => {
            DialPadVM.SetNumber(number);
            CurrentView = DialPadVM;
        });

        SpeedDialVM.DialRequested += (_, number) => RunOnUI(() => {
            DialPadVM.SetNumber(number);
            CurrentView = DialPadVM;
        });

        // After settings are saved, the manager is asked to reload its accounts from them.
        SettingsVM.SettingsSaved += (_, _) => {
            _accountManager.RefreshAccounts();
        };

        // Start on dial pad
        CurrentView = DialPadVM;
    }

    /// <summary>
    /// Do-not-disturb is read only after InitializeAll, so it reflects the state the manager set up
    /// during initialization.
    /// </summary>
    public void InitializeOnStartup() {
        _accountManager.InitializeAll();
        IsDoNotDisturb = _accountManager.IsDoNotDisturb;
    }

    /// <summary>
    /// Rebuilds the account list from scratch. A retiring account is hidden unless it is the active
    /// one. For example, if A is active and retiring and B is not, both are shown; if B is active,
    /// only B is shown.
    /// </summary>
    private void RefreshAccountList() {
        Accounts.Clear();
        foreach(var service in _accountManager.Accounts.Values) {
            if(service.Retiring && !_accountManager.ActiveAccountId.Equals(service.AccountId))
                continue;

            Accounts.Add(new AccountSummary {
                AccountId = service.AccountId,
                Label = service.AccountLabel,
                RegistrationStatus = service.RegistrationStatus,
                IsRegistered = service.IsRegistered
            });
        }
        // Prefers the manager's active account, then the first entry, and is null when the list is
        // empty. Because entries are new objects, the setter sees a change and calls
        // SetActiveAccount whenever the list is not empty.
        SelectedAccount = Accounts.FirstOrDefault(a => a.AccountId == _accountManager.ActiveAccountId)
            ?? Accounts.FirstOrDefault();
    }

    /// <summary>
    /// The active leg counts as incoming only while its state is Incoming, and a second leg in that
    /// state is a waiting call. IsInCall means an active leg exists that is not ringing. For
    /// example, with a connected active leg and a ringing other leg, IsInCall and ShowCallWaiting
    /// are true and ShowIncomingCall is false.
    /// </summary>
    private void RefreshCalls() {
        var calls = _accountManager.Calls;

        _incoming = calls.Active?.State == LegState.Incoming ? calls.Active : null;
        _waiting = calls.Other?.State == LegState.Incoming ? calls.Other : null;

        IncomingCallerName = _incoming?.Name ?? "";
        IncomingCallerNumber = _incoming?.Number ?? "";
        IncomingAccountLabel = _incoming?.AccountLabel ?? "";
        WaitingCallerName = _waiting?.Name ?? "";
        WaitingCallerNumber = _waiting?.Number ?? "";
        WaitingAccountLabel = _waiting?.AccountLabel ?? "";

        ShowIncomingCall = _incoming != null;
        ShowCallWaiting = _waiting != null;

        IsInCall = calls.Active != null && _incoming == null;

        // A live call forces the active-call view. When the call ends, only that view falls back
        // to the dial pad, and other views such as settings stay as they are.
        if(IsInCall) {
            DialPadVM.LastResult = "";
            CurrentView = ActiveCallVM;
        } else if(CurrentView == ActiveCallVM) {
            CurrentView = DialPadVM;
        }

        CommandManager.InvalidateRequerySuggested();
    }
}
