/*
 * Tests the file-backed profile and settings services through JsonStorageService in a fresh folder
 * per test. Profile changes are read back through a newly built service, so each assertion
 * reflects the stored file; the profile file is expected in a protected form that hides names, and
 * a plain JSON file already present is read and rewritten that way. App settings are checked with
 * a save and reload.
 */
using EVSAREL.Core.Enums;
using EVSAREL.Core.Models.Profiles;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Infrastructure.Services;
using EVSAREL.Infrastructure.Settings;
using EVSAREL.Infrastructure.Storage;
using Xunit;

namespace EVSAREL.Tests;

public class StorageTests
{
    /// <summary>
    /// A unique folder under the test root gives each test empty storage.
    /// </summary>
    private static string NewFolder() => Path.Combine(TestEnvironment.Root, "store-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task Profiles_are_created_edited_activated_deleted_and_stored_protected()
    {
        var dir = NewFolder();
        var service = new ProfileService(new JsonStorageService(dir));
        // Each check reads through a fresh service, so it sees what was written to disk.
        ProfileService Reopen() => new(new JsonStorageService(dir));

        var home = await service.CreateProfileAsync("Home");
        var kids = await service.CreateProfileAsync("Kids");
        await service.RenameProfileAsync(home.Id, "Living Room");
        // An Xtream source stores server, user name and password, all checked after reopening.
        await service.SetPlaylistSourceAsync(home.Id, ProfilePlaylistSource.CreateXtream("http://srv", "user", "pw"));

        var stored = await Reopen().GetProfileAsync(home.Id);
        Assert.Equal("Living Room", stored.Name);
        Assert.Equal((PlaylistSourceType.Xtream, "http://srv", "user", "pw"),
            (stored.PlaylistSource!.SourceType, stored.PlaylistSource.XtreamServer, stored.PlaylistSource.XtreamUsername, stored.PlaylistSource.XtreamPassword));

        // Clearing the source leaves the profile with a null PlaylistSource.
        await service.ClearPlaylistSourceAsync(home.Id);
        Assert.Null((await Reopen().GetProfileAsync(home.Id)).PlaylistSource);

        await service.SetActiveProfileAsync(kids.Id);
        Assert.Equal(kids.Id, await Reopen().GetActiveProfileIdAsync());
        // Profiles come back in creation order, Home then Kids, with only Kids active.
        Assert.Equal([false, true], (await Reopen().GetProfilesAsync()).Select(p => p.IsActive));

        // Clearing the active profile leaves no id and no profile marked active.
        await service.ClearActiveProfileAsync();
        Assert.Null(await Reopen().GetActiveProfileIdAsync());
        Assert.All(await Reopen().GetProfilesAsync(), p => Assert.False(p.IsActive));

        // Deleting the active profile hands the active role to the first one left.
        await service.SetActiveProfileAsync(kids.Id);
        // Kids was active, so deleting it makes Home, the only one left, active.
        await service.DeleteProfileAsync(kids.Id);
        var left = Assert.Single(await Reopen().GetProfilesAsync());
        Assert.Equal((home.Id, true), (left.Id, left.IsActive));
        Assert.Equal(home.Id, await Reopen().GetActiveProfileIdAsync());

        // Deleting the last profile leaves no active id either.
        await service.DeleteProfileAsync(home.Id);
        Assert.Empty(await Reopen().GetProfilesAsync());
        Assert.Null(await Reopen().GetActiveProfileIdAsync());

        await service.CreateProfileAsync("Secret Name");
        // The file is read raw to check its stored form rather than through the service.
        var raw = await File.ReadAllTextAsync(Path.Combine(dir, "profiles.json"));
        // The prefix marks the protected form, and the profile name must not appear as text.
        Assert.StartsWith("BUM-DPAPI-1:", raw);
        Assert.DoesNotContain("Secret", raw);
    }

    [Fact]
    public async Task Plain_profiles_file_is_read_and_rewritten_protected()
    {
        var dir = NewFolder();
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, "profiles.json");
        var id = Guid.NewGuid();
        // Plain JSON with the property names the service reads.
        await File.WriteAllTextAsync(file, $$"""[{"Id":"{{id}}","Name":"Legacy","IsActive":true}]""");

        // One read is enough for the rewrite: afterwards the file has the protected prefix.
        var profile = Assert.Single(await new ProfileService(new JsonStorageService(dir)).GetProfilesAsync());

        Assert.Equal((id, "Legacy"), (profile.Id, profile.Name));
        var raw = await File.ReadAllTextAsync(file);
        Assert.StartsWith("BUM-DPAPI-1:", raw);
        Assert.DoesNotContain("Legacy", raw);
    }

    [Fact]
    public async Task App_settings_round_trip()
    {
        var dir = NewFolder();
        var settings = new SettingsStorageService(new JsonStorageService(dir));
        // Before anything is saved, loading gives the default PlayerVolume of 100.
        Assert.Equal(100, (await settings.LoadAppSettingsAsync()).PlayerVolume);

        await settings.SaveAppSettingsAsync(new AppSettings
        {
            Theme = ThemeMode.Light,
            Accent = AccentColor.Pink,
            LanguageCode = "sr",
            Use24Hour = false,
            StreamFormat = "hls",
            PlayerVolume = 35,
            PlayerMuted = true,
            HiddenCategories = ["Adult"],
            ParentalPinHash = "hash",
            Tmdb = new TmdbSettings { Enabled = true, ApiKey = "key", Language = "sr-RS" },
        });

        // New service instances read the values back from disk.
        var s = await new SettingsStorageService(new JsonStorageService(dir)).LoadAppSettingsAsync();
        Assert.Equal((ThemeMode.Light, AccentColor.Pink, "sr", false, "hls", 35, true, "hash"),
            (s.Theme, s.Accent, s.LanguageCode, s.Use24Hour, s.StreamFormat, s.PlayerVolume, s.PlayerMuted, s.ParentalPinHash));
        Assert.Equal(["Adult"], s.HiddenCategories);
        Assert.Equal((true, "key", "sr-RS"), (s.Tmdb.Enabled, s.Tmdb.ApiKey, s.Tmdb.Language));
    }
}
