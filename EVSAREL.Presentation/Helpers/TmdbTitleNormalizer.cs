using System.Text.RegularExpressions;

namespace EVSAREL.Presentation.Helpers;

/// <summary>
/// TMDB query clean-up for raw playlist names such as
/// "The.Matrix.1999.1080p.BluRay.x264-GROUP".
/// </summary>
public static class TmdbTitleNormalizer
{
    // 19YY, 20YY — optional year in title (movies catalogs).
    private static readonly Regex YearRegex =
        new Regex(@"\b(19\d{2}|20\d{2})\b", RegexOptions.Compiled);

    // Remove bracketed tails / release-group labels.
    private static readonly Regex BracketsRegex =
        new Regex(@"\[[^\]]*\]", RegexOptions.Compiled);

    // Parenthesised year only.
    private static readonly Regex ParensYearRegex =
        new Regex(@"\(\s*(19\d{2}|20\d{2})\s*\)", RegexOptions.Compiled);

    // "S01E05" / "s06e12" — should more likely be series-oriented, but
    // cut these from query strings just in case.
    private static readonly Regex EpisodeRegex =
        new Regex(@"(?i)\bS\d{1,2}\s*E\d{1,3}\b", RegexOptions.Compiled);

    // Quality / codec tokens — these only hurt TMDB searches.
    private static readonly Regex QualityRegex = new Regex(
        @"(?i)\b(2160p|1080p|720p|480p|4k|uhd|hdr|dv|dolby\s*vision|bluray|brrip|webrip|web-dl|hdtv)\b",
        RegexOptions.Compiled);
    private static readonly Regex AudioRegex =
        new Regex(@"(?i)\b(aac|dts|ddp|dd5\.1|ac3|eac3|atmos|truehd|mp3)\b",
            RegexOptions.Compiled);

    /// <summary>
    /// Return a cleaned title and the year found in the name. This is a heuristic:
    /// "foo (1984)" => Title "foo", Year 1984.
    /// </summary>
    public static (string Title, int? Year) NormalizeMovieTitle(string rawName)
    {
        string s = (rawName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
        {
            return ("", null);
        }

        int? year = null;
        // A year in parentheses is preferred over a bare year elsewhere in the name.
        var py = ParensYearRegex.Match(s);
        if (py.Success && int.TryParse(py.Groups[1].Value, out int y))
        {
            year = y;
        }

        if (year is null)
        {
            var yr = YearRegex.Match(s);
            if (yr.Success && int.TryParse(yr.Groups[1].Value, out int y2))
            {
                year = y2;
            }
        }

        // Brackets go first so years or tags inside them are removed along with them.
        s = BracketsRegex.Replace(s, " ");
        // Episode tags go before the separator swap, while "S01E05" still sits between word
        // boundaries.
        s = EpisodeRegex.Replace(s, " ");
        s = QualityRegex.Replace(s, " ");
        s = AudioRegex.Replace(s, " ");
        // Parenthesised years go before bare years so no empty "( )" is left behind.
        s = ParensYearRegex.Replace(s, " ");
        // Every bare year is removed, e.g. "1917.2019.1080p" leaves an empty title with Year 2019.
        s = YearRegex.Replace(s, " ");
        // Dots, underscores, hyphen runs => spaces.
        s = s.Replace('.', ' ').Replace('_', ' ').Replace('-', ' ').Replace('|', ' ');
        // Collapses the gaps left by the replacements, e.g. "The Matrix   " to "The Matrix".
        s = MultiSpaceRegex.Replace(s, " ").Trim();

        return (s, year);
    }

    /// <summary>
    /// Cleaned title for series-looking items; same cleanup as movies, without returning a year.
    /// </summary>
    public static string NormalizeSeriesTitle(string rawName)
    {
        string s = (rawName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s))
        {
            return "";
        }

        // Same cleanup as movies.
        s = BracketsRegex.Replace(s, " ");
        s = EpisodeRegex.Replace(s, " ");
        s = QualityRegex.Replace(s, " ");
        s = AudioRegex.Replace(s, " ");
        s = ParensYearRegex.Replace(s, " ");
        s = YearRegex.Replace(s, " ");
        s = s.Replace('.', ' ').Replace('_', ' ').Replace('-', ' ').Replace('|', ' ');
        s = MultiSpaceRegex.Replace(s, " ").Trim();

        return s;
    }

    private static readonly Regex MultiSpaceRegex =
        new Regex(@"\s{2,}", RegexOptions.Compiled);
}
