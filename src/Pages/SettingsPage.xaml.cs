/*
 * A WinUI settings page that mirrors the shared AppSettings into toggles, text boxes and choice
 * boxes, and writes each user change back and saves it. When the connection is up, it asks for a
 * reconnect for settings the running connection reads. On load, _loading keeps the population of
 * controls from saving anything, change handlers are attached only once, and then switch labels,
 * the launch-at-startup state and the account status are refreshed. Choice boxes map their
 * positions to stored codes through parallel code arrays. The page also checks for updates, signs
 * in with an emailed code, polls a premium checkout, and, on sign-out or account deletion, drops a
 * premium session's connection and generated config.
 */
using WellaZa.Core;
using WellaZa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace WellaZa.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Reads AppController.Vpn on every access rather than keeping its own reference.
    /// </summary>
    private static VpnService Vpn => AppController.Vpn;

    /// <summary>
    /// FillChoices adds box items in the order of these arrays, so a box index maps straight to a
    /// code. An unknown stored code falls back to index 0 on load: a Region of "xx" gives IndexOf
    /// -1, then Math.Max gives 0, which is "other".
    /// </summary>
    private static readonly string[] RegionCodes = ["other", "ir", "cn", "ru", "af", "id", "tr", "br"];
    private static readonly string[] StrategyCodes = ["lowest-delay", "round-robin", "consistent-hashing", "sticky-sessions"];
    private static readonly string[] Ipv6Codes = ["disable", "enable", "prefer", "only"];

    /// <summary>
    /// The page writes into this shared instance and calls Save on it after every accepted change.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Current;
    private bool _loading; // true while loading/programmatic updates — must not save settings
    private bool _handlersAttached; // structural handlers must not stack if the page reloads

    /// <summary>
    /// All control population happens in Loaded rather than here, because the page can load more
    /// than once.
    /// </summary>
    public SettingsPage()
    {
        InitializeComponent();
        Loaded += SettingsPage_Loaded;
    }

    private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Setting IsOn and SelectedIndex below raises Toggled and SelectionChanged. Without this
        // flag those handlers would save and raise restart notices for values that did not change.
        // The finally block clears the flag even if a step throws.
        _loading = true;
        try
        {
            // Must run before the SelectedIndex assignments, because an empty box has no item for
            // the index to select.
            FillChoices();
            EnableTunToggle.IsOn = _settings.EnableTun;
            SystemProxyToggle.IsOn = _settings.SystemProxy;
            AutoConnectToggle.IsOn = _settings.AutoConnect;
            CloseToTrayToggle.IsOn = _settings.CloseToTray;
            AutoIpCheckToggle.IsOn = _settings.AutoIpCheck;
            BlockAdsToggle.IsOn = _settings.BlockAds;
            BypassLanToggle.IsOn = _settings.BypassLan;
            MixedPortBox.Text = _settings.MixedPort.ToString();
            DnsBox.Text = _settings.Dns;
            DirectDnsBox.Text = _settings.DirectDns;
            // Any log level outside the five known names shows as index 2, which is "info".
            LogLevelBox.SelectedIndex = LogLevelToIndex(_settings.LogLevel);
            // Index 0 is "system". An unknown stored language selects it.
            LanguageBox.SelectedIndex = Math.Max(0, Array.IndexOf(LanguageCodes(), _settings.Language));
            RegionBox.SelectedIndex = Math.Max(0, Array.IndexOf(RegionCodes, _settings.Region));
            BalancerBox.SelectedIndex = Math.Max(0, Array.IndexOf(StrategyCodes, _settings.BalancerStrategy));
            Ipv6Box.SelectedIndex = Math.Max(0, Array.IndexOf(Ipv6Codes, _settings.Ipv6Mode));
            // The admin notice shows only when TUN is requested and the process is not elevated.
            TunAdminInfoBar.IsOpen = _settings.EnableTun && !Elevation.IsElevated;
            VersionText.Text = L10n.F("About_Version", PackageInfo.Version,
                PackageInfo.IsPackaged ? L10n.T("About_EditionStore") : L10n.T("About_EditionInstaller"));
            // Packaged builds hide the manual update section.
            UpdatesSection.Visibility = PackageInfo.IsPackaged ? Visibility.Collapsed : Visibility.Visible;
            // A result already held by UpdateChecker is shown without starting a new check.
            if (UpdateChecker.Available is { } update)
                ShowUpdate(update);

            // A second load skips only the handlers; the labels and refreshes below still run.
            if (!_handlersAttached)
            {
                _handlersAttached = true;

                // AutoConnect and CloseToTray pass engine: false, so they are saved without
                // marking the connection for a restart.
                AutoConnectToggle.Toggled += (_, _) => Store(() => _settings.AutoConnect = AutoConnectToggle.IsOn, engine: false);
                CloseToTrayToggle.Toggled += (_, _) => Store(() => _settings.CloseToTray = CloseToTrayToggle.IsOn, engine: false);
                AutoIpCheckToggle.Toggled += (_, _) => Store(() => _settings.AutoIpCheck = AutoIpCheckToggle.IsOn);
                BlockAdsToggle.Toggled += (_, _) => Store(() => _settings.BlockAds = BlockAdsToggle.IsOn);
                BypassLanToggle.Toggled += (_, _) => Store(() => _settings.BypassLan = BypassLanToggle.IsOn);
                LaunchAtStartupToggle.Toggled += LaunchAtStartupToggle_Toggled;
                MixedPortBox.LostFocus += MixedPortBox_LostFocus;
                // Text boxes commit on focus loss, not on every keystroke.
                DnsBox.LostFocus += (_, _) => StoreText(DnsBox, v => _settings.Dns = v, () => _settings.Dns);
                DirectDnsBox.LostFocus += (_, _) => StoreText(DirectDnsBox, v => _settings.DirectDns = v, () => _settings.DirectDns);
                // Each selection goes through Pick, so a cleared selection (index -1) stores the
                // first code instead of throwing.
                LogLevelBox.SelectionChanged += (_, _) => Store(() => _settings.LogLevel = IndexToLogLevel(LogLevelBox.SelectedIndex));
                RegionBox.SelectionChanged += (_, _) => Store(() => _settings.Region = Pick(RegionCodes, RegionBox.SelectedIndex));
                BalancerBox.SelectionChanged += (_, _) => Store(() => _settings.BalancerStrategy = Pick(StrategyCodes, BalancerBox.SelectedIndex));
                Ipv6Box.SelectionChanged += (_, _) => Store(() => _settings.Ipv6Mode = Pick(Ipv6Codes, Ipv6Box.SelectedIndex));
                LanguageBox.SelectionChanged += LanguageBox_SelectionChanged;
            }
        }
        finally
        {
            _loading = false;
        }

        // Runs after _loading is cleared. This is harmless because it sets only OnContent and
        // OffContent, not IsOn.
        LabelSwitches(this);
        // Both refreshes are started without awaiting, so the handler returns while they run. The
        // startup refresh guards its own IsOn change.
        _ = RefreshStartupToggleAsync();
        _ = RefreshAccountUiAsync();
    }

    // Toggle switches get their localized On/Off labels in code.
    private static void LabelSwitches(DependencyObject root)
    {
        // A depth-first walk of the visual tree, so only switches that exist in the tree at load
        // time get labels.
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is ToggleSwitch toggle)
            {
                toggle.OnContent = L10n.T("Common_On");
                toggle.OffContent = L10n.T("Common_Off");
            }
            LabelSwitches(child);
        }
    }

    // "System default" first, then every supported language in its own script.
    // One array so the box, its handler and the stored code all agree on order.
    private static string[] LanguageCodes() =>
        new[] { "system" }.Concat(L10n.Supported).ToArray();

    /// <summary>
    /// Clamps the index into range. For example, -1 on StrategyCodes gives "lowest-delay", and 9
    /// gives "sticky-sessions".
    /// </summary>
    private static string Pick(string[] codes, int index) => codes[Math.Clamp(index, 0, codes.Length - 1)];

    // The choice boxes are filled in code with localized text.
    private void FillChoices()
    {
        // All four boxes are filled together, so checking LanguageBox alone tells whether they are
        // already populated.
        if (LanguageBox.Items.Count > 0)
            return; // the page can load more than once
        LanguageBox.Items.Add(L10n.T("Settings_LanguageSystem"));
        foreach (var code in L10n.Supported)
            LanguageBox.Items.Add(L10n.NativeNames[code]);
        foreach (var code in RegionCodes)
            RegionBox.Items.Add(L10n.T("Region_" + code));
        foreach (var code in StrategyCodes)
            BalancerBox.Items.Add(L10n.T("Balancer_" + code));
        foreach (var code in Ipv6Codes)
            Ipv6Box.Items.Add(L10n.T("Ipv6_" + code));
    }

    // Apply a hot-reloadable setting: save it, then offer a restart if connected.
    private void Store(Action apply, bool engine = true)
    {
        // Handlers fire during load and programmatic updates; those changes are ignored here.
        if (_loading)
            return;
        // The order is apply, then save, then notify, so the dirty mark always follows a persisted
        // value.
        apply();
        _settings.Save();
        if (engine)
            NotifyRestartNeeded();
    }

    // Text fields are committed on focus loss, and normalized back into the box.
    private void StoreText(TextBox box, Action<string> set, Func<string> get)
    {
        if (_loading)
            return;
        set(box.Text?.Trim() ?? "");
        _settings.Save();
        // The box is rewritten from the stored value, so the user sees exactly what was kept. For
        // example, " a " is shown back as "a".
        box.Text = get();
        // Text settings always request a restart notice; there is no engine flag here.
        NotifyRestartNeeded();
    }

    /// <summary>
    /// This and IndexToLogLevel are inverses over indexes 0 to 4, with "info" at 2. Anything
    /// unrecognised on either side lands on info.
    /// </summary>
    private static int LogLevelToIndex(string level) => level switch
    {
        "trace" => 0,
        "debug" => 1,
        "warn" => 3,
        "error" => 4,
        _ => 2,
    };

    private static string IndexToLogLevel(int index) => index switch
    {
        0 => "trace",
        1 => "debug",
        3 => "warn",
        4 => "error",
        _ => "info",
    };

    /// <summary>
    /// Saves the TUN choice, then updates the admin notice with the same rule used on load.
    /// </summary>
    private void EnableTunToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.EnableTun = EnableTunToggle.IsOn;
        _settings.Save();
        TunAdminInfoBar.IsOpen = _settings.EnableTun && !Elevation.IsElevated;
        NotifyRestartNeeded();
    }

    private async void RestartAsAdminButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across the awaits below, so a double click cannot start two
        // relaunches.
        RestartAsAdminButton.IsEnabled = false;
        try
        {
            // Release the single-instance claim so the elevated copy can take it;
            // reclaim it if the relaunch does not happen.
            if (Vpn.Status != ConnectionStatus.Disconnected)
                await Vpn.Disconnect();
            // The claim is released before relaunching so the elevated copy can take it.
            SingleInstance.Release();
            // The elevated copy is launched with an empty argument string.
            if (Elevation.RelaunchElevated(""))
            {
                // After a successful relaunch this instance exits. If there is no main window, the
                // await completes immediately.
                await (MainWindow.Instance?.ExitAppAsync() ?? Task.CompletedTask);
            }
            else
            {
                // When the relaunch fails, the claim is taken back. The callback given to TryClaim
                // enqueues ShowFromTray on the window's dispatcher queue.
                SingleInstance.TryClaim(() =>
                    MainWindow.Instance?.DispatcherQueue.TryEnqueue(() => MainWindow.Instance?.ShowFromTray()));
            }
        }
        finally
        {
            // Runs on every exit path, including after ExitAppAsync returns.
            RestartAsAdminButton.IsEnabled = true;
        }
    }

    private void SystemProxyToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.SystemProxy = SystemProxyToggle.IsOn;
        // No restart notice is raised for the system proxy.
        _settings.Save();
        // Applies to the current connection immediately, no restart required.
        SystemProxyManager.Apply(_settings,
            Vpn.Status == ConnectionStatus.Connected,
            Vpn.LiveMixedPort > 0 ? Vpn.LiveMixedPort : null);
    }

    private async void LaunchAtStartupToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var wanted = LaunchAtStartupToggle.IsOn;
        // SetAsync returns the state actually reached, and that state, not the requested one, is
        // stored.
        var actual = await AutoStart.SetAsync(wanted);
        _settings.LaunchAtStartup = actual;
        _settings.Save();
        // For example, if the user turns the toggle on and SetAsync returns false, the setting
        // becomes false and the toggle is flipped back under _loading so this handler does not run
        // again.
        if (actual != wanted)
        {
            _loading = true;
            LaunchAtStartupToggle.IsOn = actual;
            _loading = false;
        }
    }

    private async Task RefreshStartupToggleAsync()
    {
        // Shows the system's real autostart state rather than the saved value, and does not save
        // it.
        var enabled = await AutoStart.IsEnabledAsync();
        _loading = true;
        LaunchAtStartupToggle.IsOn = enabled;
        _loading = false;
    }

    private void MixedPortBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Only an integer from 1 to 65535 is accepted. For example, " 1080 " becomes 1080, while
        // "70000" or "abc" keeps the old port. The box is then rewritten and a save and restart
        // notice follow either way.
        if (int.TryParse(MixedPortBox.Text?.Trim(), out var value) && value is >= 1 and <= 65535)
            _settings.MixedPort = value;
        _settings.Save();
        MixedPortBox.Text = _settings.MixedPort.ToString();
        NotifyRestartNeeded();
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Maps the box position back through the same LanguageCodes order used to fill the box.
        var code = Pick(LanguageCodes(), LanguageBox.SelectedIndex);
        // Reselecting the current language neither saves nor opens the notice.
        if (code == _settings.Language) return;
        _settings.Language = code;
        _settings.Save();
        // A language change opens only its own notice and never marks the connection for a
        // restart.
        LanguageInfoBar.IsOpen = true;
    }

    // Changed settings reach the running core only after a reconnect.
    private void NotifyRestartNeeded()
    {
        // Only the Connected state marks the connection; changes made while connecting or
        // disconnected are not marked.
        if (Vpn.Status != ConnectionStatus.Connected)
            return;
        Vpn.MarkSettingsDirty();
        RestartInfoBar.IsOpen = true;
    }

    // --- Update check.

    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        UpdateStatusText.Text = L10n.T("Update_Checking");
        try
        {
            var info = await UpdateChecker.CheckAsync();
            // A null result means no newer version was found.
            if (info is null)
                UpdateStatusText.Text = L10n.F("Update_UpToDate", PackageInfo.Version);
            else
                ShowUpdate(info);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
        }
    }

    private void ShowUpdate(UpdateInfo info)
    {
        // Replaces the status text and reveals the download link pointing at the update's URL.
        UpdateStatusText.Text = L10n.F("Update_Message", info.Version);
        UpdateDownloadLink.NavigateUri = new Uri(info.Url);
        UpdateDownloadLink.Visibility = Visibility.Visible;
    }

    // --- Account & premium.

    private async Task RefreshAccountUiAsync()
    {
        // Restores a saved session first. Subscription status is fetched only when signed in, and
        // the controls are updated after both steps finish.
        var account = AccountService.Shared;

        await account.RestoreAsync();
        if (account.IsSignedIn)
            await SubscriptionService.Shared.GetStatusAsync();

        UpdateAccountUi();
    }

    private void UpdateAccountUi()
    {
        var account = AccountService.Shared;

        if (account.IsSignedIn)
        {
            // Falls back to a generic label when no email is known.
            AccountStatusText.Text = account.Email ?? L10n.T("Account_SignedInShort");
            var premium = SubscriptionService.Shared.IsPremium;
            PremiumStatusText.Text = premium ? L10n.T("Account_PremiumActive") : L10n.T("Account_FreePlan");
            LoginPanel.Visibility = Visibility.Collapsed;
            AccountPanel.Visibility = Visibility.Visible;
            // The upgrade button and terms are hidden for premium users. The button is disabled
            // while a checkout is pending.
            UpgradeButton.Visibility = premium ? Visibility.Collapsed : Visibility.Visible;
            UpgradeTermsText.Visibility = premium ? Visibility.Collapsed : Visibility.Visible;
            UpgradeButton.IsEnabled = !SubscriptionService.Shared.CheckoutPending;
        }
        else
        {
            AccountStatusText.Text = L10n.T("Account_NotSignedIn");
            PremiumStatusText.Text = L10n.T("Account_FreePlanSignIn");
            LoginPanel.Visibility = Visibility.Visible;
            AccountPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowAccountInfo(string message, InfoBarSeverity severity)
    {
        // One info bar serves all account messages, so each call replaces the previous message and
        // severity.
        AccountInfoBar.Message = message;
        AccountInfoBar.Severity = severity;
        AccountInfoBar.IsOpen = true;
    }

    private async void SendCodeButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? "";
        // Only emptiness and the presence of '@' are checked here. Anything else, such as "a@",
        // goes on to SendEmailOtpAsync.
        if (email.Length == 0 || !email.Contains('@'))
        {
            ShowAccountInfo(L10n.T("Account_EnterEmail"), InfoBarSeverity.Warning);
            return;
        }
        SendCodeButton.IsEnabled = false;
        try
        {
            var (ok, error) = await AccountService.Shared.SendEmailOtpAsync(email);
            // When ok is false, the error text is shown as it comes back from the service.
            ShowAccountInfo(ok ? L10n.T("Account_CodeSentInbox") : error!,
                ok ? InfoBarSeverity.Success : InfoBarSeverity.Error);
        }
        finally
        {
            SendCodeButton.IsEnabled = true;
        }
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text?.Trim() ?? "";
        var code = OtpBox.Text?.Trim() ?? "";
        if (email.Length == 0 || code.Length == 0)
        {
            ShowAccountInfo(L10n.T("Account_EnterEmailAndCode"), InfoBarSeverity.Warning);
            return;
        }
        SignInButton.IsEnabled = false;
        try
        {
            var (ok, error) = await AccountService.Shared.VerifyEmailOtpAsync(email, code);
            if (ok)
            {
                // The subscription status is fetched before UpdateAccountUi, so the premium label
                // and the success message reflect the new account.
                await SubscriptionService.Shared.GetStatusAsync();
                UpdateAccountUi();
                ShowAccountInfo(SubscriptionService.Shared.IsPremium
                        ? L10n.T("Account_SignedInPremium")
                        : L10n.T("Account_SignedIn"),
                    InfoBarSeverity.Success);
            }
            else
            {
                ShowAccountInfo(error!, InfoBarSeverity.Error);
            }
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private async void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        // TryBeginCheckout refuses a second checkout while one is pending.
        if (!SubscriptionService.Shared.TryBeginCheckout(out var ct))
        {
            ShowAccountInfo(L10n.T("Account_CheckoutPending"), InfoBarSeverity.Warning);
            return;
        }
        // The button is disabled in addition to the pending-checkout guard.
        UpgradeButton.IsEnabled = false;
        try
        {
            var (checkout, error) = await SubscriptionService.Shared.CreateCheckoutAsync();
            if (checkout is null)
            {
                ShowAccountInfo(error ?? L10n.T("Account_CheckoutFailed"), InfoBarSeverity.Error);
                return;
            }

            // If the browser cannot be opened, the checkout is abandoned and the finally block
            // ends it.
            if (!SubscriptionService.OpenInBrowser(checkout.Url))
            {
                ShowAccountInfo(L10n.T("Account_BrowserFailed"), InfoBarSeverity.Error);
                return;
            }

            ShowAccountInfo(L10n.T("Account_CompletePayment"), InfoBarSeverity.Informational);
            // Polls for up to ten minutes, watching the token handed out by TryBeginCheckout.
            var paid = await SubscriptionService.Shared.PollUntilPaidAsync(checkout.SessionId, TimeSpan.FromMinutes(10), ct);
            // On cancellation the page leaves the account controls and messages as they are.
            if (ct.IsCancellationRequested)
                return; // the checkout was cancelled
            UpdateAccountUi();
            if (paid)
                ShowAccountInfo(L10n.T("Account_PremiumActivated"), InfoBarSeverity.Success);
            else
                ShowAccountInfo(L10n.T("Account_PaymentNotConfirmed"), InfoBarSeverity.Warning);
        }
        finally
        {
            // Runs on every path after a successful TryBeginCheckout, including the early returns,
            // so a later checkout can start.
            SubscriptionService.Shared.EndCheckout();
            UpgradeButton.IsEnabled = true;
        }
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // The premium flag is captured before SignOut and passed on to ForgetPremiumSessionAsync.
        var wasPremium = ActiveConfig.IsPremium;
        AccountService.Shared.SignOut();
        UpdateAccountUi();
        ShowAccountInfo(L10n.T("Account_SignedOut"), InfoBarSeverity.Informational);
        await ForgetPremiumSessionAsync(wasPremium);
    }

    // A premium session must not survive past the account it belongs to.
    private static async Task ForgetPremiumSessionAsync(bool wasPremium)
    {
        // A non-premium session keeps its connection and config.
        if (!wasPremium)
            return;
        // Both Connected and Connecting are stopped before the config is removed.
        if (Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting)
            await Vpn.Disconnect();

        // The generated config is deleted whether or not a disconnect happened.
        Vpn.DeleteGeneratedConfig();
    }

    // Deletes the account server-side after the user confirms.
    private async void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels. Flow direction follows the
        // current language, and XamlRoot is set so the dialog can be shown from this page.
        var confirm = new ContentDialog
        {
            Title = L10n.T("Account_Delete"),
            Content = L10n.T("Account_DeleteConfirm"),
            PrimaryButtonText = L10n.T("Common_Delete"),
            CloseButtonText = L10n.T("Common_Cancel"),
            FlowDirection = L10n.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Both account buttons stay disabled until the delete finishes.
        DeleteAccountButton.IsEnabled = false;
        SignOutButton.IsEnabled = false;
        try
        {
            // The premium flag is captured before deletion, as in sign-out.
            var wasPremium = ActiveConfig.IsPremium;
            var error = await AccountService.Shared.DeleteAccountAsync();
            UpdateAccountUi();
            // The service's error text is shown as a warning; a null error means success.
            ShowAccountInfo(error ?? L10n.T("Account_Deleted"),
                error is null ? InfoBarSeverity.Informational : InfoBarSeverity.Warning);
            // The premium session is dropped only when the deletion succeeded.
            if (error is null)
                await ForgetPremiumSessionAsync(wasPremium);
        }
        finally
        {
            DeleteAccountButton.IsEnabled = true;
            SignOutButton.IsEnabled = true;
        }
    }
}
