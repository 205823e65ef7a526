/*
 * Runs a scripted UI check against a live MainWindow: it visits each navigation tag in turn and
 * waits a fixed time. It then checks that the frame holds the expected page class and scans the
 * page and the window's visual tree for text shaped like a resource key. Each page is rendered to
 * a PNG. Check and Line add to one shared report and failure counter, and RunAsync writes the
 * report and exits the app when done. FromCommandLine must build the instance first, and RunAsync
 * needs a window that already exists.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using WellaZa.Core;

namespace WellaZa
{
    // `--self-test <dir>` (with optional `--size WxH` and `--lang xx`) walks every page.
    // It fails on any text still holding a resource key, and leaves a screenshot per page
    // plus a result file for the run.
    public sealed class SelfTest
    {
        /// <summary>
        /// Absolute path, because FromCommandLine resolves a relative argument against the current
        /// directory.
        /// </summary>
        private readonly string _outDir;
        /// <summary>
        /// Counts only failed checks; zero at the end means the run passes.
        /// </summary>
        private int _failures;
        private readonly StringBuilder _report = new StringBuilder();

        /// <summary>
        /// Sets both the visiting order and the tag in each screenshot name; each tag must also
        /// appear in the switch inside RunAsync.
        /// </summary>
        private static readonly string[] Pages = { "home", "proxies", "profiles", "logs", "settings" };

        // Resource keys look like "Settings_ProxyListenPort"; plain sentences do not match.
        private static readonly Regex RawKey = new Regex(@"^[A-Z][A-Za-z0-9]+_[A-Za-z0-9_]+$");

        private SelfTest(string outDir) => _outDir = outDir;

        // `--size WxH` lets one box be driven at several resolutions.
        public static (int Width, int Height)? SizeOverride(string[] args)
        {
            // "--size 1280x720" splits into "1280" and "720" and gives (1280, 720); "1280x" or
            // "big" gives null, so the window keeps its own size.
            int i = Array.FindIndex(args, a => a.Equals("--size", StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= args.Length) return null;
            var parts = args[i + 1].Split('x', 'X');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var w) || !int.TryParse(parts[1], out var h)) return null;
            return (w, h);
        }
        public static string? LanguageOverride(string[] args)
        {
            int i = Array.FindIndex(args, a => a.Equals("--lang", StringComparison.OrdinalIgnoreCase));
            // The value after the flag is returned unchecked; a trailing "--lang" with nothing
            // after it gives null.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        public static SelfTest? FromCommandLine(string[] args)
        {
            int i = Array.FindIndex(args, a => a.Equals("--self-test", StringComparison.OrdinalIgnoreCase));
            // Returns null when the flag is missing or is the last argument, so the caller can
            // start normally.
            return i >= 0 && i + 1 < args.Length ? new SelfTest(Path.GetFullPath(args[i + 1])) : null;
        }

        public async Task RunAsync(MainWindow window)
        {
            Directory.CreateDirectory(_outDir);
            // Reads the process arguments directly instead of taking them from the caller.
            if (SizeOverride(Environment.GetCommandLineArgs()) is var (w, h))
                window.AppWindow.ResizeClient(new Windows.Graphics.SizeInt32(w, h));
            Line($"version {PackageInfo.Version}, language {L10n.Current}, rtl {L10n.IsRightToLeft}, packaged {PackageInfo.IsPackaged}");
            try
            {
                await Task.Delay(2500);                     // let the window finish loading
                foreach (var tag in Pages)
                {
                    MainWindow.NavigateTo(tag);
                    // Each page is inspected after a fixed 1.8 s pause, not in response to a
                    // navigation event.
                    await Task.Delay(1800);
                    FrameworkElement? page = window.Frame.Content as FrameworkElement;
                    string kind = page?.GetType().Name ?? "null";
                    // Any tag not listed, including "settings", falls to SettingsPage.
                    string expected = tag switch
                    {
                        "home" => "HomePage",
                        "proxies" => "ProxiesPage",
                        "profiles" => "ProfilesPage",
                        "logs" => "LogsPage",
                        _ => "SettingsPage",
                    };
                    Check(kind == expected,
                          $"{tag}: page is {kind}");
                    if (page is not null)
                    {
                        var raw = new List<string>();
                        CollectRawKeys(page, raw);
                        // The window content contains the frame, so a key on the page can be found
                        // twice; Distinct only shortens the message, and any hit fails the check.
                        CollectRawKeys(window.Content, raw);   // the window's own chrome included
                        Check(raw.Count == 0, $"{tag}: untranslated keys [{string.Join(", ", raw.Distinct())}]");
                        // Produces files such as "<language>-home.png" in the output directory.
                        if (window.Content is UIElement root)
                            await RenderAsync(root, Path.Combine(_outDir, $"{L10n.Current}-{tag}.png"));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop early, but the report is still written below and the
                // app still exits.
                Check(false, $"exception {ex.GetType().Name}: {ex.Message}");
            }
            Line(_failures == 0 ? "RESULT PASS" : $"RESULT FAIL ({_failures})");
            await File.WriteAllTextAsync(Path.Combine(_outDir, $"result-{L10n.Current}.txt"), _report.ToString());
            // Exits whatever the result, so the process ends after one run.
            Application.Current.Exit();
        }

        private void Check(bool ok, string what)
        {
            // A failed check raises the count used for the final RESULT line.
            if (!ok) _failures++;
            Line((ok ? "ok  " : "FAIL") + " " + what);
        }
        private void Line(string s) => _report.AppendLine(s);

        // Every explicitly assigned piece of text reachable in the tree --- text-block
        // content, content-control body, header, placeholder, navigation item --- is
        // checked for a leaked key.
        private static void CollectRawKeys(DependencyObject node, List<string> found)
        {
            if (node is null) return;
            // The first matching arm wins; a ContentControl counts only when its content is a
            // plain string, not a nested element.
            string? text = node switch
            {
                TextBlock t   => t.Text,
                ContentControl c when c.Content is string s => s,
                TextBox tb    => tb.Header as string,
                ToggleSwitch ts => ts.Header as string,
                ComboBox cb   => cb.Header as string,
                NavigationViewItem nvi => nvi.Content as string,
                _ => null,
            };
            // Trimming first makes " Home_Title " match; a phrase with spaces, such as "Save
            // changes", never matches.
            if (!string.IsNullOrEmpty(text) && RawKey.IsMatch(text.Trim()))
                found.Add(text.Trim());
            // A text box's placeholder is checked as well as its header.
            if (node is TextBox box && !string.IsNullOrEmpty(box.PlaceholderText) && RawKey.IsMatch(box.PlaceholderText.Trim()))
                found.Add(box.PlaceholderText.Trim());
            // Only children present in the visual tree are walked, so templates that have not been
            // realized are not scanned.
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++) CollectRawKeys(VisualTreeHelper.GetChild(node, i), found);
        }

        // Captures the XAML tree rather than the desktop, so it works regardless of
        // where the window is on screen.
        private static async Task RenderAsync(UIElement element, string path)
        {
            var bitmap = new RenderTargetBitmap();
            // Draws the element's visual tree offscreen into the bitmap.
            await bitmap.RenderAsync(element);
            var pixels = await bitmap.GetPixelsAsync();
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // Pixels from RenderTargetBitmap arrive as premultiplied BGRA; the PNG is tagged at 96
            // DPI.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
            await encoder.FlushAsync();
            // The encoder leaves the position at the end, so the read would return nothing without
            // this rewind.
            stream.Seek(0);
            var bytes = new byte[stream.Size];
            await stream.ReadAsync(bytes.AsBuffer(), (uint)stream.Size, Windows.Storage.Streams.InputStreamOptions.None);
            await File.WriteAllBytesAsync(path, bytes);
        }
    }
}
