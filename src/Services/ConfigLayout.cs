using System.Text.Json;

namespace WellaZa.Services;

/// <summary>One proxy server of a config.</summary>
public sealed record ConfigNode(string Tag, string Type, string Server, int Port);

/// <summary>
/// What a proxy config offers: its servers (the proxy outbounds, not groups, direct, block or
/// dns) and its groups.
/// </summary>
public sealed class ConfigLayout
{
    private readonly List<(string Tag, string Type)> _groups;

    private ConfigLayout(List<ConfigNode> nodes, List<(string Tag, string Type)> groups)
    {
        Nodes = nodes;
        _groups = groups;
    }

    public static ConfigLayout Empty { get; } = new(new(), new());

    public IReadOnlyList<ConfigNode> Nodes { get; }

    /// <summary>The first group that picks a server by itself (urltest or loadbalance), or null.</summary>
    public string? AutomaticGroup() =>
        _groups.FirstOrDefault(g => g.Type is "urltest" or "loadbalance").Tag;

    /// <summary>Reads the outbounds of a config. Throws <see cref="JsonException"/> on text that is
    /// not a JSON object.</summary>
    public static ConfigLayout Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var nodes = new List<ConfigNode>();
        var groups = new List<(string, string)>();
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new JsonException("The config is not a JSON object.");
        if (!doc.RootElement.TryGetProperty("outbounds", out var outbounds) || outbounds.ValueKind != JsonValueKind.Array)
            return new ConfigLayout(nodes, groups);
        foreach (var o in outbounds.EnumerateArray())
        {
            var tag = Text(o, "tag");
            var type = Text(o, "type").ToLowerInvariant();
            if (tag.Length == 0 || type.Length == 0) continue;
            if (type is "selector" or "urltest" or "loadbalance") groups.Add((tag, type));
            if (type is "selector" or "urltest" or "loadbalance" or "direct" or "block" or "dns") continue;
            var port = o.TryGetProperty("server_port", out var p) && p.TryGetInt32(out var n) ? n : 0;
            nodes.Add(new ConfigNode(tag, type, Text(o, "server"), port));
        }
        return new ConfigLayout(nodes, groups);
    }

    /// <summary><see cref="Empty"/> when the file is missing or unreadable.</summary>
    public static ConfigLayout ReadFile(string path)
    {
        try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : Empty; }
        catch { return Empty; }
    }

    private static string Text(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
