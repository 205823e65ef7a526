/*
 * Lets the user choose between the built-in free or premium configuration and subscription URLs
 * they add, and refresh any of them. Each render reads ProfileStore and ActiveConfig. Handlers
 * change the store first, then re-render, then usually reload the active config through
 * ActiveConfig.ReloadAsync. Network work is serialized by one _busy flag, which TryBeginWork sets
 * and each caller clears in a finally block. Free titles are fetched once, after a non-empty
 * result, to fill the chooser, and _fillingChooser keeps that fill from counting as a user
 * selection.
 */
using WellaZa.Core;
using WellaZa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace WellaZa.Pages;

// Built-in, custom, and premium subscriptions.
public sealed partial class ProfilesPage : Page
{
    /// <summary>
    /// Reads AppController.Vpn on every access instead of caching it in a field.
    /// </summary>
    private static VpnService Vpn => AppController.Vpn;

    private readonly ProfileStore _store = ProfileStore.Shared;
    /// <summary>
    /// True while a reload or download is running. Only TryBeginWork sets it, and each caller that
    /// got true back clears it in its finally block.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Raised while the chooser is being repopulated, so the resulting SelectionChanged events
    /// neither save settings nor trigger a reload.
    /// </summary>
    private bool _fillingChooser;
    /// <summary>
    /// Set only after a fetch returns at least one title, so a failed or empty fetch is retried on
    /// the next Loaded.
    /// </summary>
    private bool _freeTitlesLoaded;

    public ProfilesPage()
    {
        InitializeComponent();
        // Loaded can fire again when the page is shown again, so the render runs each time, while
        // the title fetch returns early once it has succeeded.
        Loaded += (_, _) =>
        {
            RenderProfiles();
            _ = LoadFreeTitlesAsync();
        };
    }

    private void RenderProfiles()
    {
        var active = _store.Active;
        // Either source counts as premium, so the page shows premium when only the subscription
        // service reports it.
        var premium = ActiveConfig.IsPremium || SubscriptionService.Shared.IsPremium;

        // Premium wins. Otherwise, with the built-in profile active and a non-empty SourceName,
        // that name is shown, and anything else shows the free title.
        ProfileTitleText.Text = premium
            ? "MeldaRel Premium"
            : (active == null && ActiveConfig.SourceName.Length > 0 && !ActiveConfig.IsPremium)
                ? ActiveConfig.SourceName
                : "MeldaRel Free";
        ProfileSourceText.Text = premium ? L10n.T("Profiles_PremiumSource") : L10n.T("Profiles_FreeSource");
        SubStatusText.Text = premium ? L10n.T("Tier_Premium") : L10n.T("Tier_Free");

        BuiltInActiveText.Text = active == null ? L10n.T("Profiles_InUse") : L10n.T("Profiles_NotInUse");
        UseBuiltInButton.Visibility = active == null ? Visibility.Collapsed : Visibility.Visible;
        // Refreshing from here is enabled only when no custom profile is active.
        RefreshProfileButton.IsEnabled = active == null;
        // With one or no titles there is nothing to pick, so the chooser stays hidden, and it is
        // always hidden for premium.
        FreeChooser.Visibility = !premium && FreeChooser.Items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // Clearing the source first, then assigning a new copy, makes the list rebuild from the
        // store's current items.
        CustomProfileList.ItemsSource = null;
        CustomProfileList.ItemsSource = _store.Items.ToList();

        var storageError = _store.StorageError;
        // A null StorageError closes the bar, and any message opens it.
        StorageInfoBar.Message = storageError ?? string.Empty;
        StorageInfoBar.IsOpen = storageError != null;
    }

    private async Task LoadFreeTitlesAsync()
    {
        if (_freeTitlesLoaded) return;
        IReadOnlyList<string> titles;
        // Any fetch failure is swallowed and leaves the chooser unchanged.
        try { titles = await PremiumConfigService.Shared.FetchFreeTitlesAsync(); }
        catch { return; }
        if (titles.Count == 0) return;

        _freeTitlesLoaded = true;
        _fillingChooser = true;
        try
        {
            FreeChooser.Items.Clear();
            for (var i = 0; i < titles.Count; i++)
                FreeChooser.Items.Add(new ComboBoxItem { Content = ActiveConfig.FreeName(i, titles[i]), Tag = i });
            // The stored index is clamped to the titles now offered. For example, a saved 5 with
            // three titles selects 2, and a negative value selects 0.
            FreeChooser.SelectedIndex = Math.Clamp(AppSettings.Current.FreeProfileIndex, 0, titles.Count - 1);
        }
        finally { _fillingChooser = false; }
        // Renders again so the chooser's visibility reflects the new item count.
        RenderProfiles();
    }

