/*
 * Signs a user in with only an email address and keeps that one session on the shared instance. An
 * emailed code is exchanged for a custom token, and FirebaseRestAuth turns that token into a
 * refresh token, an id token and an expiry. ApplySession and ClearSession set or wipe these fields
 * together and mirror them into LocalSettingsHelper, which lets RestoreAsync bring the session
 * back after a restart. GetIdTokenAsync reuses the cached id token until near expiry, then
 * refreshes it behind a one-slot gate. PostJsonAsync turns network exceptions into a failure
 * envelope, so the static parsers see one JSON shape either way.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WellaZa.Core;

namespace WellaZa.Services
{
    /// <summary>
    /// Email-only account system — no password anywhere.
    ///
    /// Sign-in flow (server proves ownership with an emailed code):
    ///   1. POST /auth/send-otp    { email, app:"meldarel" }  → code emailed
    ///   2. POST /auth/verify-otp  { email, code }
    ///        → { success, data: { customToken } }
    ///   3. signInWithCustomToken(customToken) via FirebaseRestAuth
    ///        → id token + refresh token.
    ///
    /// The refresh token is the durable credential, stored as a secret; the
    /// short-lived id token lives in memory and is minted on demand.
    /// Token-endpoint calls are serialized so concurrent callers don't burn
    /// rotating refresh tokens.
    /// </summary>
    public sealed class AccountService
    {
        /// <summary>
        /// Endpoint paths that start with a slash are appended directly to this root, so it must
        /// not end with a slash.
        /// </summary>
        public const string BaseUrl = "https://awsapi.solnera.com";

        public static AccountService Shared { get; } = new();

        /// <summary>
        /// One static client is reused for every call. After 30 seconds a hung request throws, and
        /// PostJsonAsync or DeleteAccountAsync catches it.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// The refresh token goes through SetSecret, while the email and uid go through SetValue.
        /// ClearSession removes all three keys.
        /// </summary>
        private const string RefreshTokenKey = "fb_refresh_token";
        private const string UserEmailKey = "fb_user_email";
        private const string UserUidKey = "fb_user_uid";

        private string? _refreshToken;
        private string? _idToken;
        /// <summary>
        /// MinValue makes every expiry check fail, so the first GetIdTokenAsync call always
        /// refreshes.
        /// </summary>
        private DateTime _idTokenExpiry = DateTime.MinValue;
        /// <summary>
        /// With one slot, only one refresh request is in flight at a time.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new(1, 1);
        /// <summary>
        /// This is set once the stored token has been found missing, rejected or applied. It stays
        /// false after a non-rejected failure, so a later RestoreAsync retries.
        /// </summary>
        private bool _restoreAttempted;

        public string? Email { get; private set; }
        public string? Uid { get; private set; }
        /// <summary>
        /// This depends only on the refresh token; the id token may still be null or expired.
        /// </summary>
        public bool IsSignedIn => _refreshToken != null;

        public event Action? AuthStateChanged;

        /// <summary>Idempotent silent restore from the stored refresh token.</summary>
        public async Task<bool> RestoreAsync()
        {
            if (_refreshToken != null)
            {
                return true;
            }
            if (_restoreAttempted)
            {
                return false;
            }

            var stored = LocalSettingsHelper.GetSecret(RefreshTokenKey);
            if (string.IsNullOrEmpty(stored))
            {
                _restoreAttempted = true;
                return false;
            }

            var result = await FirebaseRestAuth.RefreshAsync(stored);
            if (result.Session == null)
            {
                // Only a Rejected outcome discards the stored token. ClearSession here raises no
                // AuthStateChanged. Any other failure keeps the token for a later retry.
                if (result.Outcome == FirebaseAuthOutcome.Rejected)
                {
                    _restoreAttempted = true;
                    ClearSession();
                }
                return false;
            }

            _restoreAttempted = true;
            // A refresh carries no email, so the stored one is used. If it is null, ApplySession
            // leaves Email null and writes no email key.
            ApplySession(result.Session, LocalSettingsHelper.GetValue(UserEmailKey));
            return true;
        }

        // ------------------------------------------------------------- OTP ---

        public async Task<(bool Ok, string Message)> SendEmailOtpAsync(string email)
        {
            // Trimming and lowercasing make variants of the same address map to one account.
            var body = await PostJsonAsync("/auth/send-otp", new { email = Normalize(email), app = "meldarel" });
            return ParseEnvelopeSuccess(body)
                ? (true, L10n.T("Account_CodeSent"))
                : (false, ParseEnvelopeMessage(body, L10n.T("Account_SendFailed")));
        }

        public async Task<(bool Ok, string Message)> VerifyEmailOtpAsync(string email, string code)
        {
            var normalized = Normalize(email);
            var body = await PostJsonAsync("/auth/verify-otp", new { email = normalized, code = code.Trim() });
            // This is null for any non-success envelope, including the synthetic one PostJsonAsync
            // builds after a network error, or when data.customToken is absent.
            var customToken = ParseCustomToken(body);
            if (customToken == null)
            {
                return (false, ParseEnvelopeMessage(body, L10n.T("Account_InvalidCode")));
            }

            var session = await FirebaseRestAuth.SignInWithCustomTokenAsync(customToken);
            if (session == null)
            {
                return (false, L10n.T("Account_SignInFailed"));
            }

            // The session stores the normalized email, so later restores show the same form.
            ApplySession(session, normalized);
            return (true, L10n.T("Account_SignedInShort"));
        }

        // --------------------------------------------------------- tokens ---

        /// <summary>A valid Firebase id token to present to the API gateway.</summary>
        public async Task<string?> GetIdTokenAsync(bool forceRefresh = false)
        {
            if (_refreshToken == null)
            {
                return null;
            }
            // There is a two-minute margin. With expiry at 12:00:00, a call at 11:58:30 compares
            // 12:00:30 < 12:00:00, fails, and refreshes.
            if (!forceRefresh && _idToken != null && DateTime.UtcNow.AddMinutes(2) < _idTokenExpiry)
            {
                return _idToken;
            }

            await _refreshGate.WaitAsync();
            try
            {
                // This check is repeated after the wait. A caller that queued behind another
                // refresh then returns the new token without spending the rotated refresh token
                // again.
                if (!forceRefresh && _idToken != null && DateTime.UtcNow.AddMinutes(2) < _idTokenExpiry)
                {
                    return _idToken;
                }

                // The snapshot lets the comparison after the await detect a sign-out or a new
                // sign-in that happened meanwhile.
                var refreshToken = _refreshToken;
                if (refreshToken == null)
                {
                    return null;
                }

                var result = await FirebaseRestAuth.RefreshAsync(refreshToken);
                // A sign-out while the request was out leaves another token (or none) in place; the
                // answer then belongs to an ended session and is dropped.
                if (_refreshToken != refreshToken)
                {
                    return null;
                }
                if (result.Session == null)
                {
                    // Only a rejection ends the session and notifies listeners. A transient
                    // failure returns null but keeps the session for the next call.
                    if (result.Outcome == FirebaseAuthOutcome.Rejected)
                    {
                        ClearSession();
                        AuthStateChanged?.Invoke();
                    }
                    return null;
                }

                // The refresh token may rotate, so the new one is persisted. Email and Uid are
                // left unchanged.
                _refreshToken = result.Session.RefreshToken;
                _idToken = result.Session.IdToken;
                _idTokenExpiry = result.Session.ExpiresAt;
                LocalSettingsHelper.SetSecret(RefreshTokenKey, result.Session.RefreshToken);
                return _idToken;
            }
            finally
            {
                // Releasing in finally keeps the gate usable when RefreshAsync throws.
                _refreshGate.Release();
            }
        }

        public void SignOut()
        {
            ClearSession();
            AuthStateChanged?.Invoke();
        }

        /// <summary>
        /// Permanently delete the account via DELETE /users/me. Any error
        /// string means the account is still intact. On success the local
        /// session is cleared.
        /// </summary>
        public async Task<string?> DeleteAccountAsync()
        {
            // This is null when signed out or when the refresh failed.
            var idToken = await GetIdTokenAsync();
            if (idToken == null)
            {
                return L10n.T("Account_SessionExpired");
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/users/me");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                using var resp = await Http.SendAsync(req);
                var body = await resp.Content.ReadAsStringAsync();
                bool ok;
                string? serverMessage;
                // A non-JSON body makes Parse throw, and the catch returns the exception text as
                // the error.
                using (var doc = JsonDocument.Parse(body))
                {
                    ok = doc.RootElement.TryGetProperty("success", out var s)
                         && s.ValueKind == JsonValueKind.True;
                    serverMessage = doc.RootElement.TryGetProperty("message", out var m)
                                    && m.ValueKind == JsonValueKind.String
                        ? m.GetString()
                        : null;
                }
                if (ok)
                {
                    // The subscription status is forgotten before SignOut raises AuthStateChanged.
                    SubscriptionService.Shared.ForgetStatus();
                    SignOut();
                    return null;
                }
                // A missing or non-string server message falls back to the localized text.
                return serverMessage ?? L10n.T("Account_DeleteFailed");
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Sign-in and restore both go through here, so memory and storage always get the same
        /// token values.
        /// </summary>
        private void ApplySession(FirebaseSession session, string? email)
        {
            _refreshToken = session.RefreshToken;
            _idToken = session.IdToken;
            _idTokenExpiry = session.ExpiresAt;
            Email = email;
            Uid = session.Uid;
            LocalSettingsHelper.SetSecret(RefreshTokenKey, session.RefreshToken);
            LocalSettingsHelper.SetValue(UserUidKey, session.Uid);
            // When email is null, any previously stored email key is left in place.
            if (email != null)
            {
                LocalSettingsHelper.SetValue(UserEmailKey, email);
            }
            AuthStateChanged?.Invoke();
        }

        /// <summary>
        /// This raises no event itself, so each caller decides whether to notify.
        /// </summary>
        private void ClearSession()
        {
            _refreshToken = null;
            _idToken = null;
            _idTokenExpiry = DateTime.MinValue;
            Email = null;
            Uid = null;
            LocalSettingsHelper.RemoveValue(RefreshTokenKey);
            LocalSettingsHelper.RemoveValue(UserEmailKey);
            LocalSettingsHelper.RemoveValue(UserUidKey);
        }

        // --------------------------------------------------------- helpers ---

        private static string Normalize(string email) => email.Trim().ToLowerInvariant();

        /// <summary>
        /// The HTTP status is never checked, so error responses are parsed as envelopes too.
        /// Exceptions become a {success:false, message} JSON string.
        /// </summary>
        private static async Task<string> PostJsonAsync(string path, object payload)
        {
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
                using var resp = await Http.PostAsync(BaseUrl + path, new ByteArrayContent(bytes)
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
                });
                return await resp.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Only a JSON literal true counts. The string "true", the number 1 or invalid JSON all
        /// give false.
        /// </summary>
        public static bool ParseEnvelopeSuccess(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("success", out var v)
                       && v.ValueKind == JsonValueKind.True;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A message that is present but empty also yields the fallback.
        /// </summary>
        public static string ParseEnvelopeMessage(string json, string fallback)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty("message", out var v)
                       && v.ValueKind == JsonValueKind.String
                       && v.GetString() is { Length: > 0 } message
                    ? message
                    : fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>Extracts data.customToken from a success envelope, or null.</summary>
        public static string? ParseCustomToken(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Success must be the literal true before data is read, so a failure envelope
                // never yields a token.
                if (!root.TryGetProperty("success", out var s) || s.ValueKind != JsonValueKind.True)
                {
                    return null;
                }
                return root.TryGetProperty("data", out var data)
                       && data.ValueKind == JsonValueKind.Object
                       && data.TryGetProperty("customToken", out var token)
                       && token.ValueKind == JsonValueKind.String
                    ? token.GetString()
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
