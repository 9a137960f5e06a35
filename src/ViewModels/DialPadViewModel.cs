/*
 * Builds a phone number from keypad presses, lets the user edit it and places a call through
 * SipAccountManager. CallCommand is enabled only when the number is not blank, the manager reports
 * IsRegistered and no call is active. LastResult shows the latest message for the pad and is
 * emptied before each call attempt.
 */
using System;
using System.Windows.Input;
using EvroDor.Services;

namespace EvroDor.ViewModels;

public class DialPadViewModel : ViewModelBase {
    private readonly SipAccountManager _accountManager;
    private string _phoneNumber = string.Empty;
    /// <summary>
    /// Set from outside by MainViewModel, which routes manager notices here when no call is in
    /// progress.
    /// </summary>
    private string _lastResult = "";

    public string PhoneNumber {
        get => _phoneNumber;
        set => SetField(ref _phoneNumber, value);
    }

    public ICommand DigitCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CallCommand { get; }

    public string LastResult {
        get => _lastResult;
        set => SetField(ref _lastResult, value);
    }

    public DialPadViewModel(SipAccountManager accountManager) {
        _accountManager = accountManager;
        // Appends the command parameter only when it is a string, so "12" followed by "3" gives
        // "123". A parameter of any other type is ignored.
        DigitCommand = new RelayCommand(p => {
            if(p is string s)
                PhoneNumber += s;
        });
        // The length check matters because slicing an empty string with [..^1] would throw instead
        // of doing nothing.
        BackspaceCommand = new RelayCommand(() => {
            if(PhoneNumber.Length > 0)
                PhoneNumber = PhoneNumber[..^1];
        });
        ClearCommand = new RelayCommand(() => PhoneNumber = string.Empty);
        // The blank check is repeated here so that a direct Execute with an empty or whitespace
        // number returns without calling the manager.
        CallCommand = new AsyncRelayCommand(async () => {
            if(string.IsNullOrWhiteSpace(PhoneNumber)) return;
            LastResult = string.Empty;
            await _accountManager.MakeCallAsync(PhoneNumber);
        }, () => !string.IsNullOrWhiteSpace(PhoneNumber) && _accountManager.IsRegistered && _accountManager.Calls.Active == null);
    }

    /// <summary>
    /// Replaces the whole number rather than appending to it. It is used when history or speed dial
    /// asks for a redial.
    /// </summary>
    public void SetNumber(string number) {
        PhoneNumber = number;
    }
}
