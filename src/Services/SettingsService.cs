/*
 * Loads and saves the app settings as a JSON file in a per-user folder, and holds a cross-process
 * mutex around every read and write. Each Update reads the current file, keeps its encoded form as
 * the .bak copy, applies the edit, then writes the backup and the main file through temporary
 * files that replace the targets. Reading falls back to the backup when the main file is missing
 * or cannot be parsed. It also folds the old single "Sip" object and any plain-text passwords into
 * the account list, and rewrites both files when anything was migrated. Passwords are stored on
 * disk only as Base64 protected with DPAPI for the current Windows user.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvroDor.Models;

namespace EvroDor.Services;

public sealed class SettingsService
{
    private readonly string _file;
    private readonly string _mutexName;

    public SettingsService() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvroDor")) { }

    internal SettingsService(string directory)
    {
        _file = Path.GetFullPath(Path.Combine(directory, "settings.json"));
        // Upper-casing the full path and hashing it gives every spelling of the same file one
        // mutex name with no path separators in it, and the Local\ prefix limits the name to the
        // current session.
        _mutexName = @"Local\EvroDor.Settings." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_file.ToUpperInvariant())));
    }

    public AppSettings GetSettings() => WithLock(Read);

    public void Update(Action<AppSettings> edit) => WithLock(() =>
    {
        var settings = Read();
        // The backup is encoded before the edit runs, so after Update the .bak file holds the
        // version that was just replaced.
        var backup = Encode(settings);
        edit(settings);
        WriteAtomic(_file + ".bak", backup);
        WriteAtomic(_file, Encode(settings));
        return true;
    });

    private T WithLock<T>(Func<T> action)
    {
        using var mutex = new Mutex(false, _mutexName);
        // Waits at most five seconds for another thread or process; an abandoned mutex is still
        // acquired, so its exception is swallowed and the work goes ahead.
        try { if (!mutex.WaitOne(TimeSpan.FromSeconds(5))) throw new IOException("Settings are busy."); }
        catch (AbandonedMutexException) { }
        try { return action(); } finally { mutex.ReleaseMutex(); }
    }

    private AppSettings Read()
    {
        var backup = _file + ".bak";
        AppSettings settings;
        bool migrate;
        try
        {
            settings = Decode(File.ReadAllText(_file), out migrate);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException)
        {
            // With no backup, a missing file yields default settings, while a corrupt file is
            // rethrown rather than quietly replaced by defaults.
            if (!File.Exists(backup)) { if (ex is JsonException) throw; return new AppSettings(); }
            settings = Decode(File.ReadAllText(backup), out _);
            migrate = true;
        }
        // Migrated or recovered data is written back to both files, so the next read starts from
        // the repaired form.
        if (migrate) { var repaired = Encode(settings); WriteAtomic(backup, repaired); WriteAtomic(_file, repaired); }
        return settings;
    }

    private static AppSettings Decode(string json, out bool migrate)
    {
        var root = JsonNode.Parse(json) as JsonObject ?? throw new JsonException("Invalid settings.");
        // A missing account list becomes a new empty array, but a key that holds anything other
        // than an array is rejected.
        var accounts = root["SipAccounts"] as JsonArray ?? new JsonArray();
        if (root.ContainsKey("SipAccounts") && root["SipAccounts"] is not JsonArray) throw new JsonException("Invalid account list.");
        migrate = root.ContainsKey("Sip");
        // The legacy object joins the list unless an entry has the same ID, or the same user,
        // server, port and transport, in which case it only fills in keys that entry lacks.
        if (root["Sip"] is JsonObject legacy)
        {
            var account = legacy.DeepClone().AsObject();
            account["AccountId"] ??= Guid.NewGuid().ToString();
            account["AccountLabel"] ??= account["Username"]?.DeepClone() ?? "Account 1";
            var existing = accounts.OfType<JsonObject>().FirstOrDefault(a =>
                JsonNode.DeepEquals(a["AccountId"], account["AccountId"]) ||
                JsonNode.DeepEquals(a["Username"], account["Username"]) && JsonNode.DeepEquals(a["Server"], account["Server"]) &&
                JsonNode.DeepEquals(a["Port"], account["Port"]) && JsonNode.DeepEquals(a["Transport"], account["Transport"]));
            if (existing is null) accounts.Add(account);
            else foreach (var (key, value) in account) if (!existing.ContainsKey(key)) existing[key] = value?.DeepClone();
            // The legacy account becomes the selected one only when no selection is stored.
            if (string.IsNullOrEmpty(root["ActiveAccountId"]?.GetValue<string>()))
                root["ActiveAccountId"] = (existing ?? account)["AccountId"]!.DeepClone();
        }
        root.Remove("Sip");
        // Attaches the freshly created array; an array read from the file already has root as its
        // parent.
        if (accounts.Parent is null) root["SipAccounts"] = accounts;
        var identifiers = new HashSet<string>();
        foreach (var node in accounts)
        {
            if (node is not JsonObject account) throw new JsonException("Invalid account.");
            var id = account["AccountId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(id)) { id = Guid.NewGuid().ToString(); account["AccountId"] = id; migrate = true; }
            if (!identifiers.Add(id)) throw new JsonException("Duplicate account ID.");
            // A plain Password forces a rewrite that removes it from the file; it is kept for the
            // model only when no protected copy exists, because the protected one, decrypted
            // below, takes priority.
            if (account.Remove("Password", out var password))
            {
                migrate = true;
                if (!account.ContainsKey("ProtectedPassword")) account["Password"] = password;
            }
            if (account.Remove("ProtectedPassword", out var protectedPassword))
            {
                var encoded = protectedPassword?.GetValue<string>() ?? throw new FormatException("Missing protected password.");
                // Decryption works only for the same Windows user, and the plaintext bytes are
                // wiped once they have been turned into a string.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(encoded), null, DataProtectionScope.CurrentUser);
                try { account["Password"] = Encoding.UTF8.GetString(bytes); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
        }
        return root.Deserialize<AppSettings>() ?? throw new JsonException("Invalid settings.");
    }

    private static string Encode(AppSettings settings)
    {
        var node = JsonSerializer.SerializeToNode(settings)!.AsObject();
        // Every account gets a ProtectedPassword, including an empty secret, and no Password key
        // reaches the file.
        foreach (var account in node["SipAccounts"]!.AsArray())
        {
            var values = account!.AsObject();
            values.Remove("Password", out var secret);
            var bytes = Encoding.UTF8.GetBytes(secret?.GetValue<string>() ?? "");
            try { values["ProtectedPassword"] = Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        return node.ToJsonString(JsonOptions);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static void WriteAtomic(string target, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // A fresh GUID name beside the target keeps each write's temporary file distinct, and the
        // data is flushed to disk before it replaces or becomes the target.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(Encoding.UTF8.GetBytes(content)); stream.Flush(true); }
            if (File.Exists(target)) File.Replace(temporary, target, null);
            else File.Move(temporary, target);
        }
        finally { File.Delete(temporary); }
    }
}
