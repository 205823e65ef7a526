/*
 * Keeps a capped, shared in-memory log buffer and shows it in a text panel that can be paused,
 * filtered, cleared, copied or saved. AddLog writes each message through AppLog, stamps it with
 * the time, appends it under a lock and queues a redraw on the page's dispatcher.
 * RefreshLogDisplay rebuilds the whole panel text from the buffer whenever a log entry, filter or
 * button changes it. Copy and save always take the full buffer, whatever filter is set.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;

namespace WellaZa.Pages;

public sealed partial class LogsPage : Page
{
    /// <summary>
    /// In-memory ring of formatted lines, capped so a chatty toggle can't
    /// grow the UI buffer unbounded. newest at the end.
    /// </summary>
    private static readonly List<string> _logs = new();
    /// <summary>
    /// Holds the most recently constructed page, which is what AddLog uses to reach the UI.
    /// </summary>
    private static LogsPage? _instance;
    private bool _paused;

    /// <summary>
    /// The text box and the level combo both write this one field, so whichever changed last
    /// decides the filter.
    /// </summary>
    private string _filter = "";

    public LogsPage()
    {
        InitializeComponent();
        _instance = this;
        RefreshLogDisplay();
    }

    /// <summary>
    /// Add a log entry from anywhere: also goes to app.log via AppLog,
    /// so the saved file holds the same stream as the panel.
    /// </summary>
    public static void AddLog(string message)
    {
        Core.AppLog.Write(message);
        var formatted = $"[{DateTime.Now:HH:mm:ss}] {message}";

        lock (_logs)
        {
            _logs.Add(formatted);
            // With 500 lines held, the 501st entry drops the oldest, so the count stays at 500.
            if (_logs.Count > 500)
            {
                _logs.RemoveAt(0);
            }
        }

        // Update UI if instance exists
        if (_instance != null && !_instance._paused)
        {
            // The redraw is queued onto the page's dispatcher because AddLog may run off the UI
            // thread. While paused, entries still collect and show up when the page resumes.
            _instance.DispatcherQueue.TryEnqueue(() => _instance.RefreshLogDisplay());
        }
    }

    private void RefreshLogDisplay()
    {
        if (LogOutput == null)
        {
            return;
        }

        lock (_logs)
        {
            // Matching is a case-insensitive substring test, and an empty filter shows everything.
            var filtered = string.IsNullOrEmpty(_filter)
                ? _logs
                : _logs.Where(l => l.Contains(_filter, StringComparison.OrdinalIgnoreCase)).ToList();

            // The join runs inside the lock so another thread can't change the list while it is
            // being read.
            LogOutput.Text = string.Join("\n", filtered);
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        lock (_logs)
        {
            _logs.Clear();
        }
        RefreshLogDisplay();
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        _paused = !_paused;
        // Glyph: Play when paused (click to resume), Pause when live.
        PauseIcon.Glyph = _paused ? "\uE768" : "\uE769";

        if (!_paused)
        {
            RefreshLogDisplay();
        }
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filter = FilterBox.Text;
        RefreshLogDisplay();
    }

    private void LevelFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LevelFilter.SelectedItem is ComboBoxItem selected)
        {
            var tag = selected.Tag as string ?? "";
            // A tag such as "Warn" becomes "[Warn]", so only lines that contain that bracketed
            // text are shown.
            _filter = tag.Length == 0 ? "" : "[" + tag + "]";
            RefreshLogDisplay();
        }
    }

    /// <summary>
    /// Joins with the platform newline instead of the panel's "\n".
    /// </summary>
    private static string Snapshot()
    {
        lock (_logs) { return string.Join(Environment.NewLine, _logs); }
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        var pkg = new DataPackage();
        pkg.SetText(Snapshot());
        Clipboard.SetContent(pkg);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            var path = Path.Combine(
                downloads, $"MeldaRel-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

            var file = "";
            // A missing or unreadable app.log leaves its section empty instead of failing the
            // save.
            try { file = File.ReadAllText(Core.AppPaths.File("app.log")); } catch { }
            await File.WriteAllTextAsync(path,
                $"MeldaRel {Core.PackageInfo.Version}{Environment.NewLine}{Snapshot()}" +
                $"{Environment.NewLine}{Environment.NewLine}--- app.log ---{Environment.NewLine}" +
                file);
            // This confirmation is logged after the write, so it is not in the saved file.
            AddLog(Core.L10n.F("Logs_Saved", path));
        }
        catch (Exception ex)
        {
            AddLog(Core.L10n.F("Logs_SaveFailed", ex.Message));
        }
    }
}
