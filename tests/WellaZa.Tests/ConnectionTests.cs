using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using WellaZa.Core;
using WellaZa.Services;
using Xunit;
using static WellaZa.Tests.AppFixture;

namespace WellaZa.Tests;

/// <summary>Jobs 2, 3, 4, 9, 11 and 13 through the proxy core stand-in.</summary>
[Collection(nameof(AppFixture))]
public sealed class ConnectionTests : IDisposable
{
    private static VpnService Vpn => AppController.Vpn;
    private readonly List<string> _log = new();

    public ConnectionTests()
    {
        Reset();
        AppController.LogSink = line => { lock (_log) _log.Add(line); };
    }

    public void Dispose()
    {
        AppController.LogSink = null;
        Reset();
    }

    /// <summary>Makes a custom profile the active one, as the Profiles page does.</summary>
    private static string UseCustomProfile(string config)
    {
        var profile = ProfileStore.Shared.Add(Servers.ServeProfile(config)).Entry!;
        ProfileStore.Shared.SetActive(profile.Id);
        return NodeChoice.CustomKey(profile.Id);
    }

    private static bool CoreRunning() => Process.GetProcessesByName("sing-box").Any(p => !p.HasExited);

    [Fact]
    public async Task Toggle_ConnectsThenDisconnects()
    {
        var key = UseCustomProfile(Servers.Config(2));
        var seen = new List<ConnectionStatus>();
        Vpn.StatusChanged += seen.Add;
        try
        {
            await AppController.ToggleAsync();
            Assert.Equal([ConnectionStatus.Connecting, ConnectionStatus.Connected], seen);
            Assert.Equal(key, File.ReadAllText(VpnService.BuiltSourceFile));
            Assert.Equal((key, $"127.0.0.1:{AppSettings.Current.MixedPort}"), (Vpn.LiveSourceKey, Vpn.ProxyAddress));
            Assert.True(CoreRunning());

            await AppController.ToggleAsync();
            Assert.Equal(ConnectionStatus.Disconnected, Vpn.Status);
            Assert.Null(Vpn.ClashApi);
            Assert.False(CoreRunning());
        }
        finally { Vpn.StatusChanged -= seen.Add; }
    }

    [Fact]
    public async Task AutoConnect_TheFirstLoadConnectsOnce()
    {
        UseCustomProfile(Servers.Config(1));
        Private(typeof(AppController), "_autoConnectAttempted").SetValue(null, false);   // a new launch
        AppSettings.Current.AutoConnect = true;
        try
        {
            await AppController.LoadAsync();
            Assert.Equal(ConnectionStatus.Connected, Vpn.Status);
            await Vpn.Disconnect();
            await AppController.LoadAsync();
            Assert.Equal(ConnectionStatus.Disconnected, Vpn.Status);
        }
        finally { AppSettings.Current.AutoConnect = false; }
    }

