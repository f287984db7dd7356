/*
 * Exercises PlaylistLoaderService end to end for three source kinds: M3U files and links, Xtream
 * get.php requests and the Stalker portal handshake. Each case runs against a LoopbackServer that
 * scripts the answers and records every request. Assertions cover the parsed PlaylistItem fields,
 * the exact request sequence and headers, and that no evsarel_ temp download is left behind.
 */
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Infrastructure.Parsing;
using EVSAREL.Infrastructure.Playlists;
using Xunit;

namespace EVSAREL.Tests;

// One class, so the loader tests (which all use the shared temp folder) never run side by side.
public class PlaylistLoaderTests
{
    /// <summary>
    /// One entry carrying every attribute AssertNewsOne checks, including the three catchup fields,
    /// which are kept as raw strings.
    /// </summary>
    private const string Playlist = """
        #EXTM3U
        #EXTINF:-1 tvg-id="news.uk" tvg-name="News HD" tvg-logo="http://logo/news.png" group-title="News" catchup="default" catchup-days="7" catchup-source="?utc={utc}",News One
        http://127.0.0.1/stream/1.ts
        """;

    private static readonly PlaylistLoaderService Loader = new(new M3UParser());

    /// <summary>
    /// Used as a before/after difference, so downloads left by earlier runs don't fail the check.
    /// </summary>
    private static string[] TempDownloads() =>
        Directory.GetFiles(Path.GetTempPath(), "evsarel_*.m3u");

