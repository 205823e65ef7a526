using System;
using System.Threading;
using System.Threading.Tasks;
using WellaZa.Core;

namespace WellaZa.Services
{
    /// <summary>
    /// Resolves and downloads the single global config — the "active config" the
    /// proxy routes all traffic through.
    ///
    /// Account decides the source: a verified paid subscription pulls the premium
    /// config; signed out or without an active plan falls back to the free
    /// profile at the chosen index.
    /// </summary>
    public static class ActiveConfig
    {
        /// <summary>
        /// An empty string means no config is loaded. HasContent depends on this.
        /// </summary>
        public static string Content { get; private set; } = string.Empty;
        public static string SourceName { get; private set; } = string.Empty;
        public static string SourceKey { get; private set; } = string.Empty;
        public static bool IsPremium { get; private set; }
        public static bool PremiumFromGrace { get; private set; }
        /// <summary>
        /// FreeCount is updated only after a successful free download. It keeps its last value
        /// across Clear and failures.
        /// </summary>
        public static int FreeCount { get; private set; }

        public static bool HasContent => Content.Length > 0;

        /// <summary>Fires whenever content, source or premium state change.</summary>
        public static event Action? Changed;

        static ActiveConfig()
        {
            // Subscribed in the static constructor, so it runs once, the first time ActiveConfig
            // is touched. Sign-out or a rejected refresh then drops the loaded config.
            AccountService.Shared.AuthStateChanged += () =>
            {
                if (!AccountService.Shared.IsSignedIn)
                {
                    Clear();
                }
            };
        }

        public static void Clear()
        {
            Content = string.Empty;
            SourceName = string.Empty;
            SourceKey = string.Empty;
            IsPremium = false;
            PremiumFromGrace = false;
            Changed?.Invoke();
        }

        public static async Task<PremiumPolicy.Verdict> EvaluatePremiumAsync()
        {
            // Restore runs first, so a cold start with a stored token is judged as signed in.
            await AccountService.Shared.RestoreAsync();
            if (!AccountService.Shared.IsSignedIn)
            {
                return new PremiumPolicy.Verdict(false, false, null);
            }

            var settings = AppSettings.Current;
            // Zero ticks means premium was never confirmed, and is passed on as null.
            DateTime? last = settings.PremiumConfirmedUtcTicks > 0
                ? new DateTime(settings.PremiumConfirmedUtcTicks, DateTimeKind.Utc)
                : null;

            var status = await SubscriptionService.Shared.GetStatusAsync();
            var verdict = PremiumPolicy.Decide(status, last, DateTime.UtcNow);

            var ticks = verdict.ConfirmedUtc?.Ticks ?? 0L;
            // The stored confirmation is wiped only when the server reports the plan as inactive.
            // An unreachable server leaves status null and keeps the previous confirmation for
            // PremiumPolicy to judge.
            if (status is { Active: false })
            {
                ticks = 0L;
            }
            // Settings are saved only when the value actually changes, which avoids a write on
            // every reload.
            if (ticks != settings.PremiumConfirmedUtcTicks)
            {
                settings.PremiumConfirmedUtcTicks = ticks;
                settings.Save();
            }

            return verdict;
        }

        public static async Task<(bool Ok, string Message)> ReloadAsync(
            Action<string>? progress = null, CancellationToken ct = default)
        {
            try
            {
                return await ReloadCoreAsync(progress, ct);
            }
            finally
            {
                // Changed fires on every outcome, including exceptions and cancellation, so
                // listeners always refresh.
                Changed?.Invoke();
            }
        }

        private static async Task<(bool Ok, string Message)> ReloadCoreAsync(
            Action<string>? progress, CancellationToken ct)
        {
            // A custom profile overrides the whole account/free ladder: the
            // chosen URL is the only source, and a failure is terminal (no
            // fallback to the free profiles).
            var custom = ProfileStore.Shared.Active;
            if (custom != null)
            {
                progress?.Invoke(L10n.F("Config_Downloading", custom.Name));
                try
                {
                    var text = await ProfileStore.DownloadAsync(custom.Url, ct);
                    var sizeNote = ProfileStore.Shared.RecordFetch(custom, text.Length);
                    Set(text, custom.Name, NodeChoice.CustomKey(custom.Id), premium: false, grace: false);
                    return (true, L10n.F("Config_Loaded", custom.Name)
                                  + (sizeNote == null ? "" : " — " + sizeNote));
                }
                catch (Exception ex)
                {
                    // A failed custom download leaves nothing loaded, rather than content from the
                    // previous source.
                    Clear();
                    return (false, L10n.F("Config_Failed", custom.Name, ex.Message));
                }
            }

            progress?.Invoke(L10n.T("Config_CheckingAccount"));
            var verdict = await EvaluatePremiumAsync();
            var premiumNote = verdict.FromGrace ? L10n.T("Config_PremiumGrace") + " " : "";

            if (verdict.Premium)
            {
                progress?.Invoke(L10n.T("Config_DownloadingPremium"));
                try
                {
                    Set(await PremiumConfigService.Shared.FetchPremiumConfigAsync(ct),
                        "MeldaRel Premium", NodeChoice.PremiumKey,
                        premium: true, grace: verdict.FromGrace);
                    return (true, premiumNote + L10n.T("Config_PremiumLoaded"));
                }
                catch (Exception ex)
                {
                    // A premium failure is not terminal. The note carries the reason and the free
                    // path below is tried.
                    premiumNote = L10n.F("Config_PremiumUnreachable", ex.Message) + " ";
                    // fall through to the free profiles
                }
            }

            progress?.Invoke(L10n.T("Config_DownloadingFree"));
            try
            {
                var free = await PremiumConfigService.Shared.FetchFreeConfigAsync(
                    AppSettings.Current.FreeProfileIndex, ct);
                FreeCount = free.Count;
                var name = FreeName(free.Index, free.Title);
                Set(free.Body, name, NodeChoice.FreeKey(free.Index),
                    premium: false, grace: false);
                return (true, premiumNote + L10n.F("Config_Loaded", name));
            }
            catch (Exception ex)
            {
                // Fields are reset by hand instead of calling Clear, because Clear would raise
                // Changed and the finally in ReloadAsync raises it anyway.
                Content = string.Empty;
                SourceName = string.Empty;
                SourceKey = string.Empty;
                IsPremium = false;
                PremiumFromGrace = false;
                return (false, premiumNote + L10n.F("Config_FreeFailed", ex.Message));
            }
        }

        /// <summary>
        /// The index is zero-based, so when the title is blank, index 0 is shown as "MeldaRel
        /// Free 1".
        /// </summary>
        public static string FreeName(int index, string? title)
            => string.IsNullOrWhiteSpace(title)
                ? $"MeldaRel Free {index + 1}"
                : $"MeldaRel Free · {title}";

        /// <summary>
        /// Set does not raise Changed. Only ReloadAsync announces the change.
        /// </summary>
        private static void Set(string content, string sourceName, string sourceKey,
            bool premium, bool grace)
        {
            Content = content;
            SourceName = sourceName;
            SourceKey = sourceKey;
            IsPremium = premium;
            PremiumFromGrace = grace;
        }
    }
}
