/*
 * Hosts the app's window: a sidebar whose item tags map to pages, a tray icon that can hide and
 * restore the window, and a two-second traffic poll that runs only while the VPN is connected. VPN
 * status events update the tray tooltip and start or stop the poll. Network address changes and
 * long gaps between poll ticks both lead to one throttled network reset request. Closing the
 * window either hides it to the tray or goes through ExitAppAsync, which disconnects before
 * closing and ending the process; calls that arrive off the UI thread are queued back through
 * DispatcherQueue.
 */
using WellaZa.Core;
using WellaZa.Pages;
using WellaZa.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using WinRT.Interop;

namespace WellaZa
{
    /// <summary>
    /// The container that hosts the side navigation and the page frame.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Set by the constructor to the newest window; NavigateTo reads it and does nothing while
        /// it is null.
        /// </summary>
        private static MainWindow _current;
        public static MainWindow Instance => _current;

        public Frame Frame => ContentFrame;

        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so TrafficTimer_Tick can update controls
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _trafficTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        public MainWindow(bool startHidden = false)
        {
            InitializeComponent();
            _current = this;
            // A login launch starts hidden, so notices go to tray balloons even before the window
            // has ever been shown.
            _hidden = startHidden;
            Title = "MeldaRel";
            AppWindow.Resize(new SizeInt32(1280, 720));

            string icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            // The icon file is optional; if it is missing the window keeps its default icon, but
            // the same path is still passed to TrayIcon.
            if (File.Exists(icon)) AppWindow.SetIcon(icon);

            // Mirror the whole window for a language that reads right-to-left.
            RootGrid.FlowDirection = L10n.IsRightToLeft
                ? Microsoft.UI.Xaml.FlowDirection.RightToLeft
                : Microsoft.UI.Xaml.FlowDirection.LeftToRight;

            _trafficTimer.Tick += TrafficTimer_Tick;

            Vpn.StatusChanged += OnVpnStatusChanged;
            AppController.Notice += OnNotice;

            // NetworkAddressChanged is raised off the UI thread, so the handler compares strings
            // and touches no controls.
            NetworkChange.NetworkAddressChanged += (_, _) => OnNetworkAddressChanged();

            try
            {
                var hwnd = WindowNative.GetWindowHandle(this);
                // The callback builds the tray labels from Vpn.Status each time it runs, so the
                // toggle entry reads Disconnect while Connected or Connecting and Connect
                // otherwise.
                _tray = new TrayIcon(hwnd, icon, () =>
                {
                    string show = L10n.T("Tray_Show");
                    var s = Vpn.Status;
                    bool connected = s == ConnectionStatus.Connected || s == ConnectionStatus.Connecting;
                    string toggle = connected ? L10n.T("Tray_Disconnect") : L10n.T("Tray_Connect");
                    string exit = L10n.T("Tray_Exit");
                    return (show, toggle, exit);
                });
                // Tray commands are queued onto the UI dispatcher before OnTrayCommand touches the
                // window.
                _tray.Invoked += cmd => DispatcherQueue.TryEnqueue(() => OnTrayCommand(cmd));
                UpdateTrayTooltip(Vpn.Status);
            }
            catch (Exception ex)
            {
                // A tray failure is only logged and leaves _tray null; OnClosing then falls
                // through to a full exit, and notices skip the balloon.
                AppLog.WriteException("tray icon", ex);
            }

            AppWindow.Closing += OnClosing;

            // Check the entitlement again whenever the window is activated.
            Activated += (_, e) =>
            {
                // Every activation state other than Deactivated triggers an entitlement check.
                if (e.WindowActivationState != WindowActivationState.Deactivated)
                    _ = EntitlementWatcher.CheckSoonAsync();
            };

            // Being closed for any reason other than Exit must still give the
            // system proxy back to whatever the user had before us.
            Closed += (_, _) =>
            {
                try { SystemProxyManager.Disable(); } catch (Exception ex) { AppLog.WriteException("proxy teardown on close", ex); }
                // Nulling _tray makes the later ?. calls on it do nothing.
                _tray?.Dispose();
                _tray = null;
            };
            ContentFrame.NavigationFailed += (_, e) =>
            {
                AppLog.WriteException("NAVIGATION FAILED -> " + e.SourcePageType?.FullName, e.Exception);
                Pages.LogsPage.AddLog("Could not open " + e.SourcePageType?.Name + ": " + e.Exception?.Message);
                e.Handled = true;
            };
        }

