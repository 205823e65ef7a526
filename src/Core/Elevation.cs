using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace WellaZa.Core;

/// <summary>Administrator rights, which TUN mode needs.</summary>
public static class Elevation
{
    public static bool IsElevated
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }

    /// <summary>Starts this exe again as administrator (UAC prompt). False when the user refuses
    /// or the start fails.</summary>
    public static bool RelaunchElevated(string arguments)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLog.Write("Elevated relaunch not started: " + ex.Message);
            return false;
        }
    }
}
