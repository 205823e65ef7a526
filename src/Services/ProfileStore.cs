using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using WellaZa.Core;

namespace WellaZa.Services;

/// <summary>Per-user custom subscription profile: one URL, auto-updated on every
/// run. Persisted to profiles.json in the app's data folder.</summary>
public sealed class ProfileStore
{
    /// <summary>The one HTTP client for profile downloads.</summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// One client reused for every download, so repeated fetches share its connection pool instead
    /// of opening new sockets.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler { AllowAutoRedirect = true };
        // Thirty seconds caps a whole request; hitting it surfaces as TaskCanceledException from
        // DownloadAsync.
        var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "MeldaRel/2.0");
        return c;
    }

    private static readonly string StoreDir = AppPaths.DataDir;
    private static readonly string StorePath = Path.Combine(StoreDir, "profiles.json");
    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    /// <summary>The process-wide store, shared by every page that reads or
    /// edits profiles.</summary>
    public static ProfileStore Shared { get; } = Load();

    /// <summary>
    /// Public setters let System.Text.Json fill Items and ActiveId when Load deserializes the whole
    /// store.
    /// </summary>
    public List<CustomProfile> Items { get; set; } = new();
    public string? ActiveId { get; set; }

    /// <summary>
    /// Derived from ActiveId, so it is kept out of profiles.json; an id with no matching item reads
    /// as null.
    /// </summary>
    [JsonIgnore]
    public CustomProfile? Active => ActiveId is null
        ? null
        : Items.FirstOrDefault(p => p.Id == ActiveId);

    /// <summary>Why this session's changes can't survive a restart (null =
    /// healthy), set by loading and by every save.</summary>
    [JsonIgnore]
    public string? StorageError { get; private set; }

    /// <summary>Adds a new profile and returns it together with the
    /// persistence error, if any.</summary>
    public (CustomProfile? Entry, string? Error) Add(string url, string? name = null)
    {
        // Id is a 32-character hex Guid without dashes; a blank name falls back to the URL host.
        var p = new CustomProfile
        {
            Id = Guid.NewGuid().ToString("N"),
            Url = url.Trim(),
            Name = string.IsNullOrWhiteSpace(name) ? NameFromUrl(url) : name.Trim(),
        };
        Items.Add(p);
        return (p, Save());
    }

    /// <summary>Removing the active custom clears the active id (leaving the
    /// dangling id behind would silently re-activate it for the user).</summary>
    public string? Remove(string id)
    {
        // RemoveAll removes every profile with this id, and an unknown id removes nothing, though
        // the store is still saved.
        Items.RemoveAll(p => p.Id == id);
        if (ActiveId == id) ActiveId = null;
        return Save();
    }

    /// <summary>Marks a custom as active; an unknown id clears the active
    /// profile. Returns the persistence error, if any (see
    /// <see cref="StorageError"/>).</summary>
    public string? SetActive(string? id)
    {
        // An id that no item carries is stored as null, so ActiveId never points at a missing
        // profile after this call.
        ActiveId = id is not null && Items.Any(p => p.Id == id) ? id : null;
        return Save();
    }

    /// <summary>Records a successful fetch (timestamps are UTC wall clock).
    /// Returns the persistence error, if any (see <see cref="StorageError"/>).</summary>
    public string? RecordFetch(CustomProfile profile, int bytes)
    {
        // Ticks are recorded even when the save below fails, so the in-memory entry can run ahead
        // of the file.
        profile.LastUpdatedUtcTicks = DateTime.UtcNow.Ticks;
        profile.LastBytes = bytes;
        return Save();
    }

    /// <summary>GETs a profile URL and returns its body. Throws
    /// <see cref="HttpRequestException"/> on a non-2xx status,
    /// <see cref="InvalidOperationException"/> on an empty body,
    /// <see cref="TaskCanceledException"/> on timeout.</summary>
    public static async Task<string> DownloadAsync(string url,
                                                   CancellationToken ct = default)
    {
        // The response is disposed before returning, after the body has been read into a string.
        using var resp = await Http.GetAsync(url, ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"HTTP {(int)resp.StatusCode} from {SafeHost(url)}");

        var body = await resp.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(body))
            throw new InvalidOperationException(
                SafeHost(url) + " returned an empty body");
        return body;
    }

    /// <summary>
    /// Only absolute http or https URLs pass; surrounding whitespace is ignored, as Add also trims
    /// it.
    /// </summary>
    public static bool IsSupportedUrl(string? input) =>
        Uri.TryCreate(input?.Trim(), UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    private static string NameFromUrl(string url)
    {
        // Uri throws on a relative or malformed URL, which gives the localized default name
        // instead.
        try { return new Uri(url.Trim()).Host; }
        catch { return L10n.T("Profiles_CustomDefaultName"); }
    }

    /// <summary>Host only — the full URL can carry a token and shouldn't land
    /// in support-pasted exception text.</summary>
    private static string SafeHost(string url)
    {
        // A URL that doesn't parse is returned whole.
        try { return new Uri(url).Host; }
        catch { return url; }
    }

    private static ProfileStore Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var loaded = JsonSerializer.Deserialize<ProfileStore>(File.ReadAllText(StorePath), Json);
                if (loaded is null)
                    // "null" can clobber the file on the next save: never silently.
                    return new ProfileStore { StorageError = L10n.F("Profiles_NotReadable", StorePath) };
                // Entries without an id or URL are dropped on load.
                loaded.Items.RemoveAll(p => string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Url));
                // An ActiveId left pointing at a dropped entry is cleared here.
                if (loaded.ActiveId is not null && loaded.Items.All(p => p.Id != loaded.ActiveId))
                    loaded.ActiveId = null;
                return loaded;
            }
        }
        catch (Exception ex)
        {
            // A read or parse failure yields an empty store with StorageError set, not a crash at
            // first use of Shared.
            return new ProfileStore { StorageError = L10n.F("Profiles_ReadFailed", StorePath, Reason(ex)) };
        }
        // No file yet is a normal first run: empty store, no error.
        return new ProfileStore();
    }

    /// <summary>Persists; returns the failure reason (null = success) and sets
    /// <see cref="StorageError"/> to match.</summary>
    public string? Save() => StorageError = WriteStore();

    private string? WriteStore()
    {
        try
        {
            Directory.CreateDirectory(StoreDir);
            // Writing to a sibling temp file keeps it on the same volume, so the move below is a
            // rename.
            var temp = StorePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            // Atomic: readers never see a half-written profiles.json.
            File.Move(temp, StorePath, overwrite: true);
            return null;
        }
        catch (Exception ex)
        {
            return L10n.F("Profiles_SaveFailed", StorePath, Reason(ex));
        }
    }

    /// <summary>The exception text alone: the surfaces wrap it with the path
    /// and failure class.</summary>
    private static string Reason(Exception ex) => ex.Message.TrimEnd('.', ' ');
}
