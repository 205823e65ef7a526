using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>Result of GET /subscriptions/status?app=meldarel.</summary>
public sealed record SubscriptionStatus(bool Active, string Tier);

/// <summary>Result of POST /stripe/premium/checkout: the hosted Stripe Checkout
/// page to open in the browser and the CheckoutSession id to pass to .../verify.</summary>
public sealed record PremiumCheckout(string Url, string SessionId);

public sealed class SubscriptionService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static SubscriptionService Shared { get; } = new();

    private readonly object _checkoutGate = new();

    /// <summary>The pending checkout's cancellation source. Null = no
    /// checkout running.</summary>
    private CancellationTokenSource? _checkoutCts;

    /// <summary>
    /// Shared is built once, so this handler is attached a single time for the process.
    /// </summary>
    private SubscriptionService()
    {
        // Signing out drops the remembered status and any pending checkout.
        AccountService.Shared.AuthStateChanged += () =>
        {
            if (!AccountService.Shared.IsSignedIn)
            {
                LastStatus = null;
                EndCheckout();
            }
        };
    }

    /// <summary>The last trustworthy answer. Null (signed out, or never
    /// verified this session) keeps the free behaviour. Never persisted.</summary>
    public SubscriptionStatus? LastStatus { get; private set; }

    /// <summary>Drops the remembered status so the next check re-verifies.</summary>
    public void ForgetStatus() => LastStatus = null;

    /// <summary>True only once a status answer came back active - never
    /// while signed out or before a successful check.</summary>
    public bool IsPremium => LastStatus?.Active == true;

    /// <summary>True while a checkout is in progress; only one checkout is
    /// ever allowed to run at a time.</summary>
    public bool CheckoutPending
    {
        get { lock (_checkoutGate) return _checkoutCts is not null; }
    }

    /// <summary>
    /// Hands out the token only to the first caller; a second concurrent checkout gets false and
    /// CancellationToken.None.
    /// </summary>
    public bool TryBeginCheckout(out CancellationToken ct)
    {
        lock (_checkoutGate)
        {
            if (_checkoutCts is not null)
            {
                ct = CancellationToken.None;
                return false;
            }
            _checkoutCts = new CancellationTokenSource();
            ct = _checkoutCts.Token;
            return true;
        }
    }

    /// <summary>Ends the pending checkout and cancels its token. Idempotent;
    /// the cancel runs outside the gate.</summary>
    public void EndCheckout()
    {
        // The source is detached under the lock and cancelled outside it, so token callbacks never
        // run while the gate is held.
        CancellationTokenSource? cur;
        lock (_checkoutGate)
        {
            cur = _checkoutCts;
            _checkoutCts = null;
        }
        // A second call finds null and returns, which makes repeated ends harmless.
        if (cur is null) return;
        cur.Cancel();
        cur.Dispose();
    }

    /// <summary>GETs /subscriptions/status using AccountService's ID token.
    /// Returns null when no token is available, on a transport/server failure,
    /// or on an unrecognized body; never throws. Expiry (Active = false) is
    /// data, not a failure.</summary>
    public async Task<SubscriptionStatus?> GetStatusAsync()
    {
        // The false argument is passed through to GetIdTokenAsync unchanged on every call in this
        // class.
        var token = await AccountService.Shared.GetIdTokenAsync(false);
        if (token is null)
        {
            // Signed out: the remembered status no longer applies.
            if (!AccountService.Shared.IsSignedIn) LastStatus = null;
            return null;
        }

        var body = await SendAsync(HttpMethod.Get,
            "/subscriptions/status?app=meldarel", token, payload: null);
        // ParseStatus returns null on any envelope failure, including the synthetic one SendAsync
        // builds from an exception.
        var status = ParseStatus(body);
        // Only a trustworthy answer is remembered: a failed check must never
        // wipe the premium the app already knew about.
        if (status is not null) LastStatus = status;
        return status;
    }

    /// <summary>POSTs /stripe/premium/checkout with AccountService's ID token
    /// and {"appSlug"} and returns the session on success. On any failure,
    /// returns (null, message) with a translated message (see
    /// <see cref="CheckoutErrorMessage"/>), or Account_SessionExpired when no
    /// token could be obtained.</summary>
    public async Task<(PremiumCheckout? Session, string? Error)> CreateCheckoutAsync()
    {
        var token = await AccountService.Shared.GetIdTokenAsync(false);
        if (token is null)
            return (null, L10n.T("Account_SessionExpired"));

        // The payload serializes as {"appSlug":"meldarel"}.
        var body = await SendAsync(HttpMethod.Post, "/stripe/premium/checkout", token,
            payload: new { appSlug = "meldarel" });
        var session = ParseCheckout(body);
        return session is not null
            ? (session, null)
            : (null, CheckoutErrorMessage(body));
    }

    /// <summary>Maps a failed /stripe/premium/checkout body to a translated
    /// message: a billing conflict code in data.code gives
    /// Account_CheckoutConflict, a top-level code 401 gives
    /// Account_SessionExpired, anything else Account_CheckoutFailed. The
    /// server's own text is never shown.</summary>
    public static string CheckoutErrorMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A conflict code in data.code is checked before the top-level 401, so it wins if both
            // are present.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String &&
                codeEl.GetString() is "billing_creation_conflict" or "billing_reconciliation_required")
                return L10n.T("Account_CheckoutConflict");
            // A numeric code that doesn't fit in an Int32 makes GetInt32 throw, and only
            // JsonException is caught here.
            if (root.TryGetProperty("code", out var statusEl) && statusEl.ValueKind == JsonValueKind.Number &&
                statusEl.GetInt32() == 401)
                return L10n.T("Account_SessionExpired");
        }
        catch (JsonException) { }
        return L10n.T("Account_CheckoutFailed");
    }

    /// <summary>Returns false only if the shell failed to launch, so a caller
    /// can show a fallback instead of failing silently.</summary>
    public static bool OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell so the default browser opens it.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch { return false; }
    }

    /// <summary>POSTs /stripe/premium/verify with {sessionId} and returns
    /// whether data.paid. A plain false covers a missing token, a
    /// transport/auth failure, a non-success envelope and an unparseable body
    /// alike. Never throws.</summary>
    public async Task<bool> VerifyCheckoutAsync(string sessionId, CancellationToken ct = default)
    {
        // Without a token no request is sent, so the poller keeps waiting until its deadline.
        var token = await AccountService.Shared.GetIdTokenAsync(false);
        if (token is null) return false;

        var body = await SendAsync(HttpMethod.Post, "/stripe/premium/verify", token,
            payload: new { sessionId },
            ct: ct);
        return ParseVerifyPaid(body);
    }

    /// <summary>Polls /stripe/premium/verify every 3 s until paid, until
    /// <paramref name="timeout"/> elapses, or until ct is cancelled, whichever
    /// comes first. Returns true the instant a poll reports paid (after
    /// refreshing the subscription status), false on timeout/cancel.</summary>
    public async Task<bool> PollUntilPaidAsync(string sessionId, TimeSpan timeout, CancellationToken ct = default)
    {
        // The deadline uses UTC wall clock, so a system clock change shortens or stretches the
        // wait.
        var deadline = DateTime.UtcNow + timeout;
        // A cancel is noticed here or during the delay; an in-flight verify request is cancelled
        // through ct, which SendAsync folds into a false result.
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (await VerifyCheckoutAsync(sessionId, ct))
            {
                // A cancel that lands between the paid answer and this check
                // must win.
                if (ct.IsCancellationRequested) return false;
                // The status result is not checked; payment has been confirmed either way.
                await GetStatusAsync();   // refresh subscription state
                return true;
            }
            // Three seconds between polls; e.g. a 5-minute timeout allows about 100 verify
            // attempts, fewer when requests are slow.
            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); }
            catch (TaskCanceledException) { break; }   // cancel: stop quietly
        }
        return false;
    }

    /// <summary>Sends one JSON request and returns its body; never throws
    /// (a transport failure folds into a synthetic non-success envelope so
    /// callers just see failure).</summary>
    private static async Task<string> SendAsync(HttpMethod method, string path,
                                                string bearerToken, object? payload,
                                                CancellationToken ct = default)
    {
        try
        {
            // Every path is appended to one fixed https base, so only bearer tokens for this host
            // are sent.
            using var req = new HttpRequestMessage(method, "https://api.vendor.example" + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            if (payload != null)
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
                req.Content = new ByteArrayContent(bytes)
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                };
            }
            // The body is returned whatever the HTTP status; the parsers decide success from the
            // envelope's success flag.
            using var resp = await Http.SendAsync(req, ct);
            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            // The synthetic envelope has success=false, so every parser reads it as failure.
            return JsonSerializer.Serialize(new { success = false, message = ex.Message });
        }
    }

    /// <summary>Parses the worker's {success,data:{active,tier}} envelope.
    /// Returns null unless success is true and data is an object; a missing
    /// or non-string tier reads as "free".</summary>
    public static SubscriptionStatus? ParseStatus(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
                return null;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return null;

            // Any value for active other than JSON true, including the string "true", reads as
            // inactive.
            var active = data.TryGetProperty("active", out var actEl) &&
                         actEl.ValueKind == JsonValueKind.True;
            var tier = data.TryGetProperty("tier", out var tierEl) &&
                       tierEl.ValueKind == JsonValueKind.String
                ? tierEl.GetString() ?? "free"
                : "free";

            return new SubscriptionStatus(active, tier);
        }
        catch { return null; }
    }

    /// <summary>Parses the worker's {success,data:{url,sessionId}} envelope.
    /// Returns null unless success is true and both URL and SessionId are
    /// non-empty strings.</summary>
    public static PremiumCheckout? ParseCheckout(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
                return null;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return null;

            var url = data.TryGetProperty("url", out var urlEl) &&
                      urlEl.ValueKind == JsonValueKind.String
                ? urlEl.GetString()
                : null;
            var sessionId = data.TryGetProperty("sessionId", out var idEl) &&
                            idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString()
                : null;
            // An empty string counts the same as a missing value.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(sessionId))
                return null;

            return new PremiumCheckout(url, sessionId);
        }
        catch { return null; }
    }

    /// <summary>Parses the worker's {success,data:{paid,...}} envelope from
    /// /stripe/premium/verify. Returns false unless success is true and
    /// data.paid is true (any other/missing shape, including an envelope
    /// failure, is "not confirmed yet").</summary>
    public static bool ParseVerifyPaid(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
                return false;
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return false;
            return data.TryGetProperty("paid", out var paidEl) && paidEl.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }
}
