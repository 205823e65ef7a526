using System.Net.Http.Headers;
using System.Text.Json;
using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>One free variant: its config, its position in the list (clamped) and the list's size.</summary>
public sealed record FreeConfig(string Body, int Index, string Title, int Count);

/// <summary>
/// Downloads the built-in configs from the vendor API: the premium config (signed-in accounts
/// with an active subscription) and the free variants. Failures throw with a readable message.
/// </summary>
public sealed class PremiumConfigService
{
    private const string BaseUrl = "https://api.vendor.example";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static PremiumConfigService Shared { get; } = new();

    public async Task<string> FetchPremiumConfigAsync(CancellationToken ct = default)
    {
        var token = await AccountService.Shared.GetIdTokenAsync()
                    ?? throw new InvalidOperationException(L10n.T("Account_SessionExpired"));
        using var data = await GetDataAsync("/configs/premium?app=meldarel", token, ct);
        return ConfigText(data.RootElement.GetProperty("config"));
    }

    public async Task<IReadOnlyList<string>> FetchFreeTitlesAsync(CancellationToken ct = default)
    {
        using var data = await GetDataAsync("/configs/free?app=meldarel", null, ct);
        return data.RootElement.GetProperty("profiles").EnumerateArray()
            .Select(p => p.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "").ToList();
    }

    /// <summary>The free variant at <paramref name="index"/>, clamped into the list.</summary>
    public async Task<FreeConfig> FetchFreeConfigAsync(int index, CancellationToken ct = default)
    {
        using var data = await GetDataAsync("/configs/free?app=meldarel", null, ct);
        var profiles = data.RootElement.GetProperty("profiles");
        var count = profiles.GetArrayLength();
        if (count == 0) throw new InvalidOperationException(L10n.T("Config_NoFreeProfiles"));
        var i = Math.Clamp(index, 0, count - 1);
        var p = profiles[i];
        var title = p.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
        return new FreeConfig(ConfigText(p.GetProperty("config")), i, title, count);
    }

    /// <summary>A config arrives as a JSON object or as a string holding one.</summary>
    private static string ConfigText(JsonElement config) =>
        config.ValueKind == JsonValueKind.String ? config.GetString() ?? "" : config.GetRawText();

    /// <summary>GETs a path and returns the envelope's data; a refusal throws with the server's
    /// message.</summary>
    private static async Task<JsonDocument> GetDataAsync(string path, string? bearer, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var resp = await Http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!AccountService.ParseEnvelopeSuccess(body))
            throw new InvalidOperationException(AccountService.ParseEnvelopeMessage(body, $"HTTP {(int)resp.StatusCode}"));
        using var doc = JsonDocument.Parse(body);
        return JsonDocument.Parse(doc.RootElement.GetProperty("data").GetRawText());
    }
}
