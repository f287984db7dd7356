/*
 * Checks two settings view models. SettingsViewModel is expected to keep values another section
 * saved after it loaded, such as the PIN hash and hidden categories, while persisting its own API
 * key and player values. EpgSettingsViewModel must report the active guide address as a custom one
 * is set and then cleared.
 */
using EVSAREL.Core.Enums;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Infrastructure.Services;
using EVSAREL.Infrastructure.Settings;
using EVSAREL.Infrastructure.Storage;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Settings;
using Xunit;

namespace EVSAREL.Tests;

public class SettingsOverlayTests
{
    [Fact]
    public async Task Overlay_saves_keep_what_other_sections_saved_and_its_player_values_persist()
    {
        var dir = Path.Combine(TestEnvironment.Root, "overlay-" + Guid.NewGuid().ToString("N"));
        var storage = new JsonStorageService(dir);
        var settings = new SettingsStorageService(storage);
        var vm = new SettingsViewModel(settings, new ProfileService(storage));

        // Another settings section saves a PIN and a hidden category after the overlay loaded.
        await settings.SaveAppSettingsAsync(new AppSettings { ParentalPinHash = "hash", HiddenCategories = ["Adult"] });

        // Subscribes before making the change, so a fast save cannot be missed, then waits up to
        // 10 s for Status to start with "Saved".
        async Task SavedAsync(Action change)
        {
            var saved = new TaskCompletionSource();
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Status) && vm.Status.StartsWith("Saved")) saved.TrySetResult(); };
            change();
            await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        // Setting the key alone triggers a save, and the reload shows it stored trimmed.
        await SavedAsync(() => vm.TmdbApiKey = " key ");
        // These player values are only set here and are persisted by the command on the next line.
        vm.DefaultVolume = 35;
        vm.AutoPlay = true;
        vm.StartupMode = PlayerStartupMode.Manual;
        await SavedAsync(() => vm.SavePlayerSettingsCommand.Execute(null));

        // A new storage stack reads the file as written, not cached state.
        var s = await new SettingsStorageService(new JsonStorageService(dir)).LoadAppSettingsAsync();
        Assert.Equal(("hash", "key"), (s.ParentalPinHash, s.Tmdb.ApiKey));
        Assert.Equal(["Adult"], s.HiddenCategories);
        Assert.Equal((35, true, PlayerStartupMode.Manual), (s.DefaultVolume, s.AutoPlay, s.PlayerStartupMode));
    }
}

public class EpgSettingsTests
{
    [Fact]
    public void Editing_or_clearing_the_custom_guide_address_shows_the_source_now_active()
    {
        var context = new PlaylistContextService();
        // The playlist supplies the provider's guide address.
        context.SetPlaylist([], "http://127.0.0.1/provider.xml");
        var vm = new EpgSettingsViewModel(new EVSAREL.Infrastructure.Epg.XmlTvEpgService(), context);
        var shown = vm.ActiveSource;
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ActiveSource)) shown = vm.ActiveSource; };

        // A custom address becomes the active source, and clearing it falls back to the
        // provider's.
        vm.CustomEpgUrl = "http://127.0.0.1/custom.xml";
        Assert.Equal("http://127.0.0.1/custom.xml", shown);
        vm.ClearCustomCommand.Execute(null);
        Assert.Equal("http://127.0.0.1/provider.xml", shown);
    }
}
