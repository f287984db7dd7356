/*
 * Tests the TMDB lookup service against an in-process HTTP handler that records every request and
 * answers the search and detail paths for one movie and one series. It checks how detail JSON is
 * mapped to the models, including ordering, filtering and image URLs, which query values are sent,
 * that disabled lookups or a blank key make no request, and how raw release names are cut down to
 * a title and year.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Web;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Infrastructure.Settings;
using EVSAREL.Infrastructure.Storage;
using EVSAREL.Infrastructure.Tmdb;
using Xunit;

namespace EVSAREL.Tests;

public class TmdbTests
{
    /// <summary>
    /// Cast orders are out of sequence and include a name differing only in case, one genre is
    /// blank, and crew jobs vary in case, so the mapping rules have something to filter.
    /// </summary>
    private const string MovieJson = """
        {"id":603,"title":"The Matrix","overview":"Neo wakes up.","release_date":"1999-03-30","vote_average":8.2,"runtime":136,
         "genres":[{"name":"Action"},{"name":" "}],"poster_path":"/p.jpg","backdrop_path":"http://img/b.jpg",
         "credits":{"cast":[{"name":"Carrie","order":2},{"name":"Keanu","order":0},{"name":"keanu","order":3},{"name":"Laurence","order":1}],
                    "crew":[{"name":"Lana","job":"Director"},{"name":"Joel","job":"Producer"},{"name":"Lilly","job":"director"}]}}
        """;

    private const string SeriesJson = """
        {"id":1396,"name":"Breaking Bad","overview":"A teacher.","first_air_date":"2008-01-20","vote_average":8.9,
         "genres":[{"name":"Drama"}],"poster_path":"/bb.jpg","created_by":[{"name":"Vince Gilligan"}],
         "credits":{"cast":[{"name":"Aaron","order":1},{"name":"Bryan","order":0}]}}
        """;

    /// <summary>
    /// Records each request URI in arrival order and answers only four known paths.
    /// </summary>
    private sealed class TmdbHandler : HttpMessageHandler
    {
        public ConcurrentQueue<Uri> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Enqueue(request.RequestUri!);
            // Unknown paths get a 404; the movie search returns two results with 603 first.
            var json = request.RequestUri!.AbsolutePath switch
            {
                "/3/search/movie" => """{"results":[{"id":603},{"id":1}]}""",
                "/3/movie/603" => MovieJson,
                "/3/search/tv" => """{"results":[{"id":1396}]}""",
                "/3/tv/1396" => SeriesJson,
                _ => null,
            };
            return Task.FromResult(json is null
                ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    private static async Task<(TmdbService, TmdbHandler)> CreateAsync(bool enabled, string apiKey)
    {
        var settings = new SettingsStorageService(new JsonStorageService(Path.Combine(TestEnvironment.Root, "tmdb-" + Guid.NewGuid().ToString("N"))));
        // Settings are saved before the service is built, so lookups read these values.
        await settings.SaveAppSettingsAsync(new AppSettings { Tmdb = new TmdbSettings { Enabled = enabled, ApiKey = apiKey, Language = "sr-RS" } });
        var handler = new TmdbHandler();
        return (new TmdbService(new HttpClient(handler), settings), handler);
    }

    [Fact]
    public async Task Movie_and_series_are_looked_up_and_mapped()
    {
        // A key containing '&' checks that query values are escaped; the parsed query gives it
        // back unchanged.
        var (tmdb, handler) = await CreateAsync(true, "k&1");

        var m = await tmdb.TryGetMovieAsync("The.Matrix.1999.1080p.BluRay.x264");
        Assert.NotNull(m);
        Assert.Equal((603, "The Matrix", "Neo wakes up.", 1999, 8.2, 136), (m.Id, m.Title, m.Overview, m.ReleaseYear, m.Rating, m.RuntimeMinutes));
        // The blank genre is dropped.
        Assert.Equal(["Action"], m.Genres);
        // Cast is sorted by order, and a name repeating an earlier one apart from case is dropped:
        // orders 0, 1, 2 give Keanu, Laurence, Carrie, and keanu at 3 is gone.
        Assert.Equal(["Keanu", "Laurence", "Carrie"], m.Cast);
        // Director is matched regardless of case, so the Producer is left out.
        Assert.Equal(["Lana", "Lilly"], m.Directors);
        // A relative poster path gets the w500 image base; an absolute backdrop URL is kept
        // unchanged.
        Assert.Equal(("https://image.tmdb.org/t/p/w500/p.jpg", "http://img/b.jpg"), (m.TmdbPosterUrl, m.TmdbBackdropUrl));

        var search = HttpUtility.ParseQueryString(handler.Requests.First().Query);
        // The search sends the cleaned title and the year taken from the release name, plus the
        // configured language.
        Assert.Equal(("k&1", "The Matrix", "1999", "sr-RS"), (search["api_key"], search["query"], search["year"], search["language"]));

        var s = await tmdb.TryGetSeriesAsync("Breaking Bad S01E01");
        Assert.NotNull(s);
        Assert.Equal((1396, "Breaking Bad", "A teacher.", 2008, 8.9), (s.Id, s.Name, s.Overview, s.FirstAirYear, s.Rating));
        Assert.Equal(["Drama"], s.Genres);
        Assert.Equal(["Bryan", "Aaron"], s.Cast);
        Assert.Equal(["Vince Gilligan"], s.Creators);
        Assert.Equal("https://image.tmdb.org/t/p/w500/bb.jpg", s.TmdbPosterUrl);
        // The series JSON has no backdrop path, so the URL is null.
        Assert.Null(s.TmdbBackdropUrl);

        // Four requests in this order: each lookup searches first and then fetches details for the
        // first result.
        Assert.Equal(["/3/search/movie", "/3/movie/603", "/3/search/tv", "/3/tv/1396"], handler.Requests.Select(u => u.AbsolutePath));
    }

    [Theory]
    [InlineData(false, "key")]
    [InlineData(true, " ")]
    public async Task Disabled_lookup_gives_null_without_a_request(bool enabled, string apiKey)
    {
        var (tmdb, handler) = await CreateAsync(enabled, apiKey);

        Assert.Null(await tmdb.TryGetMovieAsync("The Matrix 1999"));
        Assert.Null(await tmdb.TryGetSeriesAsync("Breaking Bad"));
        // Both disabled settings return null before any request is sent.
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData("The.Matrix.1999.1080p.BluRay.x264", "The Matrix", 1999)]
    [InlineData("Heat.1995.720p.H.264.AAC", "Heat", 1995)]
    [InlineData("Friends 1x05 [EN] (Subs) multi", "Friends", null)]
    [InlineData("- Dune (2021) HEVC DTS", "Dune", 2021)]
    [InlineData("Apollo 13 1995 WEB-DL", "Apollo 13", 1995)]
    [InlineData("Route 21080", "Route 21080", null)]
    [InlineData("   ", "", null)]
    public void Title_normalizer_rules(string raw, string title, int? year)
    {
        // Dots become spaces and everything from the year on is cut; "1x05" ends the title with no
        // year; the leading dash and brackets around the year go; "13" stays in "Apollo 13";
        // "21080" is not read as a year; blank input gives an empty title.
        Assert.Equal((title, year), TmdbTitleNormalizer.Normalize(raw));
    }
}
