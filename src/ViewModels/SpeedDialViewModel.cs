/*
 * Backs the speed-dial list. Adding and removing write straight to the stored settings through
 * SettingsService.Update and then reload Entries from GetSettings, so the list mirrors what was
 * stored rather than local edits. Dialing places no call itself; it raises DialRequested with the
 * entry's number for a listener.
 */
using EvroDor.Models;
using EvroDor.Services;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace EvroDor.ViewModels;

public class SpeedDialViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;

    public ObservableCollection<SpeedDialEntry> Entries { get; } = [];

    private string _newName = string.Empty;
    public string NewName { get => _newName; set => SetField(ref _newName, value); }

    private string _newNumber = string.Empty;
    public string NewNumber { get => _newNumber; set => SetField(ref _newNumber, value); }

    public ICommand AddCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand DialCommand { get; }

    public event EventHandler<string>? DialRequested;

    public SpeedDialViewModel(SettingsService settingsService)
    {
        _settingsService = settingsService;

        AddCommand = new RelayCommand(() =>
        {
            if (string.IsNullOrWhiteSpace(NewNumber)) return;
            // The name may be empty and only the number is required; both are trimmed before
            // storing.
            var entry = new SpeedDialEntry { Name = NewName.Trim(), Number = NewNumber.Trim() };
            _settingsService.Update(s => s.SpeedDials.Add(entry));
            LoadEntries();
            NewName = string.Empty;
            NewNumber = string.Empty;
        }, () => !string.IsNullOrWhiteSpace(NewNumber));

        RemoveCommand = new RelayCommand(p =>
        {
            if (p is SpeedDialEntry entry)
            {
                _settingsService.Update(s =>
                {
                    // Entries are matched by number and name, and only the first match is removed,
                    // so one of two identical entries survives.
                    var i = s.SpeedDials.FindIndex(e => e.Number == entry.Number && e.Name == entry.Name);
                    if (i >= 0) s.SpeedDials.RemoveAt(i);
                });
                LoadEntries();
            }
        });

        DialCommand = new RelayCommand(p =>
        {
            if (p is SpeedDialEntry entry && !string.IsNullOrWhiteSpace(entry.Number))
                DialRequested?.Invoke(this, entry.Number);
        });

        LoadEntries();
    }

    private void LoadEntries()
    {
        var settings = _settingsService.GetSettings();
        Entries.Clear();
        foreach (var entry in settings.SpeedDials)
            Entries.Add(entry);
    }
}
