using System.Text;

namespace WellaZa.Core;

/// <summary>Very small rolling file logger so a hang or error leaves something behind.</summary>
public static class AppLog
{
    /// <summary>
    /// Cap is 2 MiB (2 * 1024 * 1024 = 2,097,152 bytes); past it the whole file is replaced by a
    /// single marker line, not rotated.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();
    /// <summary>
    /// Null when the data directory can't be resolved; Write then becomes a no-op instead of
    /// throwing.
    /// </summary>
    private static readonly string? LogPath = ResolvePath();

    private static string? ResolvePath()
    {
        try { return AppPaths.File("app.log"); } catch { return null; }
    }

    public static void Write(string message)
    {
        if (LogPath is null) return;
        try
        {
            // The size check, truncate and append must run as one step, or two writers could both
            // truncate or interleave lines.
            lock (Gate)
            {
                // Trim the file in place once it passes the size cap.
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxBytes)
                    File.WriteAllText(LogPath, $"[{Stamp()}] --- log truncated ---{Environment.NewLine}");
                File.AppendAllText(LogPath, $"[{Stamp()}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>The one place an exception becomes text. Keeps the stack trace and the
    /// inner exceptions.</summary>
    public static void WriteException(string context, Exception? ex)
    {
        if (ex is null)
        {
            Write($"{context}: <no exception object>");
            return;
        }
        var sb = new StringBuilder();
        sb.Append(context).Append(": ").Append(ex.GetType().FullName).Append(": ").Append(ex.Message);
        // Walks the full InnerException chain, one "--->" line per level, before the outer stack
        // trace.
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            sb.Append(Environment.NewLine).Append("  ---> ").Append(inner.GetType().FullName).Append(": ").Append(inner.Message);
        if (!string.IsNullOrEmpty(ex.StackTrace))
            sb.Append(Environment.NewLine).Append(ex.StackTrace);
        Write(sb.ToString());
    }

    private static string Stamp() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
}
