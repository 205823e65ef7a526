using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace WellaZa.Core;

/// <summary>
/// Points the Windows (WinINet) proxy of the current user at the local mixed port while
/// connected. The user's own values are saved to a file in the data directory before the first
/// change and given back on disconnect, or on the next start when a run ended without cleaning up.
/// </summary>
public static class SystemProxyManager
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string Bypass = "localhost;127.*;10.*;192.168.*;<local>";
    private static readonly string BackupFile = AppPaths.File("system-proxy-backup.json");
    private static readonly object Gate = new();

    private sealed record Saved(int Enable, string? Server, string? Override);

    /// <summary>On when the setting is on, the tunnel is up and its port is known; else off.</summary>
    public static void Apply(AppSettings s, bool connected, int? livePort)
    {
        if (s.SystemProxy && connected && livePort is int port) Enable(port);
        else Disable();
    }

    /// <summary>Gives the user's saved values back. With nothing saved, touches nothing.</summary>
    public static void Disable()
    {
        lock (Gate)
        {
            if (!File.Exists(BackupFile)) return;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(BackupFile))!;
            Write(saved);
            File.Delete(BackupFile);
            AppLog.Write("System proxy given back.");
        }
    }

    /// <summary>After a run that did not clean up: gives the saved values back while the proxy
    /// still points at this app; a proxy the user changed since is left alone.</summary>
    public static void RepairOnStartup(int mixedPort)
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(BackupFile)) return;
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                if (key?.GetValue("ProxyServer") as string == Address(mixedPort)) Disable();
                else File.Delete(BackupFile);
            }
        }
        catch (Exception ex) { AppLog.WriteException("system proxy repair", ex); }
    }

    private static void Enable(int port)
    {
        lock (Gate)
        {
            if (!File.Exists(BackupFile))
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                var saved = new Saved(key?.GetValue("ProxyEnable") as int? ?? 0,
                    key?.GetValue("ProxyServer") as string, key?.GetValue("ProxyOverride") as string);
                File.WriteAllText(BackupFile, JsonSerializer.Serialize(saved));
            }
            Write(new Saved(1, Address(port), Bypass));
            AppLog.Write("System proxy set to " + Address(port));
        }
    }

    private static string Address(int port) => $"127.0.0.1:{port}";

    private static void Write(Saved values)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(KeyPath, true))
        {
            key.SetValue("ProxyEnable", values.Enable, RegistryValueKind.DWord);
            if (values.Server is null) key.DeleteValue("ProxyServer", false);
            else key.SetValue("ProxyServer", values.Server);
            if (values.Override is null) key.DeleteValue("ProxyOverride", false);
            else key.SetValue("ProxyOverride", values.Override);
        }
        // Tell WinINet users (browsers, the system) to re-read the settings now.
        InternetSetOption(IntPtr.Zero, 39, IntPtr.Zero, 0);   // INTERNET_OPTION_SETTINGS_CHANGED
        InternetSetOption(IntPtr.Zero, 37, IntPtr.Zero, 0);   // INTERNET_OPTION_REFRESH
    }

    [DllImport("wininet.dll")]
    private static extern bool InternetSetOption(IntPtr handle, int option, IntPtr buffer, int length);
}
