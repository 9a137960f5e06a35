/*
 * Keeps one SipService for each configured account that has a server, with all of them sharing a
 * single CallController, and routes call commands to the service that owns the relevant call leg.
 * RefreshAccounts compares the saved settings with the running services. Removed or changed
 * accounts are marked Retiring and replaced at once when idle, or later when the controller
 * reports a change and their calls are gone. The selected account comes from settings and falls
 * back to the first usable account; new selections and Do Not Disturb are saved through
 * SettingsService.
 */
using EvroDor.Models;
using SIPSorcery.SIP.App;

namespace EvroDor.Services;

public sealed class SipAccountManager : IDisposable
{
    private readonly SettingsService _settings;
    private readonly LogService _log;
    private readonly Action<CallRecord> _saveHistory;
    /// <summary>
    /// Keyed by AccountId; a service is taken out of this map before it is disposed, and the
    /// registration handler in Add checks this map to ignore services that are gone.
    /// </summary>
    private readonly Dictionary<string, SipService> _accounts = [];
    /// <summary>
    /// Holds the last settings read by RefreshAccounts, and is used to find the replacement for a
    /// retiring service once its calls end.
    /// </summary>
    private AppSettings _configured = new();
    private bool _disposed;

    internal CallController Calls { get; } = new();
    public IReadOnlyDictionary<string, SipService> Accounts => _accounts;
    public string ActiveAccountId { get; private set; } = "";
    public bool IsDoNotDisturb { get; private set; }
    private SipService? Selected => _accounts.GetValueOrDefault(ActiveAccountId);
    private SipService? Owner(CallLeg? leg) => leg is null ? null : _accounts.GetValueOrDefault(leg.AccountId);
    /// <summary>
    /// A retiring service counts as unregistered, so MakeCallAsync will not place calls on an
    /// account that is about to be replaced.
    /// </summary>
    public bool IsRegistered => Selected is { IsRegistered: true, Retiring: false };
    public event Action? AccountsChanged;
    public event Action<string>? Notice;
    public event EventHandler<(string AccountId, string Status)>? RegistrationStateChanged;

    internal SipAccountManager(SettingsService settings, Action<CallRecord> saveHistory, LogService log)
    {
        _settings = settings;
        _log = log;
        _saveHistory = saveHistory;
        Calls.Changed += ApplyDeferredChanges;
    }

    public void InitializeAll() => RefreshAccounts();
    public void RefreshAccounts()
    {
        _configured = _settings.GetSettings();
        IsDoNotDisturb = _configured.General.DoNotDisturb;
        // Accounts with a blank server are left out, so any running service for them is retired.
        var desired = _configured.SipAccounts.Where(a => !string.IsNullOrWhiteSpace(a.Server)).ToDictionary(a => a.AccountId);
        foreach (var service in _accounts.Values.ToArray())
        {
            service.IsDoNotDisturb = IsDoNotDisturb;
            var account = desired.GetValueOrDefault(service.AccountId);
            // Any change to label, display name, server, port, transport, user, password or expiry
            // retires the service; a busy one keeps running until ApplyDeferredChanges finds it
            // idle.
            service.Retiring = account is null || !SameAccount(service.Account, account);
            if (service.Retiring && !service.HasCalls) Replace(service, account);
        }
        foreach (var account in desired.Values)
            if (!_accounts.ContainsKey(account.AccountId)) Add(account, _configured.General.AutoRegister);
        // Example: if the stored selection was removed and accounts B and C remain, the first key
        // of desired becomes active; with no accounts the selection is empty.
        ActiveAccountId = desired.ContainsKey(_configured.ActiveAccountId) ? _configured.ActiveAccountId : desired.Keys.FirstOrDefault() ?? "";
        AccountsChanged?.Invoke();
    }

    private static bool SameAccount(SipSettings a, SipSettings b) => a.AccountLabel == b.AccountLabel &&
        a.DisplayName == b.DisplayName && a.Server == b.Server && a.Port == b.Port && a.Transport == b.Transport &&
        a.Username == b.Username && a.Password == b.Password && a.RegistrationExpiry == b.RegistrationExpiry;

