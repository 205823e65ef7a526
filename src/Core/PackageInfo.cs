using System.Reflection;
using System.Runtime.InteropServices;

namespace WellaZa.Core;

/// <summary>How this copy was installed (MSIX package or installer) and its version.</summary>
public static class PackageInfo
{
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    /// <summary>True when the process runs with a package identity.</summary>
    public static bool IsPackaged { get; } = HasPackageIdentity();

    /// <summary>The package version when packaged, else the assembly's.</summary>
    public static string Version { get; } = ReadVersion();

    private static bool HasPackageIdentity()
    {
        try
        {
            int length = 0;
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch { return false; }   // not Windows
    }

    private static string ReadVersion()
    {
        if (IsPackaged)
        {
            var v = Windows.ApplicationModel.Package.Current.Id.Version;
            return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
        }
        return typeof(PackageInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
