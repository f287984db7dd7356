using System.Text.RegularExpressions;

namespace EVSAREL.Infrastructure.Tmdb;

/// <summary>
/// Нормализует "сырой" текст из OCR/файла перед поиском в TMDB.
/// Возвращает очищенный title и optional year.
/// </summary>
public static class TmdbTitleNormalizer
{
    /// <summary>
    /// The lookarounds stop years being matched inside longer digit runs, so "21080" yields no
    /// year; only 1900–2099 match.
    /// </summary>
    private static readonly Regex YearRegex =
        new(@"(?<!\d)(19\d{2}|20\d{2})(?!\d)", RegexOptions.Compiled);

    // Слова/токены, которые почти всегда шумят при поиске: качество, кодеки, аудио, языки, теги релиза
    // (применяется после замены точек на пробелы, поэтому "h.264" здесь уже "h 264")
    private static readonly Regex NoiseRegex = new(
        @"(?ix)
            (\b(2160p|1080p|720p|480p|4k|uhd|hdr|dv|hevc|x265|x264|h\s?265|h\s?264|webrip|web\-dl|bluray|brrip|hdrip|dvdrip)\b)|
            (\b(aac|dts|ddp?|ac3|truehd|atmos)\b)|
            (\b(srt|sub|subs|sr|srb|eng|multi)\b)|
            (\[[^\]]*\])|(\([^\)]*\))",
        RegexOptions.Compiled);

    // SxxEyy, 1x01
    private static readonly Regex EpisodeRegex =
        new(@"(?i)\bS\d{1,2}\s*E\d{1,3}\b|\b\d{1,2}\s*x\s*\d{1,3}\b", RegexOptions.Compiled);

    /// <summary>
    /// Делает кандидат-строку для поиска и пытается вытащить год.
    /// </summary>
    public static (string title, int? year) Normalize(string? raw)
    {
        var s = (raw ?? "").Trim();
        if (string.IsNullOrWhiteSpace(s)) return ("", null);

        int? year = null;
        var ym = YearRegex.Match(s);
        // Only the first year in the string is kept; later years are still stripped from the title
        // below.
        if (ym.Success && int.TryParse(ym.Value, out var y)) year = y;

        // Сначала уберём очевидные эпизодные шаблоны
        s = EpisodeRegex.Replace(s, " ");

        // Заменим точки/подчёркивания на пробелы (часто filename)
        s = s.Replace('.', ' ').Replace('_', ' ');

        // Вычистим шум
        s = NoiseRegex.Replace(s, " ");

        // Если нашли год — выкинем его из строки поиска (он в параметр year)
        s = YearRegex.Replace(s, " ");

        // Нормализуем пробелы
        s = Regex.Replace(s, @"\s{2,}", " ").Trim();

        // Часто в начале остается "-", "|", ":" и т.п.
        s = s.Trim('-', '|', ':', '.', ' ');

        return (s, year);
    }
}
