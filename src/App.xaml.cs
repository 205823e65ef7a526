using WellaZa.Core;
using WellaZa.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Windows.AppLifecycle;
using Windows.Graphics;
using PkgLanguages = Microsoft.Windows.Globalization.ApplicationLanguages;

namespace WellaZa
{
    public partial class App : Application, IXamlMetadataProvider
    {
        private MainWindow _window;

        public App()
        {
            // Language must be known before any UI string is produced; this
            // works whether or not the app runs inside an MSIX package.
            L10n.Apply(SelfTest.LanguageOverride(System.Environment.GetCommandLineArgs())
                       ?? AppSettings.Current.Language);
            // Packaged resource lookup follows this override; failure is only logged because the
            // L10n language is already applied.
            try { PkgLanguages.PrimaryLanguageOverride = L10n.Current; }
            catch (System.Exception ex) { AppLog.Write("Language override not applied: " + ex.Message); }

            InitializeComponent();

            UnhandledException += OnXamlUnhandledException;
            System.AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            AppLog.Write($"=== app start {PackageInfo.Version} ({(PackageInfo.IsPackaged ? "package" : "installer")}, {L10n.Current}) ===");

            // Controller messages go to the logs page from now on, before any page or connection
            // is created.
            AppController.LogSink = msg => Pages.LogsPage.AddLog(msg);
        }

        private void OnXamlUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            AppLog.WriteException("UNHANDLED (XAML)", e.Exception);
            Pages.LogsPage.AddLog("Unexpected error: " + e.Exception?.Message);
            // Marking the error handled stops XAML from ending the process; it is still written to
            // the log first.
            e.Handled = true; // keep the app alive instead of crashing the process
        }

        private static void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            AppLog.WriteException("UNHANDLED (domain)", e.ExceptionObject as System.Exception);
        }

        private static void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            AppLog.WriteException("UNOBSERVED (task)", e.Exception);
            // Marking it observed keeps an unawaited task failure from escalating past this
            // logging.
            e.SetObserved();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            // A second launch (Start menu, double-click) refocuses the running
            // instance instead of stacking a duplicate window and tray icon.
            if (!SingleInstance.TryClaim(() =>
                _window?.DispatcherQueue.TryEnqueue(() => _window?.ShowFromTray())))
            {
                AppLog.Write("Another copy is running — asked it to come forward; exiting.");
                Exit();
                return;
            }

            // Heal a proxy we pointed at our local core by a previous run that
            // did not get to clean up — before anything new is switched on.
            SystemProxyManager.RepairOnStartup(AppSettings.Current.MixedPort);

            // A self-test run never starts hidden, skips the entitlement and update checks, and
            // returns right after starting the test.
            var selfTest = SelfTest.FromCommandLine(System.Environment.GetCommandLineArgs());
            // Hidden start only when this activation is the login launch.
            bool startHidden = selfTest == null && IsStartupLaunch();
            _window = new MainWindow(startHidden: startHidden);

            if (selfTest != null)
            {
                _window.Activate();
                _ = selfTest.RunAsync(_window);
                return;
            }

            // At login, start in the tray without showing the window.
            if (startHidden) _ = AppController.LoadAsync();
            else _window.Activate();

            EntitlementWatcher.Start();

            _ = CheckForUpdateLaterAsync();
        }

        private static bool IsStartupLaunch()
        {
            // Portable installs have no MSIX activation to report, so the
            // installer marks its own login entries with an explicit argument.
            if (System.Linq.Enumerable.Any(System.Environment.GetCommandLineArgs(),
                    a => a.Equals(AutoStart.Argument, System.StringComparison.OrdinalIgnoreCase)))
                return true;

            // Unpackaged runs have no app-lifecycle activation kind, so only the explicit argument
            // can mark a login launch.
            if (!PackageInfo.IsPackaged) return false;
            try
            {
                // Any failure to read the activation is taken as a normal launch, so the window is
                // shown.
                return AppInstance.GetCurrent().GetActivatedEventArgs().Kind
                       == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.StartupTask;
            }
            catch { return false; }
        }

        private static async System.Threading.Tasks.Task CheckForUpdateLaterAsync()
        {
            // The delay keeps the update check from competing with startup work.
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(20));
            await UpdateChecker.CheckAsync();
        }
    }
}
