/*
 * Checks the rules beneath the app's jobs: text lookup and language choice, string table parity,
 * settings storage and sanitizing, log capping, the premium grace decision, config layout parsing
 * and the one-instance claim. Several of these keep static state (the current language,
 * AppSettings.Current, the single-instance claim, files in AppFixture.DataDir), so tests that
 * change it put it back in finally blocks. Membership in the AppFixture collection makes xUnit run
 * these tests one after another and share that fixture.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using WellaZa.Core;
using WellaZa.Services;
using Xunit;

namespace WellaZa.Tests;

/// <summary>The rules under the jobs: language, settings, log file, premium, layouts, one instance.</summary>
[Collection(nameof(AppFixture))]
public sealed class RulesTests
{
    [Fact]
    public void L10n_PersianThenEnglishThenKey()
    {
        try
        {
            L10n.Apply("fa");
            Assert.Equal("fa", L10n.Current);
            Assert.True(L10n.IsRightToLeft);
            Assert.Equal("متصل", L10n.T("Status_Connected"));
            Assert.Equal("No_Such_Key", L10n.T("No_Such_Key"));
            // A text the Persian table lacks comes from English.
            var tables = (Dictionary<string, Dictionary<string, string>>)typeof(L10n)
                .GetField("Tables", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            // The private static Tables map is reached by reflection so one Persian entry can be
            // taken out, which shows that T falls back to the English text before it falls back to
            // the key itself.
            var fa = tables["fa"];
            var saved = fa["Tray_Exit"];
            fa.Remove("Tray_Exit");
            Assert.Equal("Exit", L10n.T("Tray_Exit"));
            // The entry is put back so later lookups in this process see the full Persian table.
            fa["Tray_Exit"] = saved;
        }
        finally { L10n.Apply("en"); }
        // Switching back to English turns right-to-left off, and F fills numbered placeholders, so
        // 42 gives "42 ms".
        Assert.False(L10n.IsRightToLeft);
        Assert.Equal("42 ms", L10n.F("Proxies_Ms", 42));
    }

    [Fact]
    public void L10n_NormalizeAndSystemLanguage()
    {
        // Normalize trims and ignores case, and turns any code outside Supported, or null, into
        // "system".
        Assert.Equal("fa", L10n.Normalize(" FA "));
        Assert.Equal("system", L10n.Normalize("de"));
        Assert.Equal("system", L10n.Normalize(null));
        Assert.Equal(["en", "fa"], L10n.Supported);
        var ui = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("fa-IR");
            // "system" resolves from CurrentUICulture, so fa-IR gives Persian, while "de"
            // normalizes to "system" and a de-DE culture ends in English.
            L10n.Apply("system");
            Assert.Equal("fa", L10n.Current);
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            L10n.Apply("de");
            Assert.Equal("en", L10n.Current);
        }
        finally
        {
            // The culture and the language are process-wide, so both are restored even when an
            // assertion fails.
            CultureInfo.CurrentUICulture = ui;
            L10n.Apply("en");
        }
    }

    [Fact]
    public void StringTables_HoldTheSameKeysAndPlaceholders()
    {
        Dictionary<string, string> Read(string code)
        {
            // Each language's strings are an embedded JSON resource named by its code.
            using var s = typeof(L10n).Assembly.GetManifestResourceStream($"WellaZa.Strings.{code}.json")!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
        }
        var en = Read("en");
        var fa = Read("fa");
        Assert.Equal(en.Keys.Order(), fa.Keys.Order());
        // Holes lists the sorted {n} placeholders, so "{1} of {0}" and "{0} von {1}" both give
        // "{0},{1}": translations may reorder placeholders but may not drop or add one.
        string Holes(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());
        Assert.All(en, p => Assert.Equal(Holes(p.Value), Holes(fa[p.Key])));
    }

    [Fact]
    public void Settings_SavedAndLoadedInTheDataDir()
    {
        var s = AppSettings.Load();
        s.Dns = " 9.9.9.9 ";
        s.Save();
        Assert.True(File.Exists(Path.Combine(AppFixture.DataDir, "settings.json")));
        // DnsAddress returns the trimmed value, and Current still refers to the saved object after
        // a fresh Load.
        Assert.Equal("9.9.9.9", AppSettings.Load().DnsAddress());
        Assert.Same(s, AppSettings.Current);
    }

    [Fact]
    public void Settings_SanitizedKeepsPortsDistinctAndResetsUnknownValues()
    {
        var s = AppSettings.FromJson("""
            {"MixedPort": 5000, "ClashApiPort": 5000, "Region": "XX", "BalancerStrategy": "fastest",
             "Ipv6Mode": "maybe", "LogLevel": "WARNING", "ConnectionTestUrl": "ftp://example.com/",
             "Language": "de", "Dns": " ", "FreeProfileIndex": -3}
            """);
        // Equal ports move ClashApiPort to MixedPort + 1, so 5000 and 5000 become 5000 and 5001.
        Assert.Equal((5000, 5001), (s.MixedPort, s.ClashApiPort));
        Assert.Equal(("other", "lowest-delay", "disable"), (s.Region, s.BalancerStrategy, s.Ipv6Mode));
        Assert.Equal("warn", s.LogLevel);
        Assert.Equal(AppSettings.DefaultConnectionTestUrl, s.ConnectionTestUrl);
        Assert.Equal(("system", "1.1.1.1", 0), (s.Language, s.Dns, s.FreeProfileIndex));
        // At the top port the API port goes one below, giving 65534 rather than a number past the
        // port range.
        Assert.Equal(65534, AppSettings.FromJson("""{"MixedPort": 65535, "ClashApiPort": 65535}""").ClashApiPort);
    }

    [Fact]
    public void AppLog_AppendsAndCutsPastTheCap()
    {
        var path = Path.Combine(AppFixture.DataDir, "app.log");
        AppLog.Write("first line");
        Assert.Contains("first line", File.ReadAllText(path));
        // Appending just over 2 MiB passes the cap, so the next Write cuts the file down to a
        // marker plus the new line.
        File.AppendAllText(path, new string('x', 2 * 1024 * 1024 + 1));
        AppLog.Write("after the cap");
        var text = File.ReadAllText(path);
        Assert.Contains("--- log truncated ---", text);
        Assert.Contains("after the cap", text);
        Assert.True(text.Length < 1000);
    }

    [Fact]
    public void PremiumPolicy_ActiveInactiveAndGrace()
    {
        var now = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        var last = now.AddDays(-1);
        // A premium answer is active and takes now as its time; a free answer is inactive and
        // clears the time; no answer keeps premium active with the second flag set and the last
        // time kept, within GraceWindow.
        Assert.Equal(new PremiumPolicy.Verdict(true, false, now), PremiumPolicy.Decide(new SubscriptionStatus(true, "premium"), last, now));
        Assert.Equal(new PremiumPolicy.Verdict(false, false, null), PremiumPolicy.Decide(new SubscriptionStatus(false, "free"), last, now));
        Assert.Equal(new PremiumPolicy.Verdict(true, true, last), PremiumPolicy.Decide(null, last, now));
        var old = now - PremiumPolicy.GraceWindow - TimeSpan.FromMinutes(1);
        // One minute past the window the verdict is inactive but the old time stays, and with no
        // earlier time there is nothing to keep.
        Assert.Equal(new PremiumPolicy.Verdict(false, false, old), PremiumPolicy.Decide(null, old, now));
        Assert.Equal(new PremiumPolicy.Verdict(false, false, null), PremiumPolicy.Decide(null, null, now));
    }

    [Fact]
    public void ConfigLayout_ListsServersAndTheAutomaticGroup()
    {
        var layout = ConfigLayout.Parse("""
            {"outbounds": [
              {"type": "selector", "tag": "select", "outbounds": ["best", "a", "b"]},
              {"type": "urltest", "tag": "best", "outbounds": ["a", "b"]},
              {"type": "vless", "tag": "a", "server": "a.example", "server_port": 443},
              {"type": "wireguard", "tag": "b"},
              {"type": "direct", "tag": "direct"}, {"type": "block", "tag": "block"}, {"type": "dns", "tag": "dns-out"}]}
            """);
        // Only server outbounds become nodes, with selector, urltest, direct, block and dns left
        // out, and a missing server and port become "" and 0.
        Assert.Equal([new ConfigNode("a", "vless", "a.example", 443), new ConfigNode("b", "wireguard", "", 0)], layout.Nodes);
        // AutomaticGroup gives the urltest tag, or null when there is none.
        Assert.Equal("best", layout.AutomaticGroup());
        Assert.Null(ConfigLayout.Parse("""{"outbounds": []}""").AutomaticGroup());
        // A missing file and unreadable JSON both yield the shared Empty layout.
        Assert.Same(ConfigLayout.Empty, ConfigLayout.ReadFile(Path.Combine(AppFixture.DataDir, "missing.json")));
        var broken = Path.Combine(AppFixture.DataDir, "broken.json");
        File.WriteAllText(broken, "{ not json");
        Assert.Same(ConfigLayout.Empty, ConfigLayout.ReadFile(broken));
    }

    [Fact]
    public async Task SingleInstance_SecondClaimPingsTheFirst()
    {
        var pinged = new TaskCompletionSource();
        // The first claim succeeds and keeps a callback that runs when a later claim is refused;
        // the wait has a 10-second limit so a lost ping fails the test instead of hanging it.
        Assert.True(SingleInstance.TryClaim(() => pinged.TrySetResult()));
        try
        {
            Assert.False(SingleInstance.TryClaim(() => { }));
            await pinged.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally { SingleInstance.Release(); }
        // After Release the claim can be taken again.
        Assert.True(SingleInstance.TryClaim(() => { }));
        SingleInstance.Release();
    }
}