    private async void FreeChooser_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Each item's Tag is its position in the fetched title list.
        if (_fillingChooser || FreeChooser.SelectedItem is not ComboBoxItem { Tag: int index }) return;

        var settings = AppSettings.Current;
        // Reselecting the saved index does nothing, so no reload happens.
        if (settings.FreeProfileIndex == index) return;
        settings.FreeProfileIndex = index;
        settings.Save();

        // A live or pending connection is not reloaded here; the user is only told. Otherwise a
        // reload runs only when the built-in, non-premium config is the active one.
        if (Vpn.Status is ConnectionStatus.Connected or ConnectionStatus.Connecting)
            ShowInfo(L10n.T("Profiles_FreeChangedReconnect"), InfoBarSeverity.Informational);
        else if (_store.Active == null && !ActiveConfig.IsPremium)
            await ReloadActiveAsync(L10n.T("Profiles_FreeChanged"));
    }

    private void ShowInfo(string message, InfoBarSeverity severity)
    {
        ProfileInfoBar.Message = message;
        ProfileInfoBar.Severity = severity;
        ProfileInfoBar.IsOpen = true;
    }

    private async void AddProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var box = new TextBox { PlaceholderText = L10n.T("Profiles_AddPlaceholder"), AcceptsReturn = false, Width = 400 };
        var dialog = new ContentDialog
        {
            Title = L10n.T("Profiles_Add"),
            Content = box,
            PrimaryButtonText = L10n.T("Common_Add"),
            CloseButtonText = L10n.T("Common_Cancel"),
            FlowDirection = L10n.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        var url = box.Text?.Trim() ?? "";
        // Input is trimmed first, so a URL surrounded by spaces is still accepted.
        if (!ProfileStore.IsSupportedUrl(url))
        {
            ShowInfo(L10n.T("Profiles_BadUrl"), InfoBarSeverity.Warning);
            return;
        }

        var (profile, storageError) = _store.Add(url);
        // SetActive runs only when Add reported no storage error. Either error picks the alternate
        // message, but the reload below runs in both cases.
        var switchError = storageError ?? _store.SetActive(profile.Id);
        RenderProfiles();
        await ReloadActiveAsync(switchError == null
            ? L10n.F("Profiles_Added", profile.Name)
            : L10n.F("Profiles_AddedSessionOnly", profile.Name));
    }

    private async void UseCustomProfile_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the profile id.
        if (sender is not FrameworkElement { Tag: string id }) return;
        var switchError = _store.SetActive(id);
        RenderProfiles();
        await ReloadActiveAsync(switchError == null
            ? L10n.T("Profiles_Switched")
            : L10n.T("Profiles_SwitchedSessionOnly"));
    }

    private async void UseBuiltInButton_Click(object sender, RoutedEventArgs e)
    {
        // Passing null selects the built-in profile.
        var switchError = _store.SetActive(null);
        RenderProfiles();
        await ReloadActiveAsync(switchError == null
            ? L10n.T("Profiles_SwitchedBuiltIn")
            : L10n.T("Profiles_SwitchedBuiltInSessionOnly"));
    }

    private void DeleteCustomProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        // Captured before Remove, because the store's active id may no longer match the id once
        // the profile is gone.
        var deletingActive = _store.ActiveId == id;
        var deleteError = _store.Remove(id);
        NodeChoice.Forget(AppSettings.Current, NodeChoice.CustomKey(id));   // The pin dies with it.
        RenderProfiles();

        // Removing the active custom profile leaves the engine running on a vanished file —
        // a later setting change or crash-resume would use a config the drawer no longer shows.
        if (deleteError != null)
        {
            // The active config is cleared even when deletion failed to persist.
            if (deletingActive) ActiveConfig.Clear();
            ShowInfo(L10n.F("Profiles_RemovedSessionOnly", deleteError), InfoBarSeverity.Error);
        }
        else if (deletingActive)
        {
            ActiveConfig.Clear();
            ShowInfo(L10n.T("Profiles_RemovedActive"), InfoBarSeverity.Informational);
        }
        else ShowInfo(L10n.T("Profiles_Removed"), InfoBarSeverity.Informational);
    }

    private async void RefreshProfile_Click(object sender, RoutedEventArgs e)
    {
        await ReloadActiveAsync(L10n.T("Profiles_Refreshed"));
    }

    private async void RefreshCustomProfile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string id }) return;
        var profile = _store.Items.FirstOrDefault(p => p.Id == id);
        if (profile == null) return;

        if (id == _store.ActiveId)
        {
            // The active one goes through the engine, so it keeps using the old copy if the download fails.
            await ReloadActiveAsync(L10n.F("Profiles_RefreshedName", profile.Name));
            return;
        }

        // A non-active profile is downloaded without the engine, and only the content length is
        // handed to RecordFetch.
        if (!TryBeginWork()) return;
        try
        {
            ShowInfo(L10n.F("Profiles_Refreshing", profile.Name), InfoBarSeverity.Informational);
            var contents = await ProfileStore.DownloadAsync(profile.Url);
            var storageError = _store.RecordFetch(profile, contents.Length);
            RenderProfiles();
            ShowInfo(storageError == null
                ? L10n.F("Profiles_RefreshedName", profile.Name)
                : L10n.F("Profiles_RefreshedName", profile.Name) + " — " + storageError,
                storageError == null ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        catch (Exception ex)
        {
            // The failure message includes the profile name and the exception text, and _busy is
            // still cleared by the finally block.
            ShowInfo(L10n.F("Config_Failed", profile.Name, ex.Message), InfoBarSeverity.Error);
        }
        finally { _busy = false; }
    }

    private async void UpdateAllButton_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBeginWork()) return;
        try
        {
            ShowInfo(L10n.T("Profiles_Updating"), InfoBarSeverity.Informational);
            // The active config is reloaded once up front. The loop below skips it, counting it as
            // updated only if that reload succeeded.
            var (activeOk, activeMessage) = await ActiveConfig.ReloadAsync();
            var failures = new List<string>();
            var updated = 0;

            // Iterates a copy so store changes made by RecordFetch cannot disturb the enumeration.
            foreach (var profile in _store.Items.ToList())
            {
                if (profile.Id == _store.ActiveId)
                {
                    if (activeOk) updated++;
                    continue;
                }
                try
                {
                    var contents = await ProfileStore.DownloadAsync(profile.Url);
                    _store.RecordFetch(profile, contents.Length);
                    updated++;
                }
                catch (Exception ex)
                {
                    // One bad download does not stop the loop.
                    failures.Add($"{profile.Name}: {ex.Message}");   // Keep refreshing the rest.
                }
            }

            RenderProfiles();
            var storageError = _store.StorageError;
            // The active failure leads the list. For example, with the active reload failing, two
            // other profiles updating and one failing, the result reads updated 2 and failed 2.
            if (!activeOk) failures.Insert(0, activeMessage);
            if (failures.Count == 0)
                ShowInfo(storageError == null
                    ? activeMessage + ". " + L10n.F("Profiles_UpdatedCount", updated)
                    : $"{activeMessage}. {L10n.F("Profiles_UpdatedCount", updated)} — {storageError}",
                    storageError == null ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
            else
                ShowInfo(L10n.F("Profiles_UpdatedFailed", updated, failures.Count) + " — " + string.Join("; ", failures),
                    InfoBarSeverity.Error);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The check and the set happen before any await, so two handlers on the UI thread cannot both
    /// get true.
    /// </summary>
    private bool TryBeginWork()
    {
        if (!_busy) { _busy = true; return true; }
        ShowInfo(L10n.T("Profiles_Busy"), InfoBarSeverity.Warning);   // Never return silent refusals.
        return false;
    }

    private async Task ReloadActiveAsync(string prefix)
    {
        // Callers must not take _busy themselves before calling here, or the reload is refused.
        // When it is refused, any store change the caller already made stays in place without a
        // reload.
        if (!TryBeginWork()) return;
        try
        {
            ShowInfo(prefix + " — " + L10n.T("Home_Loading"), InfoBarSeverity.Informational);
            var (ok, message) = await ActiveConfig.ReloadAsync();
            RenderProfiles();
            // A failed reload is an error. A successful one with an outstanding storage error is a
            // warning, and anything else is a success.
            var severity = !ok ? InfoBarSeverity.Error
                : _store.StorageError != null ? InfoBarSeverity.Warning : InfoBarSeverity.Success;
            ShowInfo(prefix + " — " + message, severity);
        }
        finally { _busy = false; }
    }
}
