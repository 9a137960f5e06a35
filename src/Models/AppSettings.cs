/*
 * The settings kept in settings.json: the SIP accounts, audio devices and volume, call recording,
 * general options, speed dials and the selected account. A new AppSettings holds empty lists and
 * the default of each section, so every section can be read without a null check.
 */
namespace EvroDor.Models;

public class AppSettings
{
    public List<SipSettings> SipAccounts { get; set; } = [];
    public AudioSettings Audio { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public GeneralSettings General { get; set; } = new();
    public List<SpeedDialEntry> SpeedDials { get; set; } = [];
    public string ActiveAccountId { get; set; } = string.Empty;
}

public class SipSettings
{
    public string AccountId { get; set; } = string.Empty;
    public string AccountLabel { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    public string Transport { get; set; } = "UDP";
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int RegistrationExpiry { get; set; } = 3600;
}

public class AudioSettings
{
    public int InputDeviceIndex { get; set; }
    public int OutputDeviceIndex { get; set; }
    public int Volume { get; set; } = 100;
}

public class RecordingSettings
{
    public bool Enabled { get; set; }
    public string RecordingFolder { get; set; } = string.Empty;
}

public class GeneralSettings
{
    public bool CloseToTray { get; set; } = true;
    public bool AutoRegister { get; set; } = true;
    public bool DoNotDisturb { get; set; }
    public DateTimeOffset? DiagnosticUntilUtc { get; set; }
}

public class SpeedDialEntry
{
    public string Name { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
}
