using System.Globalization;
using System.Text.Json;

namespace WellaZa.Core;

/// <summary>
/// UI strings from the embedded tables in Strings/*.json (one flat key → text object per
/// language). Lookups fall back to English, then to the key itself, so a missing text shows
/// up as a raw key that SelfTest can find.
/// </summary>
public static class L10n
{
    /// <summary>Supported language codes, English first.</summary>
    public static IReadOnlyList<string> Supported { get; } = ["en", "fa"];

    /// <summary>Each supported language's name in its own script.</summary>
    public static IReadOnlyDictionary<string, string> NativeNames { get; } =
        new Dictionary<string, string> { ["en"] = "English", ["fa"] = "فارسی" };

    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new();

    /// <summary>The applied language code.</summary>
    public static string Current { get; private set; } = "en";

    public static bool IsRightToLeft => CultureInfo.GetCultureInfo(Current).TextInfo.IsRightToLeft;

    /// <summary>A supported code, or "system" for anything else.</summary>
    public static string Normalize(string? code)
    {
        var c = code?.Trim().ToLowerInvariant() ?? "";
        return Supported.Contains(c) ? c : "system";
    }

    /// <summary>Applies a language; "system" or an unknown code takes the OS UI language when it is
    /// supported, else English.</summary>
    public static void Apply(string? code)
    {
        var c = Normalize(code);
        if (c == "system")
        {
            var os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            c = Supported.Contains(os) ? os : "en";
        }
        Current = c;
    }

    public static string T(string key) =>
        Table(Current).TryGetValue(key, out var s) || Table("en").TryGetValue(key, out s) ? s : key;

    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    private static Dictionary<string, string> Table(string code)
    {
        lock (Tables)
        {
            if (Tables.TryGetValue(code, out var table)) return table;
            using var stream = typeof(L10n).Assembly.GetManifestResourceStream($"WellaZa.Strings.{code}.json");
            table = stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
            Tables[code] = table;
            return table;
        }
    }
}
