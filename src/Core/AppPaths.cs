using System.Security.Cryptography;
using System.Text;

namespace WellaZa.Core;

/// <summary>All mutable state lives in one user-writable directory.</summary>
public static class AppPaths
{
    /// <summary>Override the state directory (tests, portable use). Made absolute before use.</summary>
    public const string DataDirEnvironmentVariable = "MELDAREL_DATA_DIR";

    private static string Resolve()
    {
        var raw = Environment.GetEnvironmentVariable(DataDirEnvironmentVariable);
        // Blank or whitespace-only values fall back to LocalApplicationData\MeldaRel; relative
        // overrides resolve against the current directory.
        var dir = string.IsNullOrWhiteSpace(raw)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeldaRel")
            : Path.GetFullPath(raw.Trim());
        // Creation failures are ignored here; later file writes surface the error instead.
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    }

    public static string DataDir { get; } = Resolve();

    public static string File(string name) => Path.Combine(DataDir, name);

    /// <summary>Short per-data-dir instance id.</summary>
    public static string InstanceToken { get; } = ComputeToken(DataDir);

    /// <summary>
    /// Upper-casing first makes paths that differ only in case give the same token; output is the
    /// first 8 hash bytes as 16 hex characters.
    /// </summary>
    public static string ComputeToken(string dataDir)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataDir.ToUpperInvariant())), 0, 8);
}
