/*
 * Backs the settings screen: edits to accounts, audio devices, volume, recording and general
 * options are held in bindable properties and written back only when Save runs, while the
 * diagnostic-logging switch saves immediately. LoadSettings fills the properties and snapshots
 * them through Draft into _original. Save builds a new Draft and hands both to MergeEdits inside
 * SettingsService.Update, which applies only fields changed since that snapshot and throws
 * IOException when another writer changed the same field differently. A one-shot timer raises a
 * change notification for DiagnosticLogging when its deadline passes, so the bound switch re-reads
 * the log service.
 */
using Microsoft.Win32;
using EvroDor.Models;
using EvroDor.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace EvroDor.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// One-shot timer: its Tick handler stops it, so it fires once for each deadline armed by
    /// ApplyDiagnosticDeadline.
    /// </summary>
    private readonly DispatcherTimer _diagnosticTimer = new();
    /// <summary>
    /// Baseline for the three-way merge in Save: the Draft taken at load or at the last successful
    /// save.
    /// </summary>
    private AppSettings _original = new();
    private readonly SettingsService _settingsService;
    private readonly AudioService _audioService;
    private readonly LogService _log;

    public ObservableCollection<SipAccountEditModel> SipAccounts { get; } = [];
    private SipAccountEditModel? _selectedSipAccount;
    public SipAccountEditModel? SelectedSipAccount { get => _selectedSipAccount; set => SetField(ref _selectedSipAccount, value); }

    public ObservableCollection<AudioDevice> InputDevices { get; } = [];
    public ObservableCollection<AudioDevice> OutputDevices { get; } = [];

    public ObservableCollection<string> TransportOptions { get; } = ["UDP", "TCP"];

    private int _selectedInputIndex;
    public int SelectedInputIndex { get => _selectedInputIndex; set => SetField(ref _selectedInputIndex, value); }

    private int _selectedOutputIndex;
    public int SelectedOutputIndex { get => _selectedOutputIndex; set => SetField(ref _selectedOutputIndex, value); }

    private int _volume = 100;
    public int Volume { get => _volume; set => SetField(ref _volume, value); }

    private bool _recordingEnabled;
    public bool RecordingEnabled { get => _recordingEnabled; set => SetField(ref _recordingEnabled, value); }

    private string _recordingFolder = string.Empty;
    public string RecordingFolder { get => _recordingFolder; set => SetField(ref _recordingFolder, value); }
    private bool _closeToTray = true;
    public bool CloseToTray { get => _closeToTray; set => SetField(ref _closeToTray, value); }
    private bool _autoRegister = true;
    public bool AutoRegister { get => _autoRegister; set => SetField(ref _autoRegister, value); }
    /// <summary>
    /// Has no backing field; it reads the log service's state, so the switch shows whatever
    /// LogService reports.
    /// </summary>
    public bool DiagnosticLogging
    {
        get => _log.DiagnosticEnabled;
        set
        {
            if (value == DiagnosticLogging) return;
            // Turning on always grants 24 hours from the log service's clock; turning off stores
            // null.
            DateTimeOffset? until = value ? _log.UtcNow.AddHours(24) : null;
            try
            {
                // The deadline is persisted before it is applied, so a failed write leaves logging
                // as it was.
                _settingsService.Update(s => s.General.DiagnosticUntilUtc = until);
                ApplyDiagnosticDeadline(until);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                or System.Security.Cryptography.CryptographicException or FormatException)
            {
                SaveStatus = "Could not save the logging setting.";
                // Raising the change makes a bound control re-read the unchanged state and flip
                // back.
                OnPropertyChanged(nameof(DiagnosticLogging));
            }
        }
    }

    private void ApplyDiagnosticDeadline(DateTimeOffset? until)
    {
        _diagnosticTimer.Stop();
        // A null deadline becomes DateTimeOffset's default, its minimum value, so remaining is far
        // negative and no timer starts.
        var remaining = (until ?? default) - _log.UtcNow;
        // Discards a stored deadline more than 24 hours ahead. The setter never produces one: it
        // adds 24 hours before this method reads the clock again, so remaining is at most 24
        // hours.
        if (remaining > TimeSpan.FromHours(24))
            until = null;
        _log.SetDiagnosticDeadline(until);
        // Example: a deadline 2 hours away arms the timer for 2 hours; a deadline already past
        // arms nothing.
        if (until is not null && remaining > TimeSpan.Zero)
        {
            _diagnosticTimer.Interval = remaining;
            _diagnosticTimer.Start();
        }
        OnPropertyChanged(nameof(DiagnosticLogging));
    }

    private void ExportLogs()
    {
        SaveFileDialog dialog = new()
        {
            FileName = "EvroDor-support.zip",
            Filter = "ZIP files (*.zip)|*.zip"
        };
        // Cancelling the dialog leaves the status untouched.
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            _log.ExportSupportBundle(dialog.FileName);
            SaveStatus = "Support bundle saved";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SaveStatus = "Could not save the support bundle. Choose another folder.";
        }
    }

    private string _saveStatus = string.Empty;
    public string SaveStatus { get => _saveStatus; set => SetField(ref _saveStatus, value); }

    public ICommand SaveCommand { get; }
    public ICommand TestAudioCommand { get; }
    public ICommand ExportLogsCommand { get; }
    public ICommand RefreshDevicesCommand { get; }
    public ICommand BrowseRecordingFolderCommand { get; }
    public ICommand AddAccountCommand { get; }
    public ICommand RemoveAccountCommand { get; }

    public event EventHandler? SettingsSaved;

    public SettingsViewModel(SettingsService settingsService, AudioService audioService, LogService log)
    {
        _settingsService = settingsService;
        _audioService = audioService;
        _log = log;
        // Stopping makes the timer one-shot; the notification lets the switch show that logging
        // has expired.
        _diagnosticTimer.Tick += (_, _) =>
        {
            _diagnosticTimer.Stop();
            OnPropertyChanged(nameof(DiagnosticLogging));
        };
        ExportLogsCommand = new RelayCommand(ExportLogs);
        SaveCommand = new RelayCommand(Save);
        TestAudioCommand = new RelayCommand(TestAudio);
        RefreshDevicesCommand = new RelayCommand(RefreshDevices);
        BrowseRecordingFolderCommand = new RelayCommand(BrowseRecordingFolder);
        AddAccountCommand = new RelayCommand(() =>
        {
            // The fresh GUID makes MergeEdits treat the row as added; the label counts existing
            // rows, so two accounts give "Account 3".
            var account = new SipAccountEditModel
            {
                AccountId = Guid.NewGuid().ToString(),
                AccountLabel = $"Account {SipAccounts.Count + 1}"
            };
            SipAccounts.Add(account);
            SelectedSipAccount = account;
        });
        RemoveAccountCommand = new RelayCommand(() =>
        {
            if (SelectedSipAccount != null)
            {
                // Keeps the selection at the same position, or at the new last row: removing index
                // 2 of 3 leaves 2 rows and selects index 1.
                var index = SipAccounts.IndexOf(SelectedSipAccount);
                SipAccounts.Remove(SelectedSipAccount);
                if (SipAccounts.Count > 0)
                    SelectedSipAccount = SipAccounts[Math.Min(index, SipAccounts.Count - 1)];
                else
                    SelectedSipAccount = null;
            }
        }, () => SelectedSipAccount != null);

        RefreshDevices();
        LoadSettings();
    }

    /// <summary>
    /// Copies each stored account into a new edit model, so UI edits touch only these objects until
    /// Save.
    /// </summary>
    private void LoadSettings()
    {
        var s = _settingsService.GetSettings();
        SipAccounts.Clear();
        foreach (var account in s.SipAccounts)
            SipAccounts.Add(new SipAccountEditModel
            {
                AccountId = account.AccountId,
                AccountLabel = account.AccountLabel,
                Server = account.Server,
                Port = account.Port,
                Transport = account.Transport,
                Username = account.Username,
                Password = account.Password,
                DisplayName = account.DisplayName,
                RegistrationExpiry = account.RegistrationExpiry,
            });
        SelectedSipAccount = SipAccounts.FirstOrDefault();
        SelectedInputIndex = s.Audio.InputDeviceIndex;
        SelectedOutputIndex = s.Audio.OutputDeviceIndex;
        Volume = s.Audio.Volume;
        RecordingEnabled = s.Recording.Enabled;
        RecordingFolder = s.Recording.RecordingFolder;
        CloseToTray = s.General.CloseToTray;
        AutoRegister = s.General.AutoRegister;
        // Restores the stored logging deadline and arms the timer for whatever time is left.
        ApplyDiagnosticDeadline(s.General.DiagnosticUntilUtc);
        // Taken after every property is set, so the baseline matches exactly what the screen
        // shows.
        _original = Draft();
    }

    public void RefreshDevices()
    {
        InputDevices.Clear();
        foreach (var d in _audioService.GetInputDevices()) InputDevices.Add(d);
        OutputDevices.Clear();
        foreach (var d in _audioService.GetOutputDevices()) OutputDevices.Add(d);
    }

    /// <summary>
    /// Holds only what this screen edits. Other General fields, such as the logging deadline, keep
    /// their defaults in both _original and each draft, so MergeSection sees them as unchanged and
    /// keeps the stored value. Speed dials and the active account are not merged from the draft at
    /// all.
    /// </summary>
    private AppSettings Draft()
    {
        return new AppSettings
        {
            SipAccounts = SipAccounts.Select(a => new SipSettings
            {
                AccountId = a.AccountId,
                AccountLabel = a.AccountLabel,
                Server = a.Server,
                Port = a.Port,
                Transport = a.Transport,
                Username = a.Username,
                Password = a.Password,
                DisplayName = a.DisplayName,
                RegistrationExpiry = a.RegistrationExpiry,
            }).ToList(),
            Audio = new AudioSettings
            {
                InputDeviceIndex = SelectedInputIndex,
                OutputDeviceIndex = SelectedOutputIndex,
                Volume = Volume
            },
            Recording = new RecordingSettings
            {
                Enabled = RecordingEnabled,
                RecordingFolder = RecordingFolder
            },
            General = new GeneralSettings
            {
                CloseToTray = CloseToTray,
                AutoRegister = AutoRegister
            }
        };
    }

    /// <summary>
    /// Three-way merge into current, the stored settings: original is the baseline and draft is
    /// this screen's state. Sections merge field by field. Accounts are matched by AccountId, so
    /// each removal, edit or addition is replayed against current, and any conflicting change
    /// throws IOException for the caller to report.
    /// </summary>
    internal static void MergeEdits(AppSettings current, AppSettings original, AppSettings draft)
    {
        current.Audio = MergeSection(current.Audio, original.Audio, draft.Audio);
        current.General = MergeSection(current.General, original.General, draft.General);
        current.Recording = MergeSection(current.Recording, original.Recording, draft.Recording);
        foreach (var before in original.SipAccounts)
        {
            // after is null when this screen deleted the account; saved is -1 when it is no longer
            // stored. An account removed elsewhere is dropped silently if it was left unedited
            // here, and throws if it was edited.
            var after = draft.SipAccounts.Find(a => a.AccountId == before.AccountId);
            var saved = current.SipAccounts.FindIndex(a => a.AccountId == before.AccountId);
            // A delete goes ahead only if the stored copy still matches the baseline in every
            // field the baseline serializes; otherwise another writer edited it, and the delete
            // would lose that edit.
            if (after is null)
            {
                if (saved >= 0)
                {
                    var savedNode = JsonSerializer.SerializeToNode(current.SipAccounts[saved])!.AsObject();
                    if (JsonSerializer.SerializeToNode(before)!.AsObject()
                        .Any(field => !JsonNode.DeepEquals(field.Value, savedNode[field.Key])))
                    {
                        throw new IOException("The account changed in another window.");
                    }
                    current.SipAccounts.RemoveAt(saved);
                }
            }
            else if (saved >= 0)
                current.SipAccounts[saved] = MergeSection(current.SipAccounts[saved], before, after);
            else if (!JsonNode.DeepEquals(JsonSerializer.SerializeToNode(before), JsonSerializer.SerializeToNode(after)))
                throw new IOException("Account was removed in another window.");
        }
        // Accounts in the draft but not in the baseline were added on this screen; an id that is
        // already stored throws instead of adding a duplicate.
        foreach (var added in draft.SipAccounts.Where(a => original.SipAccounts.All(b => b.AccountId != a.AccountId)))
        {
            if (current.SipAccounts.Any(a => a.AccountId == added.AccountId))
                throw new IOException("Account already exists.");
            current.SipAccounts.Add(added);
        }
        // If the active account was deleted, this falls back to the first stored account, or to an
        // empty id when none remain.
        if (current.SipAccounts.All(a => a.AccountId != current.ActiveAccountId))
            current.ActiveAccountId = current.SipAccounts.FirstOrDefault()?.AccountId ?? "";
    }

    /// <summary>
    /// Compares the three objects as JSON, property by property, and only for properties in the
    /// draft's JSON. Example with Volume: baseline 80 and draft 80 keeps whatever is stored.
    /// Baseline 80, draft 60 and stored 80 or 60 writes 60. Stored 90 throws, because both sides
    /// changed it differently.
    /// </summary>
    private static T MergeSection<T>(T current, T original, T draft)
    {
        var merged = JsonSerializer.SerializeToNode(current)!.AsObject();
        var before = JsonSerializer.SerializeToNode(original)!.AsObject();
        foreach (var (name, desired) in JsonSerializer.SerializeToNode(draft)!.AsObject())
        {
            if (JsonNode.DeepEquals(before[name], desired)) continue;
            if (!JsonNode.DeepEquals(merged[name], before[name]) && !JsonNode.DeepEquals(merged[name], desired))
                throw new IOException("Settings changed in another window.");
            // DeepClone is needed because a JsonNode can belong to only one parent, and desired is
            // still attached to the draft's object.
            merged[name] = desired?.DeepClone();
        }
        // Returns a new instance built from the merged JSON, which replaces the caller's section
        // or account.
        return JsonSerializer.Deserialize<T>(merged)!;
    }

    private void Save()
    {
        var draft = Draft();
        try
        {
            _settingsService.Update(current => MergeEdits(current, _original, draft));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or System.Security.Cryptography.CryptographicException or FormatException)
        {
            // _original is left as it was, so a retry merges against the same baseline.
            SaveStatus = "Could not save. Check the settings file or reopen the app and try again.";
            return;
        }
        // The saved draft becomes the baseline, so the next save replays only edits made after
        // this one.
        _original = draft;
        SaveStatus = "Settings saved";
        SettingsSaved?.Invoke(this, EventArgs.Empty);
    }

    private void BrowseRecordingFolder()
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select recording folder",
            UseDescriptionForTitle = true,
        };
        // Opens at the current folder when one is set.
        if (!string.IsNullOrWhiteSpace(RecordingFolder))
            dialog.SelectedPath = RecordingFolder;

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            RecordingFolder = dialog.SelectedPath;
    }

    private void TestAudio()
    {
        // Maps the list position to the device's own index; an out-of-range selection passes -1,
        // which NAudio's WaveOut treats as the default device.
        var index = SelectedOutputIndex >= 0 && SelectedOutputIndex < OutputDevices.Count
            ? OutputDevices[SelectedOutputIndex].Index
            : -1;
        // True only means playback started; the tone stops by itself in AudioService.
        SaveStatus = _audioService.TestAudio(index)
            ? "Playing test tone..."
            : "Audio test failed";
        // The continuation may run off the UI thread, so the property is set through RunOnUI.
        Task.Delay(2000).ContinueWith(_ => RunOnUI(() => SaveStatus = string.Empty));
    }
}
