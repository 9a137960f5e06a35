/*
 * Shared plumbing for the view models: property-change notification, marshalling to the UI thread,
 * and two ICommand implementations. Both commands tie CanExecuteChanged to WPF's
 * CommandManager.RequerySuggested, so bound controls re-query enablement when WPF suggests it.
 * Both route any exception from the action to ReportFailure, which logs it and shows a warning box
 * instead of letting it escape.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace EvroDor.ViewModels;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false and raises nothing when the value is unchanged, so callers can skip
        // follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected static void RunOnUI(Action action)
    {
        // Runs the action inline on the UI thread and queues it otherwise; with no current
        // Application the action is dropped.
        if (Application.Current?.Dispatcher?.CheckAccess() == true)
            action();
        else
            Application.Current?.Dispatcher?.BeginInvoke(action);
    }
}

public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is not null ? _ => canExecute() : null) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        try { _execute(parameter); }
        catch (Exception ex) { ReportFailure(ex); }
    }

    internal static void ReportFailure(Exception ex)
    {
        // A new LogService is created for each failure, so this static path needs no injected
        // instance.
        new Services.LogService().Error("Command failed", ex);
        MessageBox.Show("The action could not be completed.", "EvroDor",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}

public class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    /// <summary>
    /// True while the task runs; CanExecute then reports false, which disables bound controls.
    /// </summary>
    private bool _isExecuting;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is not null ? _ => canExecute() : null) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// Fire and forget: ExecuteAsync catches every exception itself, so the discarded task cannot
    /// fault unobserved.
    /// </summary>
    public void Execute(object? parameter) => _ = ExecuteAsync(parameter);

    private async Task ExecuteAsync(object? parameter)
    {
        // Ignores a second Execute call that arrives while one is still running.
        if (_isExecuting) return;
        _isExecuting = true;
        // Forces an immediate requery, so the button disables now rather than on the next input
        // event.
        CommandManager.InvalidateRequerySuggested();
        try { await _execute(parameter); }
        catch (Exception ex) { RelayCommand.ReportFailure(ex); }
        finally
        {
            _isExecuting = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
