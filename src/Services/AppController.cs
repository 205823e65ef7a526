using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>
/// The single place the rest of the app talks to: wraps the VPN service with config-loading
/// and entitlement-aware convenience methods, so the UI never builds a config or decides
/// "reconnect because premium changed" themselves (two UI surfaces both did that before).
/// </summary>
public static class AppController
{
    /// <summary>
    /// Created once for the process lifetime; every connect, disconnect and status check in the app
    /// goes through this one instance.
    /// </summary>
    public static VpnService Vpn { get; } = new();

    /// <summary>User-visible notices (not app-log lines).</summary>
    public static event Action<string>? Notice;

    /// <summary>
    /// Sink for ActiveConfig's per-source progress ("Loading Premium…"), so the connect
    /// button gives feedback while a config downloads.
    /// </summary>
    public static event Action<string>? LoadProgress;

    static AppController()
    {
        // Forwards the service's notices to the same event, so subscribers need only listen here.
        Vpn.Notice += m => Notice?.Invoke(m);
        // Fire-and-forget: the watcher's event is synchronous, so the reconnect work runs detached
        // and its exceptions are not observed here.
        EntitlementWatcher.Changed += premium => _ = OnEntitlementChangedAsync(premium);
    }

    /// <summary>Result of the most recent LoadAsync call — lets the connect path give a real
    /// reason on failure (soft-block: a raw tunnel never errors, it just looks slow).</summary>
    public static (bool Ok, string Message)? LastLoad { get; private set; }

    /// <summary>
    /// Set before the checks run, so a launch with AutoConnect off or no content never retries on a
    /// later load.
    /// </summary>
    private static bool _autoConnectAttempted;
    /// <summary>
    /// 0 = idle, 1 = a load is in flight; swapped atomically so only one caller enters the try
    /// block.
    /// </summary>
    private static int _loading;

    /// <summary>Fetch the active config for the current selection + entitlement and log the outcome.</summary>
    public static async Task<(bool Ok, string Message)> LoadAsync()
    {
        if (Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting)
        {
            // Never swap ActiveConfig or rewrite the running config's settings snapshot
            // mid-session — that's the toggle-bug surface. (Callers that need entitlement
            // follow-up do it after disconnecting; see OnEntitlementChangedAsync / ReconnectAsync.)
            return LastLoad ?? (true, "");
        }
        // Single-flight: startup, Home, and the connect button can all call LoadAsync at
        // once, racing on ActiveConfig while a per-source progress hook is swapped per
        // call (#331). A concurrent call returns the last result instead.
        if (Interlocked.Exchange(ref _loading, 1) == 1)
            return LastLoad ?? (false, "");
        try
        {
            // Local function so the progress callback reads the current LoadProgress subscribers
            // each time it fires, not a snapshot taken at call time.
            void OnProgress(string p) => LoadProgress?.Invoke(p);
            var result = await ActiveConfig.ReloadAsync(OnProgress);
            LastLoad = result;  // before auto-connect: a failed startup load must not leave
                                // the earlier success visible to the user's manual connect
            if (!result.Ok)
                Log(result.Message);
            // Runs while _loading is still 1, so a concurrent LoadAsync cannot start a second
            // reload during the auto-connect.
            await MaybeAutoConnectAsync();
            return result;
        }
        finally
        {
            // Released in finally so a throwing reload does not leave every later LoadAsync
            // returning the stale result.
            Interlocked.Exchange(ref _loading, 0);
        }
    }

    // Connect at most once, after the first config load of the launch.
    private static async Task MaybeAutoConnectAsync()
    {
        if (_autoConnectAttempted) return;
        _autoConnectAttempted = true;
        // Skipped when the user already connected by hand, or when the load produced nothing to
        // connect to.
        if (!AppSettings.Current.AutoConnect || Vpn.Status != ConnectionStatus.Disconnected
            || !ActiveConfig.HasContent)
            return;
        Log(L10n.T("Home_AutoConnecting"));
        await Vpn.Connect(ActiveConfig.Content, ActiveConfig.SourceKey);  // connects to what the active source actually loaded
    }

    /// <summary>Connect/disconnect toggle shared by the Home button and the tray menu.</summary>
    public static async Task ToggleAsync()
    {
        if (Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting)
        {
            await Vpn.Disconnect();
            return;
        }
        // Ignore clicks while tearing down; connecting now would race the disconnect.
        if (Vpn.Status == ConnectionStatus.Disconnecting) return;
        if (!ActiveConfig.HasContent)
        {
            await LoadAsync();          // also auto-connects at most once
            // A failed load leaves no content; LastLoad then holds the reason for the UI.
            if (!ActiveConfig.HasContent) return;
        }
        await Vpn.Connect(ActiveConfig.Content, ActiveConfig.SourceKey);
    }

    /// <summary>Drop and re-establish the tunnel with a fresh config (node switch takes effect).</summary>
    public static async Task ReconnectAsync()
    {
        // Disconnect first, because LoadAsync refuses to reload while a session is live.
        if (Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting)
            await Vpn.Disconnect();
        await LoadAsync();
        // If the reload failed the app stays disconnected rather than reconnecting to the old
        // config.
        if (ActiveConfig.HasContent)
            await Vpn.Connect(ActiveConfig.Content, ActiveConfig.SourceKey);
    }

    private static async Task OnEntitlementChangedAsync(bool premium)
    {
        // Only a connected Premium-source tunnel is forcibly dropped; a free-source tunnel keeps
        // running after a downgrade.
        var livePremiumClientLost = !premium
            && Vpn.Status == ConnectionStatus.Connected
            && Vpn.LiveSourceKey == NodeChoice.PremiumKey;
        if (livePremiumClientLost)
        {
            // Premium config can no longer produce traffic — tear the live tunnel down and
            // reconnect with whatever's allowed now.
            Notice?.Invoke(L10n.T("Premium_LostReconnecting"));
            await ReconnectAsync();
            return;
        }
        // Connecting counts as live too, so a half-open session is not reloaded underneath.
        var live = Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting;
        if (live)
        {
            // A session is running: only tell the user; the change applies on the next connect.
            Notice?.Invoke(premium ? L10n.T("Premium_GainedReconnect") : L10n.T("Premium_Lost"));
            return;
        }
        // Reload first so the notice reflects the config the next connect will use.
        await LoadAsync();  // only when nothing's running — see LoadAsync guard
        Notice?.Invoke(premium ? L10n.T("Premium_Gained") : L10n.T("Premium_Lost"));
    }

    private static void Log(string message) => LogSink?.Invoke(message);

    public static Action<string>? LogSink { get; set; }
}
