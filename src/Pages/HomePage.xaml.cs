/*
 * Drives the home tab of the VPN client: it loads the subscription profile, shows it on a card,
 * and turns the shared VpnService's connection status into the connect button's icon, colors, ring
 * and labels. Events from the service, controller, config and update checker reach handlers that
 * pass their work to the UI thread through DispatcherQueue before touching any control. When the
 * status becomes Connected, or the selected node changes while connected, FetchExit looks up the
 * exit IP and country, and a counter field lets only the newest lookup write its result. The
 * subscription is reloaded on navigation or refresh only while no connection is up or starting.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using WellaZa.Core;
using WellaZa.Services;

namespace WellaZa.Pages;

public sealed partial class HomePage : Page
{
    // Tek paylaşılan VPN servisi
    private static VpnService Vpn => AppController.Vpn;
    /// <summary>
    /// Public access to the same service the page uses, so other code reads the one instance held
    /// by AppController.
    /// </summary>
    public static VpnService VpnServiceInstance => Vpn;

    // ExitLookup'ın yarışını önler: yaşlı bir denetleme yeni bağlantıya çıkış üretemez
    private int _exitLookup;

    public HomePage()
    {
        InitializeComponent();
        NavigationCacheMode = NavigationCacheMode.Required; // sekme geçişinde durum kalır

        // These handlers can be raised off the UI thread, so each one queues its control updates
        // on the page's DispatcherQueue.
        Vpn.StatusChanged += OnStatusChanged;
        Vpn.SelectedNodeChanged += OnSelectedNodeChanged;
        AppController.Notice += OnNotice;
        AppController.LoadProgress += p => DispatcherQueue.TryEnqueue(() => ProfileInfo.Text = p);
        ActiveConfig.Changed += () => DispatcherQueue.TryEnqueue(() => RenderProfileCard());
        UpdateChecker.Found += info => DispatcherQueue.TryEnqueue(() => ShowUpdate(info));
        // Also shows an update that was found before this handler was attached.
        if (UpdateChecker.Available is {} pending) ShowUpdate(pending);

        // Sets the button and labels for whatever status the shared service already has, such as
        // Connected when the page is created mid-session.
        UpdateUI();
    }

    // Sekmeler arasında VpnService aynı kalır; gidip gelmek bağlantıyı yeniden
    // kurmaz.
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // While a tunnel is up or starting, the card is only redrawn and the subscription is not
        // reloaded under it.
        if (Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting) RenderProfileCard();
        else _ = LoadSubscription();
    }

    private async Task LoadSubscription()
    {
        ProfileName.Text = L10n.T("Home_Loading");
        ProfileInfo.Text = L10n.T("Config_CheckingAccount");
        // On success, message is shown as the profile info line; on failure, it is shown as the
        // error text.
        var (ok, message) = await AppController.LoadAsync();
        if (!ok)
        {
            ProfileName.Text = L10n.T("Home_LoadError");
            ProfileInfo.Text = message;
            TrafficText.Text = L10n.T("Home_NoConfig");
            return;
        }
        RenderProfileCard(message);
    }

    private async void ConnectButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Hides any earlier warning before a new connect or disconnect attempt; the result comes
        // back through StatusChanged.
        NoticeBar.IsOpen = false;
        await AppController.ToggleAsync();
    }

    private async void RefreshButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Same rule as OnNavigatedTo: no reload while connected or connecting, and the user is
        // told why.
        if (Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting)
        {
            ShowNotice(L10n.T("Home_RefreshWhileConnected"), InfoBarSeverity.Informational);
            return;
        }
        await LoadSubscription();
    }

    private void RenderProfileCard(string? info = null)
    {
        // With no loaded config, the loading or error text set by LoadSubscription stays on the
        // card.
        if (!ActiveConfig.HasContent) return;
        ProfileName.Text = ActiveConfig.SourceName;
        // A null info keeps the current info line, such as progress text from LoadProgress.
        if (info is not null) ProfileInfo.Text = info;
        string tier = ActiveConfig.IsPremium ? L10n.T("Tier_Premium") : L10n.T("Tier_Free");
        TrafficText.Text = Vpn.Status switch
        {
            ConnectionStatus.Connected => $"{tier} · {L10n.T("Status_Connected")}",
            ConnectionStatus.Connecting => $"{tier} · {L10n.T("Status_Connecting")}",
            _ => $"{tier} · {L10n.T("Home_ReadyToConnect")}",
        };
    }

    // Aktif proxy kartı — Home'dan Proxies sayfasını açar
    private void ActiveProxyCard_Tapped(object sender, TappedRoutedEventArgs e) =>
        MainWindow.NavigateTo("proxies");

    // Bağlıyken seçili düğüm; seçim yoksa otomatik
    private static string ActiveNodeLabel()
    {
        // An empty choice means no node is pinned for the live source, so the automatic label is
        // shown.
        string choice = NodeChoice.Get(AppSettings.Current, Vpn.LiveSourceKey);
        return choice.Length != 0 ? choice : L10n.T("Proxies_Automatic");
    }

    private void OnSelectedNodeChanged(string tag) => DispatcherQueue.TryEnqueue(() =>
    {
        // Node changes made while not connected are ignored; the disconnected labels stay.
        if (Vpn.Status != ConnectionStatus.Connected) return;
        ActiveProxyText.Text = tag.Length == 0 ? L10n.T("Proxies_Automatic") : tag;
        // A new node can have a different exit, so the IP and country are looked up again.
        _ = FetchExit();
    });

    private void OnStatusChanged(ConnectionStatus status) =>
        DispatcherQueue.TryEnqueue(() => { UpdateUI(); RenderProfileCard(); });

    private void OnNotice(string message) => DispatcherQueue.TryEnqueue(() =>
        ShowNotice(message, InfoBarSeverity.Warning));

    private void ShowNotice(string message, InfoBarSeverity severity)
    {
        NoticeBar.Message = message;
        NoticeBar.Severity = severity;
        NoticeBar.IsOpen = true;
    }

    private void ShowUpdate(UpdateInfo info)
    {
        UpdateBar.Message = string.IsNullOrWhiteSpace(info.Notes)
            ? L10n.F("Update_Message", info.Version)
            : L10n.F("Update_Message", info.Version) + " " + info.Notes;
        UpdateLink.NavigateUri = new Uri(info.Url);
        UpdateBar.IsOpen = true;
    }

    private void UpdateUI()
    {
        // Connecting and Disconnecting leave the proxy, IP and country fields as they were;
        // Disconnected and Error clear them.
        switch (Vpn.Status)
        {
            case ConnectionStatus.Disconnected:
                ConnectIcon.Glyph = "\uEA18"; // Connect - şimşek
                ConnectIcon.Foreground = new SolidColorBrush(Colors.White); // beyaz
                ConnectIcon.Visibility = Visibility.Visible;
                ConnectText.Text = L10n.T("Home_TapToConnect");
                StatusText.Text = L10n.T("Status_Disconnected");
                ConnectingRing.IsActive = false;
                ConnectingRing.Visibility = Visibility.Collapsed;
                ConnectButton.IsEnabled = true;
                ActiveProxyText.Text = L10n.T("Home_NotConnected");
                CurrentIpText.Text = "—";
                ProxyTypeText.Text = "";
                ShowCountry("");
                DelayIcon.Visibility = Visibility.Collapsed;
                DelayText.Visibility = Visibility.Collapsed;
                SetButtonStyle("#FF4a4d8b", "#664C1D95");
                break;

            case ConnectionStatus.Connecting:
                ConnectIcon.Visibility = Visibility.Collapsed;
                ConnectText.Text = L10n.T("Status_Connecting");
                StatusText.Text = L10n.T("Home_Establishing");
                ConnectingRing.IsActive = true;
                ConnectingRing.Visibility = Visibility.Visible;
                ConnectButton.IsEnabled = true;
                SetButtonStyle("#FFFFC107", "#66FFC107");
                break;

            case ConnectionStatus.Connected:
                ConnectIcon.Glyph = "\uEA18"; // Connect - şimşek
                ConnectIcon.Foreground = new SolidColorBrush(ParseColor("#FF44a334")); // Hafif koyu yeşil
                ConnectIcon.Visibility = Visibility.Visible;
                ConnectText.Text = L10n.T("Status_Connected");
                StatusText.Text = L10n.T("Home_Secure");
                ConnectingRing.IsActive = false;
                ConnectingRing.Visibility = Visibility.Collapsed;
                ConnectButton.IsEnabled = true;
                ActiveProxyText.Text = ActiveNodeLabel();
                ProxyTypeText.Text = Vpn.ProxyAddress;
                SetButtonStyle("#FF44a334", "#6644a334");
                // Runs the exit lookup without awaiting it; FetchExit applies its own result when
                // it finishes.
                _ = FetchExit();
                break;

            case ConnectionStatus.Disconnecting:
                ConnectText.Text = L10n.T("Status_Disconnecting");
                StatusText.Text = L10n.T("Home_Closing");
                // The only state in which the button is disabled, so no new toggle starts while
                // the tunnel is closing.
                ConnectButton.IsEnabled = false;
                ConnectingRing.IsActive = true;
                ConnectingRing.Visibility = Visibility.Visible;
                ConnectIcon.Visibility = Visibility.Collapsed;
                break;

            case ConnectionStatus.Error:
                ConnectIcon.Glyph = "\uEA39"; // Error badge
                ConnectIcon.Foreground = new SolidColorBrush(ParseColor("#FFDC3545")); // Koyu Kırmızı
                ConnectIcon.Visibility = Visibility.Visible;
                ConnectText.Text = L10n.T("Home_Retry");
                // Shows the service's own error text in place of a fixed status label.
                StatusText.Text = Vpn.LastError;
                ConnectingRing.IsActive = false;
                ConnectingRing.Visibility = Visibility.Collapsed;
                ConnectButton.IsEnabled = true;
                ActiveProxyText.Text = L10n.T("Home_NotConnected");
                CurrentIpText.Text = "—";
                ProxyTypeText.Text = "";
                ShowCountry("");
                DelayIcon.Visibility = Visibility.Collapsed;
                DelayText.Visibility = Visibility.Collapsed;
                SetButtonStyle("#FFDC3545", "#66DC3545");
                break;
        }
    }

    private void SetButtonStyle(string borderHex, string glowHex)
    {
        ConnectButton.BorderBrush = new SolidColorBrush(ParseColor(borderHex));
        
        // The glow color fills the inner half of the ring, then blends into the second color at
        // the outer edge.
        GlowRing.Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = ParseColor(glowHex), Offset = 0.5 },
                new GradientStop { Color = ParseColor("#000F0A1E"), Offset = 1.0 }
            }
        };
    }

    private static Windows.UI.Color ParseColor(string hex)
    {
        // Takes 8 hex digits as ARGB or 6 as RGB with full opacity; for example "#80102030" gives
        // A=128, R=16, G=32, B=48.
        hex = hex.TrimStart('#');
        byte B(int i) => byte.Parse(hex.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);
        if (hex.Length == 8)
            return Windows.UI.Color.FromArgb(B(0), B(2), B(4), B(6));
        return Windows.UI.Color.FromArgb(255, B(0), B(2), B(4));
    }

    // İki harfli ülke kodu varsa bayrak metni, yoksa proxy simgesi gösterilir
    private void ShowCountry(string code)
    {
        // Only a code of exactly two characters counts; an empty string hides the flag and shows
        // the proxy glyph.
        bool has = code.Length == 2;
        FlagText.Text = has ? code : "";
        FlagText.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        ProxyGlyph.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
    }

    // Bağlı proxiden çıkış IP'si ve ülke sorgulanır. Bayrak yalnız sorgu başarılı
    // olunca gelir.
    private async Task FetchExit()
    {
        // Taking the ticket before the settings check means that turning the check off also voids
        // any lookup still in flight.
        int ticket = ++_exitLookup;
        if (!AppSettings.Current.AutoIpCheck)
        {
            CurrentIpText.Text = L10n.T("Home_IpCheckOff");
            ShowCountry("");
            DelayIcon.Visibility = Visibility.Collapsed;
            DelayText.Visibility = Visibility.Collapsed;
            return;
        }
        CurrentIpText.Text = L10n.T("Home_CheckingIp");
        var exit = await Vpn.LookupExitAsync();
        // For example, lookup 1 is still pending when a node change starts lookup 2; when 1
        // returns, 1 differs from 2 and its result is dropped, and a result arriving after a
        // disconnect is dropped too.
        if (ticket != _exitLookup || Vpn.Status != ConnectionStatus.Connected) return;
        if (exit is null)
        {
            CurrentIpText.Text = L10n.T("Home_IpUnknown");
            ShowCountry("");
            DelayIcon.Visibility = Visibility.Collapsed;
            DelayText.Visibility = Visibility.Collapsed;
            return;
        }
        // Without a two-character country code, only the IP is shown.
        CurrentIpText.Text = exit.CountryCode.Length == 2 ? $"{exit.Ip} · {exit.CountryCode}" : exit.Ip;
        ShowCountry(exit.CountryCode);
        DelayIcon.Visibility = Visibility.Visible;
        DelayText.Text = L10n.T("Home_ExitOk");
        DelayText.Visibility = Visibility.Visible;
    }
}
