/*
 * Classifies a playlist item as Live, Vod, Series or Unknown from its URL, name and group text.
 * Classify tests signals in a fixed order and returns at the first match: blank URL, URL path
 * segment, series hints, file extension, a year in the name, group keywords, then Live by default.
 * All text matching ignores case.
 */
using System.Text.RegularExpressions;
using System.IO;
using EVSAREL.Core.Models.Playlists;
namespace EVSAREL.Presentation.Playlists;

/// <summary>Classify items by URL + simple heuristics (movie/series/VOD/year hints).</summary>
public static class PlaylistItemClassifier
{
    public enum ContentKind { Live, Vod, Series, Unknown }

    public static ContentKind Classify(PlaylistItem item)
    {
        string url = (item.Url ?? "").Trim();
        string name = (item.Name ?? "").Trim();
        string group = (item.Group ?? "").Trim();
        // Only a blank URL gives Unknown; a blank name or group still runs through the remaining
        // checks.
        if (string.IsNullOrWhiteSpace(url)) return ContentKind.Unknown;

        if (url.Contains("/live/", StringComparison.OrdinalIgnoreCase)) return ContentKind.Live;
        if (url.Contains("/movie/", StringComparison.OrdinalIgnoreCase) ||
            url.Contains("/vod/", StringComparison.OrdinalIgnoreCase)) return ContentKind.Vod;
        if (url.Contains("/series/", StringComparison.OrdinalIgnoreCase)) return ContentKind.Series;

        // Series hints run before the extension test, so "Show.S01E02.mkv" classifies as Series
        // rather than Vod.
        if (LooksLikeSeries(name, url, group)) return ContentKind.Series;
        if (IsVodExt(GetExt(url))) return ContentKind.Vod;
        if (YearRegex.IsMatch(name)) return ContentKind.Vod;

        // The group keywords "series", "serije", "season" and "sezona" already return Series
        // inside LooksLikeSeries, so this check adds only "tv shows".
        if (ContainsAny(group, "series", "serije", "tv shows", "season", "sezona")) return ContentKind.Series;
        if (ContainsAny(group, "vod", "movie", "movies", "film", "films", "cinema") || YearRegex.IsMatch(group))
            return ContentKind.Vod;
        return ContentKind.Live;
    }

    /// <summary>
    /// The second alternative matches episode forms such as "1x05" or "12 x 3".
    /// </summary>
    static readonly Regex SeriesRegex = new(@"(?i)\bS\d{1,2}\s*E\d{1,3}\b|\b\d{1,2}\s*x\s*\d{1,3}\b",
        RegexOptions.Compiled);
    static readonly Regex YearRegex = new(@"\b(19\d{2}|20\d{2})\b", RegexOptions.Compiled);

    static bool LooksLikeSeries(string name, string url, string group)
    {
        if (SeriesRegex.IsMatch(name)) return true;
        if (SeriesRegex.IsMatch(url)) return true;
        if (ContainsAny(name, "season", "episode", "ep.", "sezona", "epizoda")) return true;
        if (ContainsAny(group, "series", "serije", "season", "sezona")) return true;
        return false;
    }

    static string GetExt(string url)
    {
        // Query string and fragment are cut first, so "film.MP4?token=1" yields ".mp4"; any
        // exception yields an empty extension, which IsVodExt rejects.
        try { return (Path.GetExtension(url.Split('?', '#')[0]) ?? "").Trim().ToLowerInvariant(); }
        catch { return ""; }
    }

    static bool IsVodExt(string ext) => ext switch
    {
        ".mp4" or ".mpg" or ".mkv" or ".avi" or ".mov" or ".wmv" or ".flv" or ".webm" or ".mpeg" => true,
        _ => false
    };

    static bool ContainsAny(string text, params string[] terms)
    {
        foreach (string t in terms)
            if (text.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}
