using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>
/// The server the user picked, remembered per config source (premium, each free variant, each
/// custom profile) in <see cref="AppSettings.NodeChoices"/>. "" means automatic.
/// </summary>
public static class NodeChoice
{
    public const string PremiumKey = "premium";

    public static string FreeKey(int index) => $"free:{index}";

    public static string CustomKey(string id) => $"custom:{id}";

    public static string Get(AppSettings settings, string? sourceKey) =>
        !string.IsNullOrEmpty(sourceKey) && settings.NodeChoices.TryGetValue(sourceKey, out var tag) ? tag : "";

    /// <summary>Saves the choice; "" goes back to automatic.</summary>
    public static void Set(AppSettings settings, string sourceKey, string tag)
    {
        if (tag.Length == 0) settings.NodeChoices.Remove(sourceKey);
        else settings.NodeChoices[sourceKey] = tag;
        settings.Save();
    }

    public static void Forget(AppSettings settings, string sourceKey)
    {
        if (settings.NodeChoices.Remove(sourceKey)) settings.Save();
    }
}
