namespace WellaZa.Services;

/// <summary>One user-added subscription URL, as stored in profiles.json.</summary>
public sealed class CustomProfile
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>UTC ticks of the last successful download; 0 = never.</summary>
    public long LastUpdatedUtcTicks { get; set; }
    /// <summary>Size in characters of the last download.</summary>
    public int LastBytes { get; set; }
}
