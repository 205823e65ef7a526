using System.Text.Json;
using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>
/// Account-identity store for Premium resolution. AccountService keeps the
/// refresh token here as a secret, with the email and uid beside it, and
/// removes all three on sign-out.
///
/// Backed by %LOCALAPPDATA%\MeldaRel\account.json in the app's data folder.
/// (This was backed by WinRT ApplicationData, which silently wrote to a package
/// data-virtualization directory under our runFullTrust identity that we never
/// read, so account markers written there were always invisible — #87.)
/// </summary>
public static class LocalSettingsHelper
{
    /// <summary>
    /// The app's data folder, where the other state files live too.
    /// </summary>
    private static readonly string _settingsDir = AppPaths.DataDir;
    private static readonly string _settingsFile = Path.Combine(_settingsDir, "account.json");
    private static readonly object _lock = new();
    /// <summary>
    /// Loaded once, then every read and write goes through this in-memory copy.
    /// </summary>
    private static Dictionary<string, string>? _cache;

    private static Dictionary<string, string> Load()
    {
        // Lock-free fast path; the second check inside the lock stops two threads both reading the
        // file.
        if (_cache is not null) return _cache;
        lock (_lock)
        {
            if (_cache is not null) return _cache;
            if (File.Exists(_settingsFile))
            {
                try
                {
                    _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_settingsFile))
                             ?? new Dictionary<string, string>();
                }
                catch
                {
                    // A corrupt file reads as empty settings instead of failing startup; the next
                    // Save overwrites it.
                    _cache = new Dictionary<string, string>();
                }
            }
            else _cache = new Dictionary<string, string>();
            return _cache;
        }
    }

    private static void Save()
    {
        lock (_lock)
        {
            // The folder may not exist on first run.
            Directory.CreateDirectory(_settingsDir);
            var json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
            // Atomic replace: a crash/power cut mid-write must not truncate the
            // account's only copy (sign-in state, premium marker, access ledger).
            var temp = _settingsFile + ".tmp";
            File.WriteAllText(temp, json);
            // Move with overwrite replaces the file in one step, so a reader sees either the old
            // or the new content.
            File.Move(temp, _settingsFile, overwrite: true);
        }
    }

    public static string? GetValue(string key)
    {
        lock (_lock) return Load().TryGetValue(key, out var v) ? v : null;
    }

    public static void SetValue(string key, string value)
    {
        // The lock spans the change and the write, so Save never serializes a dictionary that
        // another thread is changing.
        lock (_lock)
        {
            Load()[key] = value;
            Save();
        }
    }

    // Secrets (anything Windows already stores encrypted) go through SecretProtector,
    // so account.json never holds a plaintext ID token or session UID (#217). Every
    // other caller — plain flags, markers, counters — keeps using GetValue/SetValue.
    // Entries stored before this change still read back fine: the round-trip is gated
    // on a magic prefix, so a legacy plaintext value flows through to the caller
    // unchanged and upgrades on its next SetSecret.
    public static string? GetSecret(string key)
    {
        var v = GetValue(key);
        if (string.IsNullOrEmpty(v)) return null;
        // Only values carrying the protector's marker are decrypted; anything else is treated as
        // legacy plaintext.
        if (SecretProtector.IsProtected(v)) return SecretProtector.Unprotect(v);
        // Legacy plaintext (pre-protection builds): return it AND upgrade in place.
        try { SetSecret(key, v); } catch (Exception ex) { AppLog.WriteException("secret migration", ex); }
        return v;
    }

    public static void SetSecret(string key, string? value)
    {
        // Null means delete, so a cleared secret leaves no entry at all.
        if (value is null) { RemoveValue(key); return; }
        string stored;
        try { stored = SecretProtector.Protect(value); }
        catch (Exception ex)
        {
            // DPAPI failed — never write the secret in plaintext as a fallback;
            // remove rather than persist.
            AppLog.WriteException("secret protect", ex);
            RemoveValue(key);
            return;
        }
        SetValue(key, stored);
    }

    public static void RemoveValue(string key)
    {
        // Saves only when the key existed, so removing an absent key never touches the disk.
        lock (_lock) if (Load().Remove(key)) Save();
    }
}
