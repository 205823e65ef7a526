using System.Text.Json;
using WellaZa.Core;
using WellaZa.Services;
using Xunit;
using static WellaZa.Tests.AppFixture;

namespace WellaZa.Tests;

/// <summary>Jobs 5, 6 and 14: built-in and custom profiles, and the update check.</summary>
[Collection(nameof(AppFixture))]
public sealed class ProfileTests
{
    private static ProfileStore Store => ProfileStore.Shared;

    public ProfileTests() => Reset();

    [Fact]
    public async Task FreeProfiles_TitlesListed_IndexPicksTheVariant()
    {
        Assert.Equal(Servers.FreeTitles, await PremiumConfigService.Shared.FetchFreeTitlesAsync());
        var settings = AppSettings.Current;
        try
        {
            settings.FreeProfileIndex = 1;
            Assert.True((await ActiveConfig.ReloadAsync()).Ok);
            Assert.Equal((NodeChoice.FreeKey(1), "MeldaRel Free · Asia", 2), (ActiveConfig.SourceKey, ActiveConfig.SourceName, ActiveConfig.FreeCount));
            settings.FreeProfileIndex = 7;
            Assert.True((await ActiveConfig.ReloadAsync()).Ok);
            Assert.Equal(NodeChoice.FreeKey(1), ActiveConfig.SourceKey);
        }
        finally { settings.FreeProfileIndex = 0; }
    }

    [Fact]
    public void CustomProfiles_SavedByAnEarlierRun_AreLoadedWithTheActiveOne()
    {
        Assert.Equal(SavedProfiles[1].Url, ActiveAtLaunch?.Url);
        Assert.Equal(SavedProfiles.Select(p => p.Id), Store.Items.Select(p => p.Id).Where(id => id.StartsWith("saved-")));
        Assert.DoesNotContain(Store.Items, p => p.Id == "no-url");
    }

    [Fact]
    public async Task CustomProfile_AddedUsedAndReloaded_RecordsTheFetch()
    {
        var body = Servers.Config(2);
        var (profile, error) = Store.Add(Servers.ServeProfile(body));
        Assert.Null(error);
        Assert.Equal("127.0.0.1", profile!.Name);
        Assert.Null(Store.SetActive(profile.Id));

        var (ok, message) = await ActiveConfig.ReloadAsync();
        Assert.True(ok, message);
        Assert.Equal((body, NodeChoice.CustomKey(profile.Id)), (ActiveConfig.Content, ActiveConfig.SourceKey));
        Assert.Equal(body.Length, profile.LastBytes);
        Assert.True(profile.LastUpdatedUtcTicks > 0);

        var saved = JsonSerializer.Deserialize<ProfileStore>(File.ReadAllText(Path.Combine(DataDir, "profiles.json")))!;
        Assert.Equal(profile.Id, saved.ActiveId);
        Assert.Equal(body.Length, saved.Items.Single(p => p.Id == profile.Id).LastBytes);
    }

    [Fact]
    public async Task CustomProfile_BadUrlRefused_MissingOrEmptyFailsWithTheReason()
    {
        Assert.False(ProfileStore.IsSupportedUrl("ftp://example.com/sub"));
        Assert.False(ProfileStore.IsSupportedUrl("not a url"));
        foreach (var (url, reason) in new[]
                 {
                     (Servers.ServeProfile("x").Replace("/profiles/", "/profiles/missing-"), "HTTP 404"),
                     (Servers.ServeProfile(""), "empty body"),
                 })
        {
            Store.SetActive(Store.Add(url).Entry!.Id);
            var (ok, message) = await ActiveConfig.ReloadAsync();
            Assert.False(ok);
            Assert.Contains(reason, message);
            Assert.False(ActiveConfig.HasContent);
        }
    }

    [Fact]
    public async Task CustomProfile_RemovingTheActiveOneClearsItAndItsChoice()
    {
        var profile = Store.Add(Servers.ServeProfile(Servers.Config(1))).Entry!;
        Store.SetActive(profile.Id);
        Assert.True((await ActiveConfig.ReloadAsync()).Ok);
        var key = NodeChoice.CustomKey(profile.Id);
        NodeChoice.Set(AppSettings.Current, key, ConfigLayout.Parse(ActiveConfig.Content).Nodes[0].Tag);

        // What the Profiles page does on Delete.
        Assert.Null(Store.Remove(profile.Id));
        NodeChoice.Forget(AppSettings.Current, key);
        ActiveConfig.Clear();

        Assert.Null(Store.Active);
        Assert.DoesNotContain(Store.Items, p => p.Id == profile.Id);
        Assert.Equal("", NodeChoice.Get(AppSettings.Load(), key));
        Assert.True((await ActiveConfig.ReloadAsync()).Ok);
        Assert.StartsWith("free:", ActiveConfig.SourceKey);
    }

    [Fact]
    public async Task UpdateCheck_FindsOnlyANewerVersionOnTheVendorHost()
    {
        string Manifest(string version, string host) =>
            JsonSerializer.Serialize(new { version, url = $"https://{host}/MeldaRel-setup.exe", notes = new { en = "Fixes" } });
        // A short client timeout, set before the checker's first request, so a slow host is quick to test.
        ((HttpClient)Private(typeof(UpdateChecker), "Http").GetValue(null)!).Timeout = TimeSpan.FromSeconds(1);
        try
        {
            Servers.Manifest = Manifest("99.1.0", "dl.vendor.example");
            var found = await UpdateChecker.CheckAsync();
            Assert.Equal(new UpdateInfo("99.1.0", "https://dl.vendor.example/MeldaRel-setup.exe", "Fixes"), found);
            Assert.Equal(found, UpdateChecker.Available);

            Servers.Manifest = Manifest(PackageInfo.Version, "dl.vendor.example");
            Assert.Null(await UpdateChecker.CheckAsync());
            Servers.Manifest = Manifest("99.2.0", "dl.vendor.example.evil.test");
            Assert.Null(await UpdateChecker.CheckAsync());
            Servers.Manifest = null;
            Assert.Null(await UpdateChecker.CheckAsync());
            // A host slower than the timeout is a skipped check, not an exception.
            Servers.Delay = TimeSpan.FromSeconds(2);
            Assert.Null(await UpdateChecker.CheckAsync());
        }
        finally { Servers.Manifest = null; }
    }
}
