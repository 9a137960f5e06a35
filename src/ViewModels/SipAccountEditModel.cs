/*
 * Holds one account's settings as bindable, editable fields, each raising change through SetField.
 * The defaults are port 5060 (the standard SIP port), UDP transport and a registration expiry of
 * 3600. ToString supplies the display text. It uses the label when set and otherwise falls back to
 * the username.
 */
using EvroDor.Models;
using EvroDor.Services;

namespace EvroDor.ViewModels;

public class SipAccountEditModel : ViewModelBase {
    private string _accountId = string.Empty;
    private string _accountLabel = string.Empty;
    private string _server = string.Empty;
    private int _port = 5060;
    private string _transport = "UDP";
    private string _username = string.Empty;
    private string _password = string.Empty;
    private string _displayName = string.Empty;
    private int _registrationExpiry = 3600;

    public string AccountId { get => _accountId; set => SetField(ref _accountId, value); }
    public string AccountLabel { get => _accountLabel; set => SetField(ref _accountLabel, value); }
    public string Server { get => _server; set => SetField(ref _server, value); }
    public int Port { get => _port; set => SetField(ref _port, value); }
    public string Transport { get => _transport; set => SetField(ref _transport, value); }
    public string Username { get => _username; set => SetField(ref _username, value); }
    public string Password { get => _password; set => SetField(ref _password, value); }
    public string DisplayName { get => _displayName; set => SetField(ref _displayName, value); }
    public int RegistrationExpiry { get => _registrationExpiry; set => SetField(ref _registrationExpiry, value); }

    /// <summary>
    /// A label that is empty or only whitespace counts as missing. For example, a label of " " with
    /// username "1001" displays as "1001".
    /// </summary>
    public override string ToString() {
        if(string.IsNullOrWhiteSpace(AccountLabel))
            return Username;
        return AccountLabel;
    }
}
