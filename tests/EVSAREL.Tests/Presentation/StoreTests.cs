/*
 * Covers small stores around the app: favourites and watch history kept on disk, the playlist
 * context that keeps the guide URL across starts, and navigation that resolves view models from a
 * service provider. Persistence is checked by building a second instance or calling the static
 * members again, which reads the stored data the way a new app start would.
 */
using System.ComponentModel;
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Presentation.Services;
using EVSAREL.Presentation.ViewModels.Base;
using Xunit;

namespace EVSAREL.Tests;

public class FavoritesStoreTests
{
    // A second instance reads the file as the next app start would.
    private static FavoritesStore Reload() => (FavoritesStore)Activator.CreateInstance(typeof(FavoritesStore), nonPublic: true)!;

    [Fact]
    public void Favourite_is_added_updated_removed_and_persisted()
    {
        // Keys carry a GUID so entries left by earlier runs in the shared store cannot match.
        var store = FavoritesStore.Instance;
        var key = "ch-" + Guid.NewGuid().ToString("N");
        store.AddOrUpdate("News", key, "http://127.0.0.1/1.ts", "http://127.0.0.1/logo.png");
        // Keys match regardless of case, so this updates the same favourite: URL and logo change,
        // while the blank name keeps "News".
        store.AddOrUpdate("", key.ToUpperInvariant(), "http://127.0.0.1/2.ts", null); // same favourite, blank name kept
        // A blank key is ignored, so nothing with this URL is stored.
        store.AddOrUpdate("Ignored", "  ", "http://127.0.0.1/3.ts", null);

        Assert.True(store.IsFavorite(key.ToUpperInvariant()));
        // A reloaded instance holds exactly one entry for the key, proving the update was written.
        var saved = Assert.Single(Reload().Live, x => x.Key == key);
        Assert.Equal(("News", "http://127.0.0.1/2.ts", (string?)null), (saved.Name, saved.Url, saved.LogoUrl));
        Assert.DoesNotContain(Reload().Live, x => x.Url.EndsWith("/3.ts"));

        store.Remove(key);
        Assert.False(store.IsFavorite(key));
        // Removal is persisted too, not just applied in memory.
        Assert.False(Reload().IsFavorite(key));
    }
}

public class WatchHistoryTests
{
    [Fact]
    public void History_is_kept_per_playlist_newest_first_and_protected()
    {
        Guid playlist = Guid.NewGuid(), other = Guid.NewGuid();
        const string a = "http://127.0.0.1/movie/a.mkv", b = "http://127.0.0.1/movie/b.mkv";

        // FindOrCreate gives a zeroed entry for an unknown URL without storing it.
        var fresh = WatchHistoryStore.FindOrCreate(playlist, a, "A");
        Assert.Equal((0L, 0L, false), (fresh.PositionMs, fresh.DurationMs, fresh.Watched));
        Assert.Empty(WatchHistoryStore.List(playlist)); // not stored until saved

        // Saving a and then b puts b first; the entry for the other playlist with the same URL is
        // kept separately.
        WatchHistoryStore.Save(fresh with { PositionMs = 60_000, DurationMs = 600_000 });
        WatchHistoryStore.Save(WatchHistoryStore.FindOrCreate(playlist, b, "B"));
        WatchHistoryStore.Save(WatchHistoryStore.FindOrCreate(other, a, "A elsewhere"));
        Assert.Equal(new[] { b, a }, WatchHistoryStore.List(playlist).Select(x => x.Url));

        var resumed = WatchHistoryStore.FindOrCreate(playlist, a, "A");
        Assert.True(resumed.CanResume);
        // Saving an existing entry replaces it rather than adding a duplicate and moves it to the
        // front, so the order becomes a then b.
        WatchHistoryStore.Save(resumed with { PositionMs = 90_000 }); // replaces, moves to front
        Assert.Equal(new[] { (a, 90_000L), (b, 0L) }, WatchHistoryStore.List(playlist).Select(x => (x.Url, x.PositionMs)));
        Assert.Equal("A elsewhere", Assert.Single(WatchHistoryStore.List(other)).Title);

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BumPlayer", "watch-history.bin");
        // The history file is not stored as plain text: part of a saved URL does not appear in it.
        Assert.DoesNotContain("a.mkv", File.ReadAllText(file));
    }

    /// <summary>
    /// Resume needs at least 30 s watched, a known length, a position before the end and not
    /// watched: 30,000 of 60,000 qualifies, 29,999 does not.
    /// </summary>
    [Theory]
    [InlineData(30_000, 60_000, false, true)]
    [InlineData(29_999, 60_000, false, false)] // under 30 s
    [InlineData(40_000, 0, false, false)]      // unknown length
    [InlineData(60_000, 60_000, false, false)] // at the end
    [InlineData(40_000, 60_000, true, false)]  // watched
    public void Resume_is_offered_only_part_way_through(long position, long duration, bool watched, bool expected) =>
        Assert.Equal(expected, new WatchEntry(Guid.Empty, "u", "t", position, duration, watched).CanResume);
}

public class PlaylistContextTests
{
    [Fact]
    public void SetPlaylist_raises_PlaylistChanged_with_items_and_guide_url()
    {
        // Each PlaylistChanged records the items and guide URL seen at the moment it fires.
        var ctx = new PlaylistContextService();
        var items = new[] { new PlaylistItem { Url = "http://127.0.0.1/1.ts", Name = "One" } };
        var seen = new List<(object, string?)>();
        ctx.PlaylistChanged += (_, _) => seen.Add((ctx.Items, ctx.EpgUrl));

        // The guide URL is stored trimmed.
        ctx.SetPlaylist(items, " http://127.0.0.1/epg.xml ");
        ctx.SetPlaylist(items); // keeps the guide URL
        Assert.Equal(new[] { ((object)items, (string?)"http://127.0.0.1/epg.xml"), (items, "http://127.0.0.1/epg.xml") }, seen);
        // A new instance reads the saved guide URL.
        Assert.Equal("http://127.0.0.1/epg.xml", new PlaylistContextService().EpgUrl); // persisted for the next start

        // A blank guide URL clears it, and the cleared state is persisted as well.
        ctx.SetPlaylist(items, "  ");
        Assert.Null(ctx.EpgUrl);
        Assert.Null(new PlaylistContextService().EpgUrl);
    }
}

public class NavigationTests
{
    private sealed class PageViewModel : ViewModelBase;
    private sealed class OtherViewModel : ViewModelBase;

    /// <summary>
    /// Returns the one registered object whenever it is an instance of the requested type, and null
    /// otherwise.
    /// </summary>
    private sealed class Provider(object registered) : IServiceProvider
    {
        public object? GetService(Type type) => type.IsInstanceOfType(registered) ? registered : null;
    }

    [Fact]
    public void NavigateTo_resolves_from_provider_and_raises_CurrentViewModel()
    {
        var page = new PageViewModel();
        var nav = new NavigationService(new Provider(page));
        var raised = new List<string?>();
        ((INotifyPropertyChanged)nav).PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        nav.NavigateTo<PageViewModel>();
        // Navigating to the instance already shown raises no further change.
        nav.NavigateTo<PageViewModel>(); // same instance: silent
        Assert.Same(page, nav.CurrentViewModel);
        Assert.Equal(new[] { nameof(nav.CurrentViewModel) }, raised);

        // A type the provider cannot resolve throws and leaves the current view model in place.
        Assert.Throws<InvalidOperationException>(() => nav.NavigateTo<OtherViewModel>());
        Assert.Same(page, nav.CurrentViewModel);
    }
}
