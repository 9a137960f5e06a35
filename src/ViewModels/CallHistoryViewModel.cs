/*
 * Keeps a bindable list of past calls, filled from the call history service and emptied again when
 * the history is cleared. Selecting a row and running CallSelectedCommand does not dial. It raises
 * DialRequested with the row's remote number and leaves dialing to the subscriber. After each
 * service call finishes, the list changes run inside RunOnUI.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using EvroDor.Models;
using EvroDor.Services;

namespace EvroDor.ViewModels;

public class CallHistoryViewModel : ViewModelBase {
    private readonly CallHistoryService _callHistoryService;

    public CallHistoryViewModel(CallHistoryService callHistoryService) {
        _callHistoryService = callHistoryService;
        RefreshCommand = new AsyncRelayCommand(LoadCallsAsync);
        ClearHistoryCommand = new AsyncRelayCommand(ClearHistoryAsync);
        // Does nothing when no row is selected or the selected record has a null or empty number.
        CallSelectedCommand = new RelayCommand(() => {
            if(SelectedCall != null && !string.IsNullOrEmpty(SelectedCall.RemoteNumber))
                DialRequested?.Invoke(this, SelectedCall.RemoteNumber);
        });
    }

    public ObservableCollection<CallRecord> Calls { get; } = new();

    private CallRecord? _selectedCall;
    public CallRecord? SelectedCall {
        get => _selectedCall;
        set => SetField(ref _selectedCall, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand ClearHistoryCommand { get; }
    public ICommand CallSelectedCommand { get; }

    public event EventHandler<string>? DialRequested;

    /// <summary>
    /// Public so that MainViewModel can await it each time the history view is opened. It passes
    /// 200 to GetCallsAsync. The whole list is cleared and refilled, so rows never pile up across
    /// refreshes.
    /// </summary>
    public async Task LoadCallsAsync() {
        var calls = await _callHistoryService.GetCallsAsync(200);
        RunOnUI(() => {
            Calls.Clear();
            foreach(var c in calls)
                Calls.Add(c);
        });
    }

    /// <summary>
    /// The stored history is cleared before the list. If the service call throws, the on-screen
    /// rows stay as they were.
    /// </summary>
    private async Task ClearHistoryAsync() {
        await _callHistoryService.ClearHistoryAsync();
        RunOnUI(() => Calls.Clear());
    }
}
