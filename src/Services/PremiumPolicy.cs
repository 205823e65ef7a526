namespace WellaZa.Services;

/// <summary>
/// Decides premium from the subscription answer. An unreachable server is not a downgrade: the
/// last confirmation carries premium for a fixed grace window.
/// </summary>
public static class PremiumPolicy
{
    public static readonly TimeSpan GraceWindow = TimeSpan.FromDays(3);

    /// <param name="ConfirmedUtc">The confirmation to remember; null forgets it.</param>
    public sealed record Verdict(bool Premium, bool FromGrace, DateTime? ConfirmedUtc);

    /// <param name="status">The server's answer; null when it could not be had.</param>
    public static Verdict Decide(SubscriptionStatus? status, DateTime? lastConfirmedUtc, DateTime nowUtc)
    {
        if (status is not null)
            return status.Active ? new Verdict(true, false, nowUtc) : new Verdict(false, false, null);
        var inGrace = lastConfirmedUtc is { } last && nowUtc - last < GraceWindow;
        return new Verdict(inGrace, inGrace, lastConfirmedUtc);
    }
}
