using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace WellaZa.Core;

/// <summary>A selector proxy group from the Clash API, with its current and full member list.</summary>
public sealed record ClashSelector(string Name, string Now, IReadOnlyList<string> Members);

/// <summary>
/// Client for the local Clash-compatible API at <c>127.0.0.1:{port}</c>. Every request carries
/// the bearer secret when one is set.
/// </summary>
public sealed class ClashApiClient
{
    /// <summary>
    /// UseProxy is off so calls to the local API never route through a system proxy, which may be
    /// this app's own proxy.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false })
    {
        Timeout = TimeSpan.FromSeconds(5),
    };

    // The delay endpoint waits for the proxy's own test, so it gets a longer timeout.
    private static readonly HttpClient DelayHttp = new(new HttpClientHandler { UseProxy = false })
    {
        // Must exceed the timeoutMs passed to the delay endpoint (5000 by default), or the client
        // gives up before the core answers.
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly string _baseUrl;
    private readonly string _secret;

    public ClashApiClient(int port, string secret)
    {
        _baseUrl = $"http://127.0.0.1:{port}";
        _secret = secret;
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var msg = new HttpRequestMessage(method, _baseUrl + path);
        // Without a secret no Authorization header is sent at all.
        if (!string.IsNullOrEmpty(_secret))
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secret);
        return msg;
    }

    /// <summary>
    /// The selector groups (<c>type == "Selector"</c> in <c>/proxies</c>) with their current
    /// and full member list. Empty on any failure.
    /// </summary>
    public async Task<IReadOnlyList<ClashSelector>> GetSelectorsAsync(CancellationToken ct = default)
    {
        var body = await GetAsync("/proxies", ct);
        if (body == null) return Array.Empty<ClashSelector>();
        var list = new List<ClashSelector>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("proxies", out var proxies) ||
                proxies.ValueKind != JsonValueKind.Object) return list;
            // Non-object entries, entries whose type isn't "Selector" (any case), and entries
            // without an "all" array are skipped, not treated as errors.
            foreach (var p in proxies.EnumerateObject())
            {
                var v = p.Value;
                if (v.ValueKind != JsonValueKind.Object) continue;
                if (!v.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String ||
                    !string.Equals(t.GetString(), "Selector", StringComparison.OrdinalIgnoreCase)) continue;
                if (!v.TryGetProperty("all", out var all) || all.ValueKind != JsonValueKind.Array) continue;
                var members = new List<string>();
                foreach (var m in all.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.String) { var s = m.GetString(); if (!string.IsNullOrEmpty(s)) members.Add(s); }
                // A missing or non-string "now" becomes "".
                var now = v.TryGetProperty("now", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                list.Add(new ClashSelector(p.Name, now, members));
            }
        }
        catch (JsonException) { return Array.Empty<ClashSelector>(); }
        return list;
    }

    /// <summary>Selects a member within a selector group. Returns true on success.</summary>
    public async Task<bool> SelectAsync(string group, string node, CancellationToken ct = default)
    {
        try
        {
            // Group names are escaped because they can contain spaces or slashes.
            using var req = Request(HttpMethod.Put, "/proxies/" + Uri.EscapeDataString(group));
            req.Content = new StringContent(JsonSerializer.Serialize(new { name = node }), Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>Round-trip delay in milliseconds for a proxy/group, or null on failure.</summary>
    public async Task<int?> GetDelayAsync(string proxy, string testUrl, int timeoutMs = 5000, CancellationToken ct = default)
    {
        try
        {
            // Both the proxy name and the test URL are escaped; the URL holds ':', '/' and '?'
            // that would otherwise break the query.
            var path = $"/proxies/{Uri.EscapeDataString(proxy)}/delay?timeout={timeoutMs}&url={Uri.EscapeDataString(testUrl)}";
            using var req = Request(HttpMethod.Get, path);
            using var resp = await DelayHttp.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return ParseDelay(body);
        }
        catch { return null; }
    }

    /// <summary>Extracts a positive integer delay (milliseconds) from a Clash delay response
    /// body (`{"delay":123}`), or null.</summary>
    public static int? ParseDelay(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // Zero, negative, non-integer or out-of-range delays all count as failure, so
            // {"delay":0} gives null.
            if (doc.RootElement.TryGetProperty("delay", out var d) && d.TryGetInt32(out var i) && i > 0) return i;
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Total bytes sent/received (`uploadTotal`/`downloadTotal` of `/connections`), or null on
    /// failure. A missing counter reads as 0.
    /// </summary>
    public async Task<(long up, long down)?> GetTrafficTotalsAsync(CancellationToken ct = default)
    {
        var body = await GetAsync("/connections", ct);
        if (body == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A counter that is missing or not an int64 reads as 0 instead of failing the whole
            // result.
            long up = root.TryGetProperty("uploadTotal", out var u) && u.TryGetInt64(out var uv) ? uv : 0;
            long down = root.TryGetProperty("downloadTotal", out var d) && d.TryGetInt64(out var dv) ? dv : 0;
            return (up, down);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Closes all active connections (DELETE <c>/connections</c>). Returns true on success.</summary>
    public async Task<bool> ResetConnectionsAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = Request(HttpMethod.Delete, "/connections");
            using var resp = await Http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null for transport errors, timeouts, cancellation and non-2xx statuses alike.
    /// </summary>
    private async Task<string?> GetAsync(string path, CancellationToken ct)
    {
        try
        {
            using var req = Request(HttpMethod.Get, path);
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync(ct);
        }
        catch { return null; }
    }
}