        public void ShowFromTray()
        {
            _hidden = false;
            AppWindow.Show();
            // Show alone does not undo a minimise, so a minimised window is restored before
            // Activate brings it forward.
            if (AppWindow.Presenter is OverlappedPresenter op && op.State == OverlappedPresenterState.Minimized)
                op.Restore();
            Activate();
        }

        private void HideToTray()
        {
            _hidden = true;
            AppWindow.Hide();
            var s = AppSettings.Current;
            // The hint is shown only once, because TrayHintShown is saved straight away; it is
            // skipped when there is no tray.
            if (!s.TrayHintShown && _tray != null)
            {
                _tray.ShowBalloon("MeldaRel", L10n.T("Tray_StillRunning"));
                s.TrayHintShown = true;
                s.Save();
            }
        }

        private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            // ExitAppAsync sets _exiting before it calls Close, so that Close passes through here
            // instead of being cancelled and starting another exit.
            if (_exiting) return;  // Exit() is tearing the window down; let it close
            if (AppSettings.Current.CloseToTray && _tray != null)
            {
                args.Cancel = true;
                HideToTray();
                return;
            }
            // Not minimising to the tray: closing the window ends the process,
            // so make sure no proxy is left behind by disconnecting first.
            args.Cancel = true;
            _ = ExitAppAsync();
        }

        private void OnTrayCommand(TrayIcon.Command c)
        {
            switch (c)
            {
                case TrayIcon.Command.Show: ShowFromTray(); break;
                case TrayIcon.Command.Toggle: _ = AppController.ToggleAsync(); break;
                case TrayIcon.Command.Exit: _ = ExitAppAsync(); break;
            }
        }

        private bool _hidden, _exiting;

        public async Task ExitAppAsync()
        {
            // Both a tray Exit and a window close can reach this method; only the first call
            // proceeds.
            if (_exiting) return;
            _exiting = true;
            // Disconnect first so nothing is left running behind the window.
            try { if (Vpn.Status != ConnectionStatus.Disconnected) await Vpn.Disconnect(); }
            catch (Exception ex) { AppLog.WriteException("disconnect on exit", ex); }

            _tray?.Dispose();
            _tray = null;
            Close();
            // Close runs the Closed handler, which tears down the proxy, before Exit ends the
            // application.
            Application.Current.Exit();
        }

        private void OnNotice(string message)
        {
            // Controller can call from any thread; marshal to the UI thread.
            DispatcherQueue.TryEnqueue(() =>
            {
                Pages.LogsPage.AddLog(message);
                // A balloon appears only while the window is hidden; otherwise the message goes
                // only to the logs page.
                if (_hidden) _tray?.ShowBalloon("MeldaRel", message);
            });
        }

        private void UpdateTrayTooltip(ConnectionStatus status)
        {
            string word = status switch
            {
                ConnectionStatus.Connected => L10n.T("Status_Connected"),
                ConnectionStatus.Connecting => L10n.T("Status_Connecting"),
                ConnectionStatus.Disconnecting => L10n.T("Status_Disconnecting"),
                ConnectionStatus.Error => L10n.T("Status_Error"),
                _ => L10n.T("Status_Disconnected"),
            };
            // Disconnected and any status not listed above fall to the default word.
            _tray?.SetTooltip("MeldaRel · " + word);
        }

        // --- navigation -------------------------------------------------------------

        /// <summary>Jumps to a section by its Tag (e.g. "profiles"), selecting the sidebar entry.</summary>
        public static void NavigateTo(string tag)
        {
            // Setting SelectedItem raises SelectionChanged, which performs the navigation; if no
            // item has the tag, the selection stays as it was.
            var w = _current;
            if (w == null) return;
            foreach (var obj in w.NavView.MenuItems.Concat(w.NavView.FooterMenuItems))
            {
                if (obj is NavigationViewItem item && item.Tag?.ToString() == tag)
                {
                    w.NavView.SelectedItem = item;
                    return;
                }
            }
        }

        private void NavView_Loaded(object sender, RoutedEventArgs e)
        {
            // This assumes the first menu item exists, and it gives the window a starting page as
            // soon as the view loads.
            NavView.SelectedItem = NavView.MenuItems[0];
            ContentFrame.Navigate(typeof(HomePage));
        }

        private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            // The container is tried first; if neither value is a NavigationViewItem, the
            // selection is logged and ignored.
            var item = (args.SelectedItemContainer as NavigationViewItem)
                       ?? (args.SelectedItem as NavigationViewItem);
            if (item == null)
            {
                AppLog.Write("Navigation ignored: no NavigationViewItem for selection (" + (args.SelectedItem?.GetType().Name ?? "null") + ")");
                return;
            }

            string tag = item.Tag?.ToString();

            // A null or unknown tag falls back to HomePage instead of failing.
            Type pageType = tag switch
            {
                "home" => typeof(HomePage),
                "proxies" => typeof(ProxiesPage),
                "profiles" => typeof(ProfilesPage),
                "logs" => typeof(LogsPage),
                "settings" => typeof(SettingsPage),
                _ => typeof(HomePage),
            };

            bool ok = ContentFrame.Navigate(pageType);
            AppLog.Write($"NAV tag={tag} -> {pageType.Name} ok={ok} current={ContentFrame.Content?.GetType().Name ?? "null"}");
        }

        // --- network watch ------------------------------------------------------

        private void OnVpnStatusChanged(ConnectionStatus status)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateTrayTooltip(status);
                if (status == ConnectionStatus.Connected)
                {
                    // Resetting to MinValue makes the first tick after connecting skip the suspend
                    // check and skip the rate, so no value is computed against the previous
                    // session's counters.
                    _lastSample = DateTime.MinValue;
                    _lastUp = _lastDown = 0;
                    _lastTick = DateTime.MinValue;
                    _trafficTimer.Start();
                }
                else
                {
                    // This branch runs for every status other than Connected, so Disconnecting and
                    // Error also stop the poll and clear the counters.
                    _trafficTimer.Stop();
                    TrafficStats.Text = "↑ 0 B  ↓ 0 B";
                    TrafficRate.Text = status == ConnectionStatus.Connecting ? L10n.T("Status_Connecting") : L10n.T("Nav_NotConnected");
                }
            });
        }

        private string _networkFingerprint = "";
        /// <summary>
        /// Set to 1 while a reset is queued or running, using an atomic swap so concurrent callers
        /// cannot start a second reset.
        /// </summary>
        private int _resetInFlight;            // guards against a reset storm
        private DateTime _lastNetworkReset = DateTime.MinValue;
        private DateTime _lastTick = DateTime.MinValue;
        private DateTime _lastSample = DateTime.MinValue;

        /// <summary>
        /// Asks the VPN to reset its network handling when the set of active
        /// interfaces and their addresses has changed.
        /// </summary>
        private void OnNetworkAddressChanged()
        {
            string fp;
            try
            {
                // Only interfaces that are up and not loopback.
                fp = string.Join("|", NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.Id + ":" + n.NetworkInterfaceType + ":" +
                                 string.Join(",", n.GetIPProperties().UnicastAddresses
                                     .Select(u => u.Address.ToString()).OrderBy(x => x)))
                    .OrderBy(x => x));
            }
            catch { fp = Guid.NewGuid().ToString(); }

            // Repeated events with the same interfaces stop here; the fingerprint is stored even
            // when the VPN is not Connected, so a change seen while disconnected causes no reset
            // later.
            if (fp == _networkFingerprint) return;
            _networkFingerprint = fp;

            RequestNetworkReset("a network change");
        }

        private void RequestNetworkReset(string reason)
        {
            var vpn = Vpn;
            if (vpn.Status != ConnectionStatus.Connected) return;
            // The flag is claimed before the 10-second check and released if that check fails; for
            // example, a reset at 0s blocks a second request at 6s but allows one at 11s.
            if (Interlocked.Exchange(ref _resetInFlight, 1) == 1) return;
            var now = DateTime.UtcNow;
            if ((now - _lastNetworkReset).TotalSeconds < 10) { Interlocked.Exchange(ref _resetInFlight, 0); return; }
            _lastNetworkReset = now;

            // The reset runs on the thread pool, and the flag is cleared in finally even when the
            // reset throws, so later changes can still retry.
            _ = Task.Run(async () =>
            {
                try { await vpn.ResetNetworkAsync(reason); }
                catch (Exception ex) { AppLog.WriteException("network reset", ex); }
                finally { Interlocked.Exchange(ref _resetInFlight, 0); }
            });
        }

        private async void TrafficTimer_Tick(object sender, object e)
        {
            var now = DateTime.UtcNow;
            if (_lastTick != DateTime.MinValue)
            {
                // A gap of more than 30s between two-second ticks is treated as a suspend; for
                // example, a gap of 95s gives the reason "a 95s suspend".
                if ((now - _lastTick).TotalSeconds > 30)
                    RequestNetworkReset($"a {(int)(now - _lastTick).TotalSeconds}s suspend");
            }
            _lastTick = now;

            // Because the handler awaits, a slow poll could overlap the next tick; this flag skips
            // that tick, while the suspend check above still runs.
            if (_pollInFlight) return;
            _pollInFlight = true;
            try
            {
                var t = await Vpn.GetTrafficTotalsAsync();
                // When there are no counters, the totals text and the baseline stay unchanged, and
                // finally still clears the flag.
                if (t == null) { TrafficRate.Text = L10n.T("Nav_CountersUnavailable"); return; }

                var (up, down) = t.Value;
                TrafficStats.Text = "↑ " + FormatBytes(up) + "  ↓ " + FormatBytes(down);

                var sampled = DateTime.UtcNow;
                if (_lastSample != DateTime.MinValue)
                {
                    double dt = (sampled - _lastSample).TotalSeconds;
                    if (dt > 0)
                    {
                        // The rate is the change in bytes divided by the real elapsed time,
                        // clamped at zero; for example, going from 5,000,000 to 5,400,000 bytes
                        // over 2s gives 200,000 B/s, shown as "195.3 KB/s".
                        long upRate = (long)Math.Max(0, (up - _lastUp) / dt);
                        long downRate = (long)Math.Max(0, (down - _lastDown) / dt);
                        TrafficRate.Text = $"↑ {FormatBytes(upRate)}/s  ↓ {FormatBytes(downRate)}/s";
                    }
                }
                else
                {
                    // The first sample after connecting has no baseline, so the status word is
                    // shown instead of a rate.
                    TrafficRate.Text = L10n.T("Status_Connected");
                }

                _lastSample = sampled;
                _lastUp = up;
                _lastDown = down;
            }
            finally { _pollInFlight = false; }
        }

        private long _lastUp, _lastDown;
        private bool _pollInFlight;
        private TrayIcon _tray;

        /// <summary>
        /// Read through AppController on each use, so it always follows the instance AppController
        /// currently exposes.
        /// </summary>
        private static VpnService Vpn => AppController.Vpn;

        private static string FormatBytes(long bytes)
        {
            // The value is divided by 1024 until it is below 1024 or has reached TB; for example,
            // 1,572,864 becomes "1.5 MB", while values below 1024, negatives included, print as
            // whole bytes, such as "512 B".
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int i = 0;
            while (value >= 1024 && i < suffix.Length - 1) { value /= 1024; i++; }
            return i == 0 ? $"{bytes} {suffix[0]}" : $"{value:0.#} {suffix[i]}";
        }
    }
}