    [Fact]
    public async Task Connect_WritesEverySettingIntoTheConfig()
    {
        var content = Servers.Config(2);
        var tags = ConfigLayout.Parse(content).Nodes.Select(n => n.Tag).ToList();
        var saved = AppSettings.Current;
        var s = AppSettings.Load();
        (s.EnableTun, s.BypassLan, s.BlockAds, s.Region, s.Ipv6Mode) = (true, true, true, "ir", "prefer");
        (s.Dns, s.DirectDns, s.BalancerStrategy, s.ConnectionTestUrl, s.LogLevel) =
            ("tls://dns.example:853", "8.8.8.8", "round-robin", "http://probe.example/204", "debug");
        s.NodeChoices["custom:all"] = tags[1];
        s.Save();
        try
        {
            await Vpn.Connect(content, "custom:all");
            Assert.Equal(ConnectionStatus.Connected, Vpn.Status);
            var c = JsonNode.Parse(File.ReadAllText(VpnService.BuiltConfigFile))!;
            Assert.Equal("debug", (string?)c["log"]!["level"]);
            Assert.Equal([("mixed", s.MixedPort), ("tun", 0)], c["inbounds"]!.AsArray().Select(i => ((string)i!["type"]!, (int?)i["listen_port"] ?? 0)));
            var outbounds = c["outbounds"]!.AsArray();
            Assert.Equal(["select", "auto", .. tags, "direct"], outbounds.Select(o => (string)o!["tag"]!));
            Assert.Equal(tags[1], (string?)outbounds[0]!["default"]);
            Assert.Equal(["auto", .. tags], outbounds[0]!["outbounds"]!.AsArray().Select(t => (string)t!));
            Assert.Equal(("loadbalance", "round-robin", "http://probe.example/204"),
                ((string)outbounds[1]!["type"]!, (string)outbounds[1]!["strategy"]!, (string)outbounds[1]!["url"]!));
            Assert.Equal(JsonNode.Parse(content)!["outbounds"]![1]!.ToJsonString(), outbounds[2]!.ToJsonString());
            var route = c["route"]!;
            Assert.Equal("""[{"ip_is_private":true,"outbound":"direct"},{"rule_set":["geosite-category-ads-all"],"action":"reject"},{"domain_suffix":[".ir"],"outbound":"direct"},{"rule_set":["geoip-ir"],"outbound":"direct"}]""",
                route["rules"]!.ToJsonString());
            Assert.Equal(["geosite-category-ads-all", "geoip-ir"], route["rule_set"]!.AsArray().Select(r => (string)r!["tag"]!));
            Assert.Equal("""{"type":"remote","tag":"geoip-ir","format":"binary","url":"https://raw.githubusercontent.com/SagerNet/sing-geoip/rule-set/geoip-ir.srs","download_detour":"select"}""",
                route["rule_set"]![1]!.ToJsonString());
            Assert.Equal(("select", "direct"), ((string?)route["final"], (string?)route["default_domain_resolver"]));
            var dns = c["dns"]!;
            Assert.Equal("""[{"tag":"remote","type":"tls","server":"dns.example","server_port":853,"detour":"select"},{"tag":"direct","type":"udp","server":"8.8.8.8"}]""",
                dns["servers"]!.ToJsonString());
            Assert.Equal("prefer_ipv6", (string?)dns["strategy"]);
            Assert.Equal($"127.0.0.1:{s.ClashApiPort}", (string?)c["experimental"]!["clash_api"]!["external_controller"]);
            Assert.Equal(32, ((string)c["experimental"]!["clash_api"]!["secret"]!).Length);
        }
        finally
        {
            saved.Save();
        }
    }

    [Fact]
    public async Task Connect_EndsInAReadableErrorWithoutServersOrWhenTheCoreExits()
    {
        await Vpn.Connect("""{"outbounds": [{"type": "direct", "tag": "direct"}]}""", "custom:none");
        Assert.Equal((ConnectionStatus.Error, L10n.T("Vpn_NoServers")), (Vpn.Status, Vpn.LastError));

        var taken = new TcpListener(IPAddress.Loopback, AppSettings.Current.MixedPort);
        taken.Start();
        try { await Vpn.Connect(Servers.Config(1), "custom:busy"); }
        finally { taken.Stop(); }
        Assert.Equal(ConnectionStatus.Error, Vpn.Status);
        Assert.StartsWith(L10n.F("Vpn_CoreExited", ""), Vpn.LastError);
        Assert.Contains($"listen tcp 127.0.0.1:{AppSettings.Current.MixedPort}", Vpn.LastError);
        Assert.Contains(_log, l => l.StartsWith("[ERROR] start service"));
    }