    private static void AssertNewsOne(IReadOnlyList<PlaylistItem> items)
    {
        var i = Assert.Single(items);
        Assert.Equal(("News One", "News", "http://logo/news.png", "news.uk", "News HD"), (i.Name, i.Group, i.LogoUrl, i.TvgId, i.TvgName));
        Assert.Equal(("default", "7", "?utc={utc}"), (i.Catchup, i.CatchupDays, i.CatchupSource));
        Assert.Equal("http://127.0.0.1/stream/1.ts", i.Url);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task M3U_loads_from_file_and_from_link(bool fromLink)
    {
        var file = Path.Combine(TestEnvironment.Root, $"list-{Guid.NewGuid():N}.m3u");
        await File.WriteAllTextAsync(file, Playlist);
        using var server = new LoopbackServer(_ => LoopbackServer.Text(Playlist));
        var before = TempDownloads();

        AssertNewsOne(await Loader.LoadM3UAsync(fromLink ? server.BaseUrl + "/list.m3u" : file));

        Assert.True(File.Exists(file));
        Assert.Empty(TempDownloads().Except(before));
        // Only the link case touches the server, with exactly one request.
        Assert.Equal(fromLink ? 1 : 0, server.Hits.Count);
    }

    [Fact]
    public async Task M3U_failures_surface_and_leave_no_temp_file()
    {
        using var server = new LoopbackServer(_ => LoopbackServer.Text("gone", 404));
        var before = TempDownloads();

        // A 404 surfaces as HttpRequestException and a missing local file as ApplicationException;
        // neither path may leave a temp download.
        await Assert.ThrowsAsync<HttpRequestException>(() => Loader.LoadM3UAsync(server.BaseUrl + "/x.m3u"));
        await Assert.ThrowsAsync<ApplicationException>(() => Loader.LoadM3UAsync(Path.Combine(TestEnvironment.Root, "missing.m3u")));
        Assert.Empty(TempDownloads().Except(before));
    }

    [Theory]
    // tvg-logo wins over the fallback logo attributes.
    [InlineData("#EXTINF:-1 logo=\"http://l/f.png\" tvg-logo=\"http://l/t.png\",A|u", "A", null, "http://l/t.png")]
    // With nothing after the comma the name comes from tvg-name.
    [InlineData("#EXTINF:-1 tvg-name=\"Alt\",|u", "Alt", null, null)]
    // #EXTGRP and #EXTVLCOPT lines after the URL belong to the entry just added.
    [InlineData("#EXTINF:-1,A|u|#EXTGRP:Late|#EXTVLCOPT:logo=http://l/v.png", "A", "Late", "http://l/v.png")]
    // Metadata does not leak from one entry to the next.
    [InlineData("#EXTINF:-1 group-title=\"G\" tvg-logo=\"http://l/g.png\",A|u|#EXTINF:-1,B|u2", "B", null, null)]
    public async Task M3U_attribute_rules(string lines, string name, string? group, string? logo)
    {
        var file = Path.Combine(TestEnvironment.Root, $"rules-{Guid.NewGuid():N}.m3u");
        // Each '|' in the case string starts a new line after the #EXTM3U header; 'u' and 'u2' are
        // the URL lines.
        await File.WriteAllLinesAsync(file, ["#EXTM3U", .. lines.Split('|')]);

        // Only the last item is checked, which for the two-entry case is B.
        var last = (await Loader.LoadM3UAsync(file))[^1];

        Assert.Equal((name, group, logo), (last.Name, last.Group, last.LogoUrl));
    }

    [Theory]
    [InlineData("hls", "m3u8")]
    [InlineData("mpegts", "ts")]
    [InlineData("default", null)]
    public async Task Xtream_requests_get_php_with_escaped_credentials_and_chosen_output(string format, string? output)
    {
        using var server = new LoopbackServer(_ => LoopbackServer.Text(Playlist));
        // StreamFormat is static shared state, so it is reset in the finally block for later
        // tests.
        PlaybackPreferences.StreamFormat = format;
        try
        {
            // The doubled trailing slash and the spaced, ampersand-laden credentials test URL
            // joining and escaping. The server must see a single /get.php path, the username
            // trimmed to 'us er&1' and the password unchanged.
            AssertNewsOne(await Loader.LoadXtreamAsync(server.BaseUrl + "//", " us er&1 ", "p@ss=word", ""));
        }
        finally
        {
            PlaybackPreferences.StreamFormat = "default";
        }

        var hit = Assert.Single(server.Hits);
        Assert.Equal("/get.php", hit.Path);
        // For the default format no output parameter is sent, so the query value is null.
        Assert.Equal(("us er&1", "p@ss=word", "m3u_plus", output),
            (hit.Query["username"], hit.Query["password"], hit.Query["type"], hit.Query["output"]));
    }

    [Fact]
    public async Task Stalker_handshakes_loads_genres_channels_and_one_link_per_channel()
    {
        // Arena has a genre id, Bravo a genre name and an id but no xmltv_id, and Broken has
        // neither.
        const string channels = """
            {"js":{"data":[
              {"name":"Arena","cmd":"ch_a","tv_genre_id":"5","logo":"http://l/a.png","xmltv_id":"arena.rs"},
              {"name":"Bravo","cmd":"ch_b","tv_genre_name":"Movies","id":"77"},
              {"name":"Broken","cmd":"ch_x"}]}}
            """;
        using var server = new LoopbackServer(h =>
        {
            // The first candidate endpoint fails, so the loader must move on to server/load.php.
            if (h.Path != "/stalker_portal/server/load.php") return LoopbackServer.Text("", 404);
            return (h.Query["action"], h.Query["cmd"]) switch
            {
                ("handshake", _) => LoopbackServer.Text("""{"js":{"token":"TOK123"}}"""),
                ("get_genres", _) => LoopbackServer.Text("""{"js":[{"id":"5","title":"Sport"}]}"""),
                ("get_all_channels", _) => LoopbackServer.Text(channels),
                ("create_link", "ch_a") => LoopbackServer.Text("""{"js":{"cmd":"ffmpeg http://127.0.0.1:9/live/a.ts"}}"""),
                ("create_link", "ch_b") => LoopbackServer.Text("""{"js":{"cmd":"/live/b.ts"}}"""),
                _ => LoopbackServer.Text("", 500),
            };
        });

        // The MAC is given lowercase and dash-separated; the cookie checked below must carry it
        // uppercased, colon-separated and URL-encoded.
        var items = await Loader.LoadStalkerAsync(server.BaseUrl + "/stalker_portal/c/", "00-1a-79-aa-bb-cc");

        // Arena's group comes from get_genres through id 5, and its link drops the 'ffmpeg '
        // prefix. Bravo takes its TvgId from id, and its relative link is joined to the server's
        // base URL. Broken, whose link request gets a 500, is left out.
        Assert.Collection(items,
            a => Assert.Equal(("Arena", "Sport", "http://l/a.png", "arena.rs", "http://127.0.0.1:9/live/a.ts"), (a.Name, a.Group, a.LogoUrl, a.TvgId, a.Url)),
            b => Assert.Equal(("Bravo", "Movies", "77", server.BaseUrl + "/live/b.ts"), (b.Name, b.Group, b.TvgId, b.Url)));

        var portal = server.Hits.Where(h => h.Path.EndsWith("load.php")).ToList();
        // Every channel, Broken included, gets its own create_link request, in listing order after
        // the three setup calls.
        Assert.Equal(["handshake", "get_genres", "get_all_channels", "create_link", "create_link", "create_link"], portal.Select(h => h.Query["action"]));
        Assert.Equal(["ch_a", "ch_b", "ch_x"], portal.Skip(3).Select(h => h.Query["cmd"]));
        Assert.All(portal, h => Assert.Contains("mac=00%3A1A%3A79%3AAA%3ABB%3ACC", h.Headers["Cookie"]));
        // Only the handshake goes without a token; every later call sends the token it returned.
        Assert.Null(portal[0].Headers["Authorization"]);
        Assert.All(portal.Skip(1), h => Assert.Equal("Bearer TOK123", h.Headers["Authorization"]));
    }
}
