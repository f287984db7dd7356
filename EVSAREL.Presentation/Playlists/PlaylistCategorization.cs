using EVSAREL.Core.Models.Playlists;
using System.Text.RegularExpressions;
using System.IO;

namespace EVSAREL.Presentation.Playlists;

/// <summary>
/// Decides whether a playlist item or group is Live, Vod or Series.
///
/// Order of operations for a single item:
///   1. URL contains <c>/live/</c>, <c>/movie/</c> or <c>/vod/</c>, or <c>/series/</c> → return that bucket immediately
///   2. URL extension in {mp4, mkv, avi, mov, wmv, flv, webm, mpg, mpeg} → Series if name/url/group hint at series, else Vod
///   3. Name/url/group hint at series ("S##E##", "##x##", season/episode words) → Series
///   4. Name contains a year (1900-2099) → Vod
///   5. Otherwise → Live
///
/// <see cref="ClassifyGroup"/> is the group-level classifier:
/// scan up to 120 items, count fractions for each class, route by ratio.
/// </summary>
public static class PlaylistCategorization
{
    // Series / year patterns, anchored to word boundaries (\b).
    static readonly Regex SeriesRegex = new Regex(@"(?i)\bS\d{1,2}\s*E\d{1,3}\b|\b\d{1,2}\s*x\s*\d{1,3}\b", RegexOptions.Compiled);
    static readonly Regex YearRegex = new Regex(@"\b(19\d{2}|20\d{2})\b", RegexOptions.Compiled);
    static readonly HashSet<string> VodExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".mpg", ".mpeg"
    };

    /// <summary>Per-item classifier. URL path segment first (most reliable),
    /// then extension, then series hints from name/url/group, then year heuristic.</summary>
    public static PlaylistKind ClassifyItem(PlaylistItem it)
    {
        // Null fields become empty strings so the helpers below never see null.
        string url = (it.Url ?? "").Trim();
        string name = (it.Name ?? "").Trim();
        string group = (it.Group ?? "").Trim();

        // 1. URL "advertises" the stream's type by path segment.
        if (Contains(url, "/live/")) return PlaylistKind.Live;
        // The path check comes before the extension check, so "/live/x.mp4" still counts as Live.
        if (Contains(url, "/movie/") || Contains(url, "/vod/")) return PlaylistKind.Vod;
        if (Contains(url, "/series/")) return PlaylistKind.Series;

        // 2. URL extension is the next-best signal (.mp4 ≠ live).
        string ext = GetExt(url);
        // Only runs when no path segment matched.
        if (VodExtensions.Contains(ext))
        {
            // mp4/mkv/etc could be movie OR series episode. Filename hints decide.
            if (LooksLikeSeries(name, url, group)) return PlaylistKind.Series;
            return PlaylistKind.Vod;
        }

        // 3. No URL signal — fall back to filename hints.
        if (LooksLikeSeries(name, url, group)) return PlaylistKind.Series;
        // A year alone marks Vod only after series hints are ruled out, so "Show 2019 S01E02"
        // stays Series.
        if (YearRegex.IsMatch(name)) return PlaylistKind.Vod;

        // 4. Default.
        return PlaylistKind.Live;
    }

    /// <summary>
    /// Group-level classifier. Samples up to 120 items and routes the group to whichever bucket holds
    /// a large enough share. Group-name keyword matches ("vod", "movies", "series") lower the share needed.
    /// </summary>
    public static PlaylistKind ClassifyGroup(string groupName, IReadOnlyList<PlaylistItem> groupItems)
    {
        // Empty or null groups default to Live, which also avoids dividing by a zero total.
        if (groupItems == null || groupItems.Count == 0) return PlaylistKind.Live;

        // Caps the work at 120 items; larger groups are judged on their first 120 only.
        List<PlaylistItem> sample = groupItems.Take(120).ToList();
        int liveCount = 0, vodCount = 0, seriesCount = 0;
        foreach (PlaylistItem it in sample)
        {
            switch (ClassifyItem(it))
            {
                case PlaylistKind.Live: liveCount++; break;
                case PlaylistKind.Vod: vodCount++; break;
                case PlaylistKind.Series: seriesCount++; break;
            }
        }

        int total = sample.Count;
        // Example: 30 Vod out of 120 gives 0.25, just enough for Vod without a name hint.
        double vodFraction = (double)vodCount / total;
        double seriesFraction = (double)seriesCount / total;

        // Matching ignores case, so the text is only trimmed, not lowered.
        string group = (groupName ?? "").Trim();
        // A year in the group name counts as a movie signal, e.g. "Movies 2023".
        bool groupSignalsVod = ContainsAny(group, new[] { "vod", "movie", "movies", "film", "films", "cinema" })
            || YearRegex.IsMatch(group);
        bool groupSignalsSeries = ContainsAny(group, new[] { "series", "serije", "tv shows", "tvshow", "season", "sezona" });

        // Series wins when its share is large, or moderate with an explicit group-name signal.
        if (seriesFraction >= 0.30 || (groupSignalsSeries && seriesFraction >= 0.15)) return PlaylistKind.Series;
        // Vod wins when its share is large, or moderate with an explicit group-name signal.
        if (vodFraction >= 0.25 || (groupSignalsVod && vodFraction >= 0.12)) return PlaylistKind.Vod;
        // Otherwise route as Live.
        return PlaylistKind.Live;
    }

    /// <summary>
    /// A series-like group name marks every item as Series, even plain live channel names.
    /// </summary>
    static bool LooksLikeSeries(string name, string url, string group) =>
        SeriesRegex.IsMatch(name)
        || SeriesRegex.IsMatch(url)
        || ContainsAny(name, new[] { "season", "episode", "ep.", "sezona", "epizoda" })
        || ContainsAny(group, new[] { "series", "serije", "season", "sezona" });

    /// <summary>
    /// Path.GetExtension can throw on invalid path characters; any failure yields no extension.
    /// </summary>
    static string GetExt(string url)
    {
        // Strip query string and fragment first so "movie.mp4?token=abc" still matches.
        try { return (Path.GetExtension(url.Split('?', '#')[0]) ?? "").Trim(); }
        catch { return ""; }
    }

    static bool Contains(string text, string term) =>
        text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

    static bool ContainsAny(string text, params string[] terms)
    {
        foreach (string t in terms) if (text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}