    [Fact]
    public async Task Status_ExitThroughTheTunnel_TrafficGrows_ResetClosesConnections()
    {
        UseCustomProfile(Servers.Config(1));
        await AppController.ToggleAsync();
        var before = (await Vpn.GetTrafficTotalsAsync())!.Value;
        Assert.Equal(new ExitInfo("127.0.0.1", "ZZ"), await Vpn.LookupExitAsync());
        var after = (await Vpn.GetTrafficTotalsAsync())!.Value;
        Assert.True(after.up > before.up && after.down > before.down);

        using var open = new TcpClient();
        await open.ConnectAsync(IPAddress.Loopback, Vpn.LiveMixedPort);
        var stream = open.GetStream();
        await stream.WriteAsync("CONNECT www.cloudflare.com:443 HTTP/1.1\r\nHost: www.cloudflare.com:443\r\n\r\n"u8.ToArray());
        var buffer = new byte[256];
        Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
        await Vpn.ResetNetworkAsync("a network change");
        Assert.Equal(0, await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains(_log, l => l == "[INFO] " + L10n.F("Vpn_NetworkReset", "a network change"));
    }

    [Fact]
    public async Task Proxies_DelaysLiveAndSelectionLiveOrSaved()
    {
        var key = UseCustomProfile(Servers.Config(1, deadServers: 1));
        await AppController.ToggleAsync();
        var (live, dead) = (Vpn.Layout.Nodes[0].Tag, Vpn.Layout.Nodes[1].Tag);
        var api = Vpn.ClashApi!;
        var url = AppSettings.Current.ConnectionTestUrl;
        Assert.True(await api.GetDelayAsync(live, url) > 0);
        Assert.Null(await api.GetDelayAsync(dead, url));
        Assert.True(await api.GetDelayAsync(Vpn.Layout.AutomaticGroup()!, url) > 0);

        var changed = new List<string>();
        Vpn.SelectedNodeChanged += changed.Add;
        try
        {
            Assert.True((await Vpn.SelectNodeAsync(key, dead)).Ok);
            Assert.Equal([dead], changed);
            Assert.Equal(dead, (await api.GetSelectorsAsync()).Single(g => g.Name == "select").Now);

            await AppController.ToggleAsync();
            var layout = ConfigLayout.ReadFile(VpnService.BuiltConfigFile);
            Assert.Equal([live, dead], layout.Nodes.Select(n => n.Tag));
            Assert.Equal("auto", layout.AutomaticGroup());
            Assert.Equal((true, L10n.F("Proxies_SavedForNext", L10n.T("Proxies_Automatic"))), await Vpn.SelectNodeAsync(key, ""));
            Assert.Equal([dead], changed);
            Assert.Equal("", NodeChoice.Get(AppSettings.Current, key));
        }
        finally { Vpn.SelectedNodeChanged -= changed.Add; }
    }

    [Fact]
    public async Task Entitlement_LostPremiumReconnectsOnTheFreeProfile()
    {
        var email = NewEmail();
        await SignInAsync(email);
        Servers.SetPaid(email, true);
        await AppController.ToggleAsync();
        Assert.Equal((ConnectionStatus.Connected, NodeChoice.PremiumKey), (Vpn.Status, Vpn.LiveSourceKey));

        var notices = new List<string>();
        AppController.Notice += notices.Add;
        try
        {
            Servers.SetPaid(email, false);
            await EntitlementWatcher.CheckAsync(force: true);
            await WaitUntil(() => Vpn.Status == ConnectionStatus.Connected && Vpn.LiveSourceKey.StartsWith("free:"));
            Assert.Equal([L10n.T("Premium_LostReconnecting")], notices);
        }
        finally { AppController.Notice -= notices.Add; }
    }

    [Fact]
    public async Task Logs_CoreLinesArriveWithTheirLevel()
    {
        UseCustomProfile(Servers.Config(1));
        await AppController.ToggleAsync();
        Vpn.MarkSettingsDirty();
        Assert.Contains(_log, l => l.StartsWith("[INFO] ") && l.EndsWith("sing-box started"));
        Assert.Contains(_log, l => l.StartsWith("[WARN] stand-in core: route rules"));
        Assert.Contains(_log, l => l == "[INFO] " + L10n.T("Vpn_SettingsChanged"));
    }
}
