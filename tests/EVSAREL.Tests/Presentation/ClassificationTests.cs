using EVSAREL.Core.Models.Playlists;
using EVSAREL.Presentation.Playlists;
using Xunit;

namespace EVSAREL.Tests;

public class ClassificationTests
{
    private static PlaylistItem Item(string url, string? name = null, string? group = null) =>
        new() { Url = url, Name = name, Group = group };

    [Theory]
    [InlineData("http://127.0.0.1/live/u/p/1.mp4", "Film S01E02 2019", PlaylistKind.Live)] // path beats extension and hints
    [InlineData("http://127.0.0.1/movie/u/p/7.mkv", "Show S01E02", PlaylistKind.Vod)]
    [InlineData("http://127.0.0.1/vod/7", "News", PlaylistKind.Vod)]
    [InlineData("http://127.0.0.1/series/u/p/9.mp4", "Film", PlaylistKind.Series)]
    [InlineData("http://127.0.0.1/files/show.mp4", "Show S01E02", PlaylistKind.Series)]   // video file with a series hint
    [InlineData("http://127.0.0.1/files/film.MKV?token=a#t", "Film", PlaylistKind.Vod)]  // extension found past query and fragment
    [InlineData("http://127.0.0.1/c/1", "Show 2019 S01E02", PlaylistKind.Series)]        // series hint wins over year
    [InlineData("http://127.0.0.1/c/1", "Doctor 1x05", PlaylistKind.Series)]
    [InlineData("http://127.0.0.1/c/1", "Kuhinja epizoda 3", PlaylistKind.Series)]
    [InlineData("http://127.0.0.1/c/1", "Film (1999)", PlaylistKind.Vod)]
    [InlineData("http://127.0.0.1/c/1", "News HD", PlaylistKind.Live)]
    [InlineData("http://127.0.0.1/c/1", "Channel", PlaylistKind.Series, "Serije HR")]     // series-like group
    [InlineData("http://127.0.0.1/c/1.ts", "Sport 1", PlaylistKind.Live)]
    public void Item_is_classified_by_each_rule(string url, string name, PlaylistKind expected, string? group = null) =>
        Assert.Equal(expected, PlaylistCategorization.ClassifyItem(Item(url, name, group)));

    [Theory]
    [InlineData("Mixed", 0, 0, 0, PlaylistKind.Live)]      // empty group
    [InlineData("Mixed", 7, 0, 3, PlaylistKind.Series)]    // 30 % series
    [InlineData("Mixed", 8, 0, 2, PlaylistKind.Live)]      // 20 % series, no name signal
    [InlineData("TV Shows", 8, 0, 2, PlaylistKind.Series)] // 20 % series with name signal
    [InlineData("Mixed", 4, 3, 3, PlaylistKind.Series)]    // series checked before vod
    [InlineData("Mixed", 3, 1, 0, PlaylistKind.Vod)]       // 25 % vod
    [InlineData("Mixed", 8, 2, 0, PlaylistKind.Live)]      // 20 % vod, no name signal
    [InlineData("Movies", 8, 2, 0, PlaylistKind.Vod)]      // 20 % vod with name signal
    [InlineData("Best of 2023", 8, 2, 0, PlaylistKind.Vod)] // a year in the name is a vod signal
    [InlineData("Movies", 9, 1, 0, PlaylistKind.Live)]     // 10 % is below the signalled share
    [InlineData("Mixed", 120, 100, 0, PlaylistKind.Live)]  // only the first 120 items are sampled
    public void Group_is_routed_by_share_and_name(string name, int live, int vod, int series, PlaylistKind expected)
    {
        var items = Enumerable.Repeat(Item("http://127.0.0.1/c/1", "Channel"), live)
            .Concat(Enumerable.Repeat(Item("http://127.0.0.1/f/film.mp4", "Film"), vod))
            .Concat(Enumerable.Repeat(Item("http://127.0.0.1/series/1", "Show"), series))
            .ToList();
        Assert.Equal(expected, PlaylistCategorization.ClassifyGroup(name, items));
    }
}
