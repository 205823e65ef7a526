/*
 * Lists the nodes of the current configuration source in a grid, measures each node's latency and
 * records the user's node choice. LoadProxies picks the source: the live one when connected,
 * otherwise the active config. It reads that source's layout from the running service or from the
 * built config file, then fills the grid's collection with an automatic row followed by one row
 * per node. TestAllAsync probes rows concurrently, using the Clash API delay call when the tunnel
 * runs this source and a timed TCP connect otherwise. Picking a row asks the VPN service to select
 * that node, while RestoreSelection sets the saved choice without sending that request.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Sockets;
using WellaZa.Core;
using WellaZa.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace WellaZa.Pages;

/// <summary>
/// One grid row; only Delay and DelayBrush raise PropertyChanged, so probe results update a row in
/// place while the other properties are fixed at creation.
/// </summary>
public class ProxyItem : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Shared latency brushes: ShowDelay picks Good, Fair or Bad, and ShowText always uses Muted.
    /// </summary>
    private static readonly SolidColorBrush Good = new(Microsoft.UI.ColorHelper.FromArgb(255, 68, 163, 52));
    private static readonly SolidColorBrush Fair = new(Microsoft.UI.ColorHelper.FromArgb(255, 255, 193, 7));
    private static readonly SolidColorBrush Bad = new(Microsoft.UI.ColorHelper.FromArgb(255, 220, 53, 69));
    private static readonly SolidColorBrush Muted = new(Microsoft.UI.ColorHelper.FromArgb(153, 255, 255, 255));

    public string Name { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string ProtocolKey { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int ServerPort { get; set; }
    public bool IsAutomatic { get; set; }

    public string Glyph => IsAutomatic ? "\uE945" : "\uE774";

    private string _delay = "—";
    public string Delay
    {
        get => _delay;
        private set
        {
            // Equal values return early, so a repeated result raises no PropertyChanged.
            if (_delay == value) return;
            _delay = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Delay)));
        }
    }

    private SolidColorBrush _delayBrush = Muted;
    public SolidColorBrush DelayBrush
    {
        get => _delayBrush;
        private set
        {
            if (_delayBrush == value) return;
            _delayBrush = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DelayBrush)));
        }
    }

    public void ShowDelay(int? ms)
    {
        // Null or non-positive means a failed probe; the -1 from MeasureTcpAsync arrives here as
        // null and shows the timeout text in Bad.
        if (ms == null || ms <= 0)
        {
            Delay = L10n.T("Proxies_Timeout");
            DelayBrush = Bad;
            return;
        }
        Delay = L10n.F("Proxies_Ms", ms);
        // Bands by example: 120 ms is Good, 450 is Fair, and 800 or more is Bad.
        DelayBrush = ms < 300 ? Good : (ms < 800 ? Fair : Bad);
    }

    public void ShowText(string text)
    {
        Delay = text;
        DelayBrush = Muted;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() =>
        string.IsNullOrEmpty(Type) ? $"{Name}, {Delay}" : $"{Name} ({Type}), {Delay}";
}

public sealed partial class ProxiesPage : Page
{
    private static VpnService Vpn => AppController.Vpn;
    private readonly ObservableCollection<ProxyItem> _proxies = new();
    /// <summary>
    /// Key of the displayed source; while it is empty, restoring and selecting both do nothing.
    /// </summary>
    private string _sourceKey = "";
    /// <summary>
    /// Stops overlapping test runs started by Loaded and by the button.
    /// </summary>
    private bool _testing;
    /// <summary>
    /// Set while RestoreSelection changes the grid, so SelectionChanged does not send a node
    /// switch.
    /// </summary>
    private bool _restoringSelection;

    public ProxiesPage()
    {
        InitializeComponent();
        ProxyGrid.ItemsSource = _proxies;
        Loaded += ProxiesPage_Loaded;
    }

    private void ProxiesPage_Loaded(object sender, RoutedEventArgs e)
    {
        LoadProxies();
        // Started without awaiting; TestAllAsync catches its own exceptions.
        _ = TestAllAsync();
    }

    /// <summary>
    /// True only when the running tunnel was built from the displayed source, so Clash API delays
    /// apply to these rows.
    /// </summary>
    private bool LiveForThisSource =>
        Vpn.Status == ConnectionStatus.Connected && Vpn.LiveSourceKey == _sourceKey;

    private void LoadProxies()
    {
        _proxies.Clear();
        // When connected, the live source takes precedence over the active config.
        _sourceKey = Vpn.Status == ConnectionStatus.Connected ? Vpn.LiveSourceKey : ActiveConfig.SourceKey;
        SourceText.Text = ActiveConfig.SourceName.Length > 0 && ActiveConfig.SourceKey == _sourceKey ? L10n.F("Proxies_Source", ActiveConfig.SourceName) : "";

        ConfigLayout layout;
        if (LiveForThisSource)
        {
            layout = Vpn.Layout;
        }
        else
        {
            var built = "";
            // A missing or unreadable marker file leaves built empty, which leads to an empty
            // layout.
            try { built = File.Exists(VpnService.BuiltSourceFile) ? File.ReadAllText(VpnService.BuiltSourceFile).Trim() : ""; }
            catch { }
            // The built config is read only if its recorded source key matches; otherwise its
            // nodes belong to another source.
            layout = built.Length > 0 && built == _sourceKey
                ? ConfigLayout.ReadFile(VpnService.BuiltConfigFile)
                : ConfigLayout.Empty;
        }

        // With no nodes, not even the automatic row is added, so the empty state shows.
        if (layout.Nodes.Count > 0)
        {
            // The automatic row stores the group name in ProtocolKey (empty if there is none) for
            // live delay tests, and its empty Tag is what SelectNodeAsync receives when it is
            // picked.
            var autoGroup = layout.AutomaticGroup();
            _proxies.Add(new ProxyItem
            {
                Name = L10n.T("Proxies_Automatic"),
                Tag = "",
                IsAutomatic = true,
                Type = L10n.T("Proxies_AutomaticHint"),
                ProtocolKey = autoGroup ?? ""
            });
            foreach (var n in layout.Nodes)
            {
                _proxies.Add(new ProxyItem
                {
                    Name = n.Tag, Tag = n.Tag, Type = DisplayType(n.Type), ProtocolKey = n.Type,
                    Server = n.Server, ServerPort = n.Port
                });
            }
        }

        UpdateEmptyState();
        // Runs after the rebuild because Clear drops the previous selection.
        RestoreSelection();
    }

    private void RestoreSelection()
    {
        if (_sourceKey.Length == 0) return;
        var chosen = NodeChoice.Get(AppSettings.Current, _sourceKey);
        // Falls back to the automatic row when no row's Tag matches the saved choice.
        var match = _proxies.FirstOrDefault(p => p.Tag == chosen) ?? _proxies.FirstOrDefault(p => p.IsAutomatic);
        if (match == null) return;
        _restoringSelection = true;
        try
        {
            ProxyGrid.SelectedItem = match;
        }
        finally
        {
            _restoringSelection = false;
        }
    }

    /// <summary>
    /// Maps protocol keys case-insensitively to display names; an unknown key passes through
    /// unchanged.
    /// </summary>
    private static string DisplayType(string type) => type.ToLowerInvariant() switch
    {
        "vmess" => "VMess",
        "vless" => "VLESS",
        "trojan" => "Trojan",
        "shadowsocks" => "Shadowsocks",
        "shadowsocksr" => "ShadowsocksR",
        "hysteria" => "Hysteria",
        "hysteria2" => "Hysteria2",
        "tuic" => "TUIC",
        "wireguard" => "WireGuard",
        "anytls" => "AnyTLS",
        "socks" => "SOCKS",
        "http" => "HTTP",
        "ssh" => "SSH",
        "psiphon" => "Psiphon",
        "warp" => "WARP",
        _ => type
    };

    private void UpdateEmptyState()
    {
        var empty = _proxies.Count == 0;
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ProxyGrid.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        TestAllButton.IsEnabled = !empty;
    }

    private async void TestAllButton_Click(object sender, RoutedEventArgs e) => await TestAllAsync();

    private async Task TestAllAsync()
    {
        // A call made during a run is dropped, not queued.
        if (_testing || _proxies.Count == 0) return;
        _testing = true;
        TestAllButton.IsEnabled = false;
        try
        {
            // Mode, API and URL are captured once, so every probe in a run uses the same path.
            var live = LiveForThisSource;
            var api = Vpn.ClashApi;
            var testUrl = AppSettings.Current.ConnectionTestUrl;

            foreach (var p in _proxies) p.ShowText("…");

            // At most six probes run at once. The semaphore is disposed only after WhenAll, once
            // every probe has released it.
            using var gate = new SemaphoreSlim(6);
            // ToList snapshots the rows, so a reload during the run does not alter the
            // enumeration.
            var probes = _proxies.ToList().Select(async proxy =>
            {
                await gate.WaitAsync();
                try
                {
                    if (live && api != null)
                    {
                        var name = proxy.IsAutomatic ? proxy.ProtocolKey : proxy.Tag;
                        // An automatic row without a group name has nothing to query.
                        if (name.Length == 0)
                        {
                            // Row updates are posted through DispatcherQueue so they run on the UI
                            // thread.
                            DispatcherQueue.TryEnqueue(() => proxy.ShowText("—"));
                            return;
                        }
                        var ms = await api.GetDelayAsync(name, testUrl);
                        DispatcherQueue.TryEnqueue(() => proxy.ShowDelay(ms));
                    }
                    else
                    {
                        // Only TCP can be timed without the tunnel, so the automatic row, rows
                        // missing a server or port, and UDP-based protocols get a connect hint
                        // instead.
                        if (proxy.IsAutomatic || string.IsNullOrWhiteSpace(proxy.Server) || proxy.ServerPort <= 0
                            || UdpProtocols.Contains(proxy.ProtocolKey))
                        {
                            DispatcherQueue.TryEnqueue(() => proxy.ShowText(L10n.T("Proxies_ConnectToTest")));
                            return;
                        }
                        var tcp = await MeasureTcpAsync(proxy.Server, proxy.ServerPort);
                        // A result of -1 becomes null, which ShowDelay shows as a timeout.
                        DispatcherQueue.TryEnqueue(() => proxy.ShowDelay(tcp >= 0 ? tcp : null));
                    }
                }
                finally { gate.Release(); }
            });
            await Task.WhenAll(probes);
        }
        catch (Exception) { }
        finally
        {
            _testing = false;
            // Re-enabled only when rows exist, matching UpdateEmptyState.
            TestAllButton.IsEnabled = _proxies.Count > 0;
        }
    }

    /// <summary>
    /// Compared case-insensitively against the raw ProtocolKey, not the display name.
    /// </summary>
    private static readonly HashSet<string> UdpProtocols = new(StringComparer.OrdinalIgnoreCase)
        { "hysteria", "hysteria2", "tuic", "wireguard", "warp", "awg" };

    /// <summary>
    /// Times only the TCP connect; any failure, including cancellation after timeoutMs (3000 by
    /// default), returns -1.
    /// </summary>
    private static async Task<int> MeasureTcpAsync(string host, int port, int timeoutMs = 3000)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, cts.Token);
            return (int)sw.ElapsedMilliseconds;
        }
        catch { return -1; }
    }

    private async void ProxyGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_restoringSelection) return;
        if (ProxyGrid.SelectedItem is not ProxyItem proxy) return;
        if (_sourceKey.Length == 0) return;

        // Disabled during the request so a second pick cannot start another switch.
        ProxyGrid.IsEnabled = false;
        try
        {
            var (ok, msg) = await Vpn.SelectNodeAsync(_sourceKey, proxy.Tag);
            SelectionInfoBar.Message = msg;
            SelectionInfoBar.Severity = ok ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            SelectionInfoBar.IsOpen = true;
            // Only a switch that affects the running tunnel returns to home, after a 700 ms pause
            // that leaves the info bar visible.
            if (ok && LiveForThisSource)
            {
                await Task.Delay(700);
                MainWindow.NavigateTo("home");
            }
        }
        finally
        {
            ProxyGrid.IsEnabled = true;
        }
    }
}
