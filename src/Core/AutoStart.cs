/*
 * Turns launch at login on or off, using a StartupTask in packaged builds and a value under the
 * HKCU Run key otherwise. SetAsync returns the resulting state rather than the requested one. On
 * an exception it logs the error and asks IsEnabledAsync what is currently in effect.
 */
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace WellaZa.Core;

/// <summary>Launch at startup. Packaged (MSIX) builds use
/// <c>Windows.ApplicationModel.StartupTask</c>; unpackaged builds use the HKCU Run key.</summary>
public static class AutoStart
{
    /// <summary>Command-line argument marking a launch at startup.</summary>
    public const string Argument = "--autostart";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MeldaRel";
    private const string TaskId = "MeldaRelStartup";

    public static async Task<bool> SetAsync(bool enabled)
    {
        try
        {
            return PackageInfo.IsPackaged ? await SetPackagedAsync(enabled) : SetRunKey(enabled);
        }
        catch (Exception ex)
        {
            AppLog.WriteException("launch at startup", ex);
            return await IsEnabledAsync();   // report what's actually true
        }
    }

    public static async Task<bool> IsEnabledAsync()
    {
        try
        {
            if (PackageInfo.IsPackaged)
            {
                var task = await StartupTask.GetAsync(TaskId);
                // A task that is enabled by policy also counts as on.
                return task.State is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
            }
            using var k = Registry.CurrentUser.OpenSubKey(RunKey);
            // The Run value counts only if it contains the current process path, so a value
            // pointing at another copy reads as off. With no process path, only a value containing
            // a NUL character would match.
            return k?.GetValue(ValueName) is string cmd &&
                   cmd.Contains(Environment.ProcessPath ?? "\0", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Command line written to the Run key.</summary>
    public static string RunCommand(string exePath) => $"\"{exePath}\" {Argument}";

    private static bool SetRunKey(bool enabled)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey, true);
        if (enabled)
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return false;
            k.SetValue(ValueName, RunCommand(exe));
            return true;
        }
        // Deleting a value that is not there is not an error, and false reports that the feature
        // is now off.
        k.DeleteValue(ValueName, throwOnMissingValue: false);
        return false;
    }

    private static async Task<bool> SetPackagedAsync(bool enabled)
    {
        var task = await StartupTask.GetAsync(TaskId);
        if (!enabled)
        {
            // Only a plain Enabled task is disabled. Policy or user states are left untouched, yet
            // false is still returned.
            if (task.State == StartupTaskState.Enabled)
                task.Disable();
            return false;
        }
        var state = task.State;
        // The enable request is made only from Disabled. A task in DisabledByUser skips it and
        // reports false.
        if (state == StartupTaskState.Disabled)
            state = await task.RequestEnableAsync();   // system may veto
        return state is StartupTaskState.Enabled or StartupTaskState.EnabledByPolicy;
    }
}