    /// <summary>
    /// Runs on every CallController change, and swaps each retiring service with no calls left for
    /// its current settings, or drops it if the account is gone or has no server.
    /// </summary>
    private void ApplyDeferredChanges()
    {
        if (_disposed) return;
        foreach (var service in _accounts.Values.Where(s => s.Retiring && !s.HasCalls).ToArray())
        {
            var replacement = _configured.SipAccounts.FirstOrDefault(a => a.AccountId == service.AccountId && !string.IsNullOrWhiteSpace(a.Server));
            Replace(service, replacement); AccountsChanged?.Invoke();
        }
    }

    private void Replace(SipService service, SipSettings? replacement)
    {
        // The replacement takes the old service's RegistrationEnabled value rather than the
        // AutoRegister setting.
        var registered = service.RegistrationEnabled;
        _accounts.Remove(service.AccountId);
        service.Dispose();
        if (replacement is not null) Add(replacement, registered);
    }

    private void Add(SipSettings account, bool register)
    {
        var service = new SipService(account, Calls, _settings, _saveHistory, _log) { IsDoNotDisturb = IsDoNotDisturb };
        _accounts.Add(account.AccountId, service);
        service.Notice += message => Notice?.Invoke(message);
        // Events from a service that has since been replaced or removed are dropped, because the
        // handler checks that it is still the one stored for its ID.
        service.RegistrationStateChanged += (_, status) =>
        { if (_accounts.GetValueOrDefault(account.AccountId) == service) RegistrationStateChanged?.Invoke(this, (account.AccountId, status)); };
        if (register) service.Register();
    }

    public void SetDoNotDisturb(bool value)
    {
        // The setting is saved first, so if the save throws, neither this flag nor any service
        // changes.
        _settings.Update(s => s.General.DoNotDisturb = value);
        IsDoNotDisturb = value;
        foreach (var service in _accounts.Values) service.IsDoNotDisturb = value;
    }

    public void SetActiveAccount(string id)
    {
        if (id == ActiveAccountId || !_accounts.ContainsKey(id)) return;
        ActiveAccountId = id;
        // The selection takes effect before saving, so a failed save loses it only for later
        // sessions and is reported through Notice.
        try { _settings.Update(s => s.ActiveAccountId = id); }
        catch (Exception ex) { _log.Warn("Save selected account", ex); Notice?.Invoke("The account is selected for this session. Its selection could not be saved."); }
    }
    public void RegisterAccount(string id) => _accounts.GetValueOrDefault(id)?.Register();
    public void UnregisterAccount(string id) => _accounts.GetValueOrDefault(id)?.Unregister();

    /// <summary>
    /// Outgoing calls use the selected account, while actions on an existing leg go to the account
    /// that owns that leg.
    /// </summary>
    public Task<bool> MakeCallAsync(string number) => IsRegistered && Selected is { } service ? service.MakeCallAsync(number) : Task.FromResult(false);
    internal Task<bool> AnswerAsync(CallLeg leg) => Owner(leg) is { } service ? service.AnswerAsync(leg) : Task.FromResult(false);
    internal void Reject(CallLeg leg) => Owner(leg)?.Reject(leg);
    public void Hangup() => Owner(Calls.Active)?.Hangup();
    public Task SendDtmfAsync(byte digit) => Owner(Calls.Active)?.SendDtmfAsync(digit) ?? Task.CompletedTask;
    public Task BlindTransferAsync(string number) => Owner(Calls.Active)?.BlindTransferAsync(number) ?? Task.CompletedTask;
    public Task<bool> StartAttendedTransferAsync(string number) => Owner(Calls.Active)?.StartAttendedTransferAsync(number) ?? Task.FromResult(false);
    /// <summary>
    /// Completion is sent by the owner of the controller's Other leg rather than the Active one.
    /// </summary>
    public Task CompleteAttendedTransferAsync() => Owner(Calls.Other)?.CompleteAttendedTransferAsync() ?? Task.CompletedTask;
    public void CancelConsultation() => Owner(Calls.Active)?.CancelConsultation();

    public void Dispose()
    {
        // Set first, so an ApplyDeferredChanges call that is already under way does nothing once
        // disposal begins.
        _disposed = true;
        Calls.Changed -= ApplyDeferredChanges;
        foreach (var service in _accounts.Values) service.Dispose();
        _accounts.Clear();
    }
}
