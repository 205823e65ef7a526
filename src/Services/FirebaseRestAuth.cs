using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace WellaZa.Services;

/// <summary>
/// Native replacement for the prototype's Firebase Web SDK auth round trips
/// (signInWithCustomToken + token refresh), using the same REST endpoints the SDK
/// hits. Server-minted custom tokens carry no device fingerprint, so a native caller
/// is equivalent to the browser caller.
///
/// Why this exists (wish #87 addendum, 2026-07): the prototype backend now revokes all
/// of a user's refresh tokens when they log in on a *different browser*. The desktop
/// app has no retry path — it keeps presenting the revoked token and fails "until I
/// uninstall". The prototype itself survives because it re-mints through a fresh
/// browser login. This type removes the app's dependence on that browser.
/// </summary>
public static class FirebaseRestAuth
{
    // Same public key the prototype's Edge profile uses.
    private const string ApiKey = "YOUR_FIREBASE_API_KEY";

    /// <summary>
    /// One shared client for all auth calls; a hung endpoint fails after 20 s and surfaces as a
    /// network error or null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Exchange a server-minted custom token for a refresh-token session.</summary>
    public static async Task<FirebaseSession?> SignInWithCustomTokenAsync(string customToken)
    {
        try
        {
            var url = "https://identitytoolkit.googleapis.com/v1/accounts:signInWithCustomToken?key=" + ApiKey;
            var body = JsonSerializer.SerializeToUtf8Bytes(new { token = customToken, returnSecureToken = true });
            using var resp = await Http.PostAsync(url, new ByteArrayContent(body)
            {
                Headers = { ContentType = new("application/json") }
            });
            var text = await resp.Content.ReadAsStringAsync();
            // Any non-success answer, transient or not, yields null here; this path does not
            // separate the two cases.
            if (!resp.IsSuccessStatusCode) return null;   // token expired (~1 h) → caller re-mints

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var idToken = root.TryGetProperty("idToken", out var it) ? it.GetString() : null;
            var refreshToken = root.TryGetProperty("refreshToken", out var rt) ? rt.GetString() : null;
            // signInWithCustomToken has returned localId on every response this app has seen,
            // but an absent or stale localId mislabels the uid-match revocation check and lets
            // a switched account inherit the prior profile — verify the JWT's own claim
            // instead of trusting (or failing on) that one field (#222).
            var uid = root.TryGetProperty("localId", out var uidEl) ? uidEl.GetString() : null;
            // Fallback when localId is missing or empty; null if the ID token cannot be decoded
            // either.
            if (string.IsNullOrEmpty(uid)) uid = UidFromIdToken(idToken);
            // expiresIn arrives as a JSON string; if absent or unparsable, one hour (3600 s) is
            // assumed.
            var expiresIn = root.TryGetProperty("expiresIn", out var exp)
                            && int.TryParse(exp.GetString(), out var e) ? e : 3600;
            // A session is built only when all three identity fields are present.
            if (idToken is null || refreshToken is null || string.IsNullOrEmpty(uid)) return null;
            return new FirebaseSession
            {
                IdToken = idToken,
                RefreshToken = refreshToken,
                Uid = uid,
                ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn)
            };
        }
        catch (Exception)
        {
            // Network, timeout and JSON failures all collapse to null, like a rejected token.
            return null;
        }
    }

    /// <summary>
    /// The uid from a Firebase ID token, read without verification — only used to identify
    /// which account the token belongs to; the token itself is still authenticated
    /// server-side on every use.
    /// </summary>
    internal static string? UidFromIdToken(string? idToken)
    {
        if (string.IsNullOrEmpty(idToken)) return null;
        try
        {
            var parts = idToken.Split('.');
            // A JWT is header.payload.signature; only the payload segment is read.
            if (parts.Length < 2) return null;
            // JWT segments use base64url; map it back to standard base64 for Convert.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restore stripped padding, e.g. a 10-char segment gets 2 '=' to reach 12; length 12
            // gets 0.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Firebase sets both; user_id is the canonical one.
            if (doc.RootElement.TryGetProperty("user_id", out var u)
                && u.GetString() is { Length: > 0 } uid) return uid;
            if (doc.RootElement.TryGetProperty("sub", out var s)
                && s.GetString() is { Length: > 0 } sub) return sub;
        }
        catch
        {
            // malformed token
        }
        // No usable claim, or an undecodable token, gives null.
        return null;
    }

    /// <summary>
    /// Rotate a refresh token. Failure demotes the app to free, so the outcome
    /// must distinguish a *rejected credential* (the token is definitively dead)
    /// from a *network error* (transient — the token is still good, answer Premium
    /// for this launch and retry later). Inferring "definitive" from a null token
    /// conflated the two and bounced users to free on flaky connections (audit finding).
    /// </summary>
    public static async Task<FirebaseRefreshResult> RefreshAsync(string refreshToken)
    {
        try
        {
            var url = "https://securetoken.googleapis.com/v1/token?key=" + ApiKey;
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            });
            // Form-encoded body, as this token endpoint expects, unlike the JSON body of sign-in.
            using var resp = await Http.PostAsync(url, form);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
            {
                // 4xx = a genuine credential verdict (REFRESH_TOKEN_REVOKED, USER_DISABLED) — but
                // only once it's clear our request was WELL FORMED: RefreshAsync builds the body
                // itself from a fixed endpoint, so a 4xx here reads as a real verdict (#209). 429
                // is the lone exception: it means "retry later", never "demote". 5xx/network =
                // transient, retry later.
                bool definitive = (int)resp.StatusCode is >= 400 and < 500
                                  && resp.StatusCode != System.Net.HttpStatusCode.TooManyRequests;
                // The old token is not returned either way; only the outcome tells the caller
                // whether to keep it.
                return new FirebaseRefreshResult(null,
                    definitive ? FirebaseAuthOutcome.Rejected : FirebaseAuthOutcome.NetworkError);
            }

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            var idToken = root.TryGetProperty("id_token", out var it) ? it.GetString() : null;
            // If the server does not send a rotated token, the current one stays in use.
            var newRefresh = root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : refreshToken;
            var uid = root.TryGetProperty("user_id", out var u) ? u.GetString() : "";
            var expiresIn = root.TryGetProperty("expires_in", out var exp)
                            && int.TryParse(exp.GetString(), out var e) ? e : 3600;
            // A 2xx without an id_token is treated as a dead credential, not a transient one.
            if (idToken is null) return new FirebaseRefreshResult(null, FirebaseAuthOutcome.Rejected);
            return new FirebaseRefreshResult(new FirebaseSession
            {
                IdToken = idToken,
                RefreshToken = newRefresh ?? refreshToken,
                Uid = uid ?? "",
                ExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn)
            }, FirebaseAuthOutcome.Success);
        }
        catch (Exception)
        {
            // Timeouts and parse errors land here and are treated as transient, so the caller
            // keeps Premium for now.
            return new FirebaseRefreshResult(null, FirebaseAuthOutcome.NetworkError);
        }
    }
}

/// <summary>How a refresh attempt ended, so callers can react to each differently.</summary>
public enum FirebaseAuthOutcome
{
    /// <summary>Tokens rotated — <see cref="FirebaseRefreshResult.Session"/> is valid.</summary>
    Success,
    /// <summary>Server said no (revoked/disabled) — the token is dead.</summary>
    Rejected,
    /// <summary>Couldn't reach the server — the token may still be good.</summary>
    NetworkError,
}

public readonly record struct FirebaseRefreshResult(
    FirebaseSession? Session, FirebaseAuthOutcome Outcome);
