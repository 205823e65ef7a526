using System.Net.Http;
using System.Text.Json;
using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>An update that is actually available. Only published once the
/// manifest URL validated, so callers can trust the version/url; notes stay
/// free text for display.</summary>
public sealed record UpdateInfo(string Version, string Url, string Notes);

/// <summary>Background update check against the product manifest - never throws,
/// and a failure is just a log line. A found update is published through the
/// Found event and kept in Available for listeners that attach later.</summary>
public static class UpdateChecker
{
    public const string ManifestUrl = "https://dl.vendor.example/meldarel-windows-latest.json";

    /// <summary>The newer version found by the last check, if any.</summary>
    public static UpdateInfo? Available { get; private set; }

    public static event Action<UpdateInfo>? Found;

    /// <summary>GETs the manifest once and reports availability.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        // Packaged installs skip the check and leave Available unchanged.
        if (PackageInfo.IsPackaged) return null;   // packaged installs update through the store
        try
        {
            // A check cancelled by the caller's token rethrows OperationCanceledException to the
            // caller; every other failure, the client's timeout included, is logged and returns null.
            var json = await Http.GetStringAsync(ManifestUrl, ct);
            var info = Parse(json, L10n.Current);
            // A manifest version equal to or older than the running one publishes nothing and
            // leaves Available as it was.
            if (info is null || !IsNewer(info.Version, PackageInfo.Version))
                return null;
            // Set before Found fires, so a listener that reads Available sees the new info.
            Available = info;
            Found?.Invoke(info);
            return info;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            AppLog.Write("Update check skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>Parses the product manifest: version (required), url
    /// (required, https on the vendor domain, else the whole entry is not
    /// published), notes (string, or an object of locale texts where
    /// <paramref name="language"/> matches, falling back to the English one).
    /// Null on anything missing or invalid.</summary>
    public static UpdateInfo? Parse(string json, string language)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var rawUrl = root.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            // A garbage/partial manifest must read as "nothing published", never
            // as a half-valid update the UI offers to download.
            if (string.IsNullOrWhiteSpace(version) || !Version.TryParse(version, out _)) return null;
            // The host must be exactly vendor.example or end with .vendor.example; a lookalike
            // such as evilvendor.example is rejected.
            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var url)
                || url.Scheme != Uri.UriSchemeHttps
                || (url.Host != "vendor.example" && !url.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase)))
                return null;
            var notes = "";
            if (root.TryGetProperty("notes", out var n))
            {
                // A notes value of another JSON type, such as a number, leaves notes empty.
                if (n.ValueKind == JsonValueKind.String)
                    notes = n.GetString() ?? "";
                else if (n.ValueKind == JsonValueKind.Object)
                    // A missing (or null) entry for this language falls back
                    // to English instead of showing the notes blank.
                    notes = (n.TryGetProperty(language, out var localized) ? localized.GetString() : null)
                         ?? (n.TryGetProperty("en", out var en) ? en.GetString() : null) ?? "";
            }
            // url.ToString() gives the parsed, normalized form, which may differ slightly from the
            // manifest text.
            return new UpdateInfo(version, url.ToString(), notes);
        }
        catch { return null; }
    }

    /// <summary>True when <paramref name="candidate"/> is a strictly greater version.</summary>
    public static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var a) &&
        Version.TryParse(current, out var c) &&
        Normalize(a) > Normalize(c);

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
}
