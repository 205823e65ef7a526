using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>
/// Re-checks the signed-in subscription term so a subscription can end (or be renewed)
/// without an app restart or an account sign-out.
///
/// What it enables, per wish #87: when a user's 30-day Premium term lapses, the app
/// re-checks the account and downgrades them to the free client. Without this, Premium
/// access was only ever judged at sign-in, so a user stayed Premium indefinitely as
/// long as they never signed out.
/// </summary>
public static class EntitlementWatcher
{
    public static event Action<bool>? Changed;

    /// <summary>How often a running app re-checks.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Minimum spacing between non-forced checks; the timer path passes force and ignores it.
    /// </summary>
    private static readonly TimeSpan MinGap = TimeSpan.FromMinutes(5);
    /// <summary>
    /// MinValue makes the first CheckSoonAsync always run.
    /// </summary>
    private static DateTime _lastRun = DateTime.MinValue;

    private static System.Threading.Timer? _timer;

    public static void Start()
    {
        // ??= keeps repeated Start calls from creating extra timers; the first tick fires after
        // one full interval, not at startup.
        _timer ??= new System.Threading.Timer(_ => _ = CheckAsync(force: true), null, Interval, Interval);
    }

    /// <summary>Refresh soon — after sign-in/out, when the window regains focus, or on demand.</summary>
    public static Task CheckSoonAsync() => CheckAsync(force: false);

    /// <summary>
    /// 0 = idle, 1 = a check is running; a second caller returns at once rather than waiting.
    /// </summary>
    private static int _running;

    public static async Task CheckAsync(bool force)
    {
        if (!force && DateTime.UtcNow - _lastRun < MinGap) return;
        // Single-flight: the 30-min timer, focus re-evaluations, and config reloads all
        // call this, and two racing calls can flip-flop the premium state.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            // Stamped before the early returns, so a skipped check still counts against MinGap.
            _lastRun = DateTime.UtcNow;

            // We can't tell which profile is signed in, so never act while a saved profile
            // is selected (see ProfileStore), nor before a config has been loaded.
            if (ProfileStore.Shared.Active is not null) return;
            if (!ActiveConfig.HasContent) return;
            // A signed-out free user cannot change tier, so the network call is skipped.
            if (!AccountService.Shared.IsSignedIn && !ActiveConfig.IsPremium) return; // nothing to gain

            var verdict = await ActiveConfig.EvaluatePremiumAsync();
            // Changed fires only on a flip, not on every check, so listeners never reload for an
            // unchanged tier.
            if (verdict.Premium != ActiveConfig.IsPremium)
            {
                AppLog.Write($"Entitlement changed: premium={verdict.Premium} (grace={verdict.FromGrace})");
                Changed?.Invoke(verdict.Premium);
            }
        }
        catch (Exception ex)
        {
            // Background timer/focus path — errors reached no log at all (#337).
            AppLog.WriteException("entitlement check", ex);
        }
        finally
        {
            // Released in finally so a thrown check does not block every later one.
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
