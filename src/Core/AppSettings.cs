/*
 * Stores the user's settings as JSON in settings.json inside the data directory. Load reads and
 * sanitizes the file and falls back to defaults, and Current caches the first Load. Save sanitizes
 * the instance, writes it through a temporary file and then makes that instance the new Current.
 * Sanitized changes the instance in place, so every load and save path leaves ports, allow-listed
 * strings, the test URL and the log level in range.
 */
using System.IO;
using System.Text.Json;

namespace WellaZa.Core;

public sealed class AppSettings
{
    public const string DefaultBalancerStrategy = "lowest-delay";

    public const string DefaultConnectionTestUrl = "http://cp.cloudflare.com/";

    public string Language { get; set; } = "system";
    public bool CloseToTray { get; set; } = true;
    public bool AutoIpCheck { get; set; } = true;

    private static readonly string _dir = AppPaths.DataDir;
    private static readonly string _file = Path.Combine(_dir, "settings.json");
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Default local mixed (HTTP+SOCKS5) proxy port.</summary>
    public int MixedPort { get; set; } = 18334;
    public bool AutoConnect { get; set; }
    /// <summary>Log verbosity: trace, debug, info, warn or error.</summary>
    public string LogLevel { get; set; } = "info";
    /// <summary>Clash API port for delay tests and proxy-group selection.</summary>
    public int ClashApiPort { get; set; } = 18756;
    public bool LaunchAtStartup { get; set; }

    /// <summary>Once-per-install flag: the tray hint has been shown.</summary>
    public bool TrayHintShown { get; set; }
    public bool EnableTun { get; set; }
    public bool SystemProxy { get; set; }

    public Dictionary<string, string> NodeChoices { get; set; } = new();

    public string SelectedNode { get; set; } = "";
    public bool BypassLan { get; set; } = true;
    public string Ipv6Mode { get; set; } = "disable";
    public string Dns { get; set; } = "1.1.1.1";
    public string DirectDns { get; set; } = "1.1.1.1";
    /// <summary>Balancer strategy (`lowest-delay` | `round-robin` | `consistent-hashing` | `sticky-sessions`). Empty/unknown values sanitize back to the default.</summary>
    public string BalancerStrategy { get; set; } = DefaultBalancerStrategy;
    public string ConnectionTestUrl { get; set; } = DefaultConnectionTestUrl;

    /// <summary>
    /// Trims and defaults on every call, so it gives a usable address even on an instance that was
    /// never sanitized.
    /// </summary>
    public string DnsAddress() => string.IsNullOrWhiteSpace(Dns) ? "1.1.1.1" : Dns.Trim();
    public string DirectDnsAddress() => string.IsNullOrWhiteSpace(DirectDns) ? "1.1.1.1" : DirectDns.Trim();

    /// <summary>Balancer region ("other", "ir", "cn", …); unknown values fall back to "other".</summary>
    public string Region { get; set; } = "other";

    public bool BlockAds { get; set; }
    public int FreeProfileIndex { get; set; }

    public long PremiumConfirmedUtcTicks { get; set; }

    /// <summary>
    /// The first read calls Load and caches the result, and later reads return that same object. A
    /// successful Save on any instance replaces it.
    /// </summary>
    public static AppSettings Current { get => _current ?? (_current = Load()); }

    private static AppSettings? _current;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(_file))
            {
                // Property names match regardless of case. A JSON literal null deserializes to
                // null and falls through to defaults, and any read or parse exception also ends in
                // defaults.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), _json);
                if (s != null) return s.Sanitized();
            }
        }
        catch { /* corrupt settings are ignored as a whole */ }
        return new AppSettings();
    }

    public static AppSettings FromJson(string json)
    {
        // Unlike Load, a JsonException reaches the caller here; only the text "null" becomes
        // defaults.
        var s = JsonSerializer.Deserialize<AppSettings>(json, _json) ?? new AppSettings();
        return s.Sanitized();
    }

    private static readonly object _saveGate = new();

    public void Save()
    {
        try
        {
            lock (_saveGate)
            {
                Directory.CreateDirectory(_dir);
                // The data goes to a temporary file that is then moved over settings.json with
                // overwrite, so a write that fails partway does not replace the existing file.
                var tmp = _file + ".tmp";
                // Sanitized mutates this instance itself, so the caller's object also ends up with
                // the corrected values.
                File.WriteAllText(tmp, JsonSerializer.Serialize(Sanitized(), _json));
                File.Move(tmp, _file, true);
            }
            // Reached only after the move succeeds; on an exception the error is logged and
            // Current keeps its old value.
            _current = this;
        }
        catch (Exception ex) { AppLog.WriteException("settings save", ex); }
    }

    // ---- allow-lists ----
    private static readonly HashSet<string> Regions = new(StringComparer.OrdinalIgnoreCase)
        { "other", "ir", "cn", "ru", "af", "id", "tr", "br" };
    private static readonly HashSet<string> Strategies = new(StringComparer.OrdinalIgnoreCase)
        { "lowest-delay", "round-robin", "consistent-hashing", "sticky-sessions" };
    private static readonly HashSet<string> Ipv6Modes = new(StringComparer.OrdinalIgnoreCase)
        { "disable", "enable", "prefer", "only" };

    /// <summary>Forces every value into a valid range (invalid JSON or stale settings).</summary>
    public AppSettings Sanitized()
    {
        if (MixedPort is < 1 or > 65535) MixedPort = 18334;
        if (ClashApiPort is < 1 or > 65535) ClashApiPort = 18756;
        // This runs after the range resets, so a reset value can still collide. For example,
        // MixedPort 0 becomes 18334, and a ClashApiPort of 18334 then becomes 18335. If both are
        // 65535, ClashApiPort becomes 65534.
        if (ClashApiPort == MixedPort) ClashApiPort = MixedPort == 65535 ? 65534 : MixedPort + 1;
        SelectedNode ??= "";
        NodeChoices ??= new();
        if (string.IsNullOrWhiteSpace(Dns)) Dns = "1.1.1.1";
        if (string.IsNullOrWhiteSpace(DirectDns)) DirectDns = "1.1.1.1";
        Language = L10n.Normalize(Language);
        // The match ignores case and the stored value is lower-cased, so "IR" becomes "ir". Null
        // or unlisted values become "other".
        Region = Regions.Contains(Region ?? "") ? Region!.ToLowerInvariant() : "other";
        BalancerStrategy = Strategies.Contains(BalancerStrategy ?? "") ? BalancerStrategy!.ToLowerInvariant() : DefaultBalancerStrategy;
        Ipv6Mode = Ipv6Modes.Contains(Ipv6Mode ?? "") ? Ipv6Mode!.ToLowerInvariant() : "disable";
        // Only absolute http or https URLs are kept. A relative text such as "example.com" or an
        // ftp URL resets to the default.
        if (!Uri.TryCreate(ConnectionTestUrl, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) ConnectionTestUrl = DefaultConnectionTestUrl;
        if (FreeProfileIndex < 0) FreeProfileIndex = 0;
        // "WARNING" becomes "warn", and null or any unlisted level becomes "info".
        LogLevel = LogLevel?.ToLowerInvariant() switch
        {
            "trace" => "trace",
            "debug" => "debug",
            "warn" or "warning" => "warn",
            "error" => "error",
            _ => "info",
        };
        return this;
    }
}
