using WellaZa.Core;
using WellaZa.Services;
using Xunit;
using static WellaZa.Tests.AppFixture;

namespace WellaZa.Tests;

/// <summary>Jobs 7, 8 and 10: sign-in, premium, checkout, sign-out and account deletion.</summary>
[Collection(nameof(AppFixture))]
public sealed class AccountTests
{
    private static AccountService Account => AccountService.Shared;

    public AccountTests() => Reset();

    [Fact]
    public async Task SignIn_WithTheEmailedCode_WrongOrEmptyCodeRefused()
    {
        var email = NewEmail();
        Assert.Equal((true, L10n.T("Account_CodeSent")), await Account.SendEmailOtpAsync(email.ToUpperInvariant()));
        Assert.Equal((false, "The code is wrong or has expired."), await Account.VerifyEmailOtpAsync(email, "000000x"));
        Assert.False((await Account.VerifyEmailOtpAsync(email, "")).Ok);
        Assert.False(Account.IsSignedIn);

        Assert.True((await Account.VerifyEmailOtpAsync(email, " " + Servers.LastCode(email) + " ")).Ok);
        Assert.True(Account.IsSignedIn);
        Assert.Equal(email, Account.Email);
        Assert.NotNull(await Account.GetIdTokenAsync());
    }

    [Fact]
    public async Task Restore_FromAPlaintextTokenLeftByOlderBuilds()
    {
        var email = NewEmail();
        await SignInAsync(email);
        var token = (string)Private(typeof(AccountService), "_refreshToken").GetValue(Account)!;
        Account.SignOut();
        LocalSettingsHelper.SetValue("fb_refresh_token", token);
        LocalSettingsHelper.SetValue("fb_user_email", email);
        Private(typeof(AccountService), "_restoreAttempted").SetValue(Account, false);   // a new launch

        Assert.True(await Account.RestoreAsync());
        Assert.Equal(email, Account.Email);
        Assert.NotNull(await Account.GetIdTokenAsync());
    }

    [Fact]
    public async Task Refresh_FailedConnectionKeepsTheSession_RevokedTokenClearsIt()
    {
        var email = NewEmail();
        await SignInAsync(email);
        Servers.Offline = true;
        Assert.Null(await Account.GetIdTokenAsync(forceRefresh: true));
        Assert.True(Account.IsSignedIn);
        Assert.Equal(email, LocalSettingsHelper.GetValue("fb_user_email"));

        Servers.Offline = false;
        Assert.NotNull(await Account.GetIdTokenAsync(forceRefresh: true));
        Servers.RevokeTokens(email);
        Assert.Null(await Account.GetIdTokenAsync(forceRefresh: true));
        Assert.False(Account.IsSignedIn);
        Assert.Null(LocalSettingsHelper.GetValue("fb_user_email"));
    }

    [Fact]
    public async Task Premium_UnpaidGetsFree_PaidGetsThePremiumConfig()
    {
        var email = NewEmail();
        await SignInAsync(email);
        Assert.Equal(new SubscriptionStatus(false, "free"), await SubscriptionService.Shared.GetStatusAsync());
        var (ok, _) = await ActiveConfig.ReloadAsync();
        Assert.True(ok);
        Assert.StartsWith("free:", ActiveConfig.SourceKey);
        Assert.False(ActiveConfig.IsPremium);

        Servers.SetPaid(email, true);
        (ok, var message) = await ActiveConfig.ReloadAsync();
        Assert.True(ok, message);
        Assert.Equal(("MeldaRel Premium", NodeChoice.PremiumKey, true), (ActiveConfig.SourceName, ActiveConfig.SourceKey, ActiveConfig.IsPremium));
        Assert.NotEmpty(ConfigLayout.Parse(ActiveConfig.Content).Nodes);
        Assert.True(AppSettings.Current.PremiumConfirmedUtcTicks > 0);
    }

    [Fact]
    public async Task Checkout_PaidOnlyOnceTheTestMarksIt()
    {
        await SignInAsync(NewEmail());
        var (checkout, error) = await SubscriptionService.Shared.CreateCheckoutAsync();
        Assert.Null(error);
        Assert.False(await SubscriptionService.Shared.PollUntilPaidAsync(checkout!.SessionId, TimeSpan.FromSeconds(1)));
        Assert.False(SubscriptionService.Shared.IsPremium);

        Servers.MarkCheckoutPaid(checkout.SessionId);
        Assert.True(await SubscriptionService.Shared.PollUntilPaidAsync(checkout.SessionId, TimeSpan.FromSeconds(10)));
        Assert.True(SubscriptionService.Shared.IsPremium);
    }

    [Fact]
    public async Task Grace_HoldsPremiumOfflineWithinTheWindowOnly()
    {
        var email = NewEmail();
        await SignInAsync(email);
        Servers.SetPaid(email, true);
        Assert.Equal((true, false), Pair(await ActiveConfig.EvaluatePremiumAsync()));

        Servers.Offline = true;
        Assert.Equal((true, true), Pair(await ActiveConfig.EvaluatePremiumAsync()));
        var settings = AppSettings.Current;
        settings.PremiumConfirmedUtcTicks = (DateTime.UtcNow - PremiumPolicy.GraceWindow).AddMinutes(-1).Ticks;
        settings.Save();
        Assert.Equal((false, false), Pair(await ActiveConfig.EvaluatePremiumAsync()));

        static (bool, bool) Pair(PremiumPolicy.Verdict v) => (v.Premium, v.FromGrace);
    }

    [Fact]
    public async Task SignOutAndDelete_ForgetSessionStatusAndGeneratedConfig()
    {
        var email = NewEmail();
        await SignInAsync(email);
        Assert.True((await ActiveConfig.ReloadAsync()).Ok);
        Account.SignOut();
        Assert.False(Account.IsSignedIn);
        Assert.False(ActiveConfig.HasContent);

        // A refresh still on the network when the user signs out does not sign them back in.
        await SignInAsync(email);
        Servers.Delay = TimeSpan.FromMilliseconds(500);
        var refresh = Account.GetIdTokenAsync(forceRefresh: true);
        Account.SignOut();
        Assert.Null(await refresh);
        Servers.Delay = TimeSpan.Zero;
        Assert.False(Account.IsSignedIn);
        Assert.Null(LocalSettingsHelper.GetSecret("fb_refresh_token"));

        await SignInAsync(email);
        await SubscriptionService.Shared.GetStatusAsync();
        var token = (string)Private(typeof(AccountService), "_refreshToken").GetValue(Account)!;
        File.WriteAllText(VpnService.BuiltConfigFile, "{}");
        File.WriteAllText(VpnService.BuiltSourceFile, NodeChoice.PremiumKey);
        Assert.Null(await Account.DeleteAccountAsync());
        AppController.Vpn.DeleteGeneratedConfig();   // what the Settings page does after a premium session

        Assert.False(Servers.AccountExists(email));
        Assert.Equal(FirebaseAuthOutcome.Rejected, (await FirebaseRestAuth.RefreshAsync(token)).Outcome);
        Assert.False(Account.IsSignedIn);
        Assert.Null(SubscriptionService.Shared.LastStatus);
        Assert.False(File.Exists(VpnService.BuiltConfigFile) || File.Exists(VpnService.BuiltSourceFile));
    }
}
