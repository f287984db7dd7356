/*
 * Looks up movie and TV series metadata on TMDB for a raw title. The title is cleaned by
 * TmdbTitleNormalizer, a search request takes the first hit's id, and a second request fetches
 * details with credits. Those details are mapped into TmdbMovieInfo or TmdbSeriesInfo. Results,
 * including null outcomes, are memoized per instance in two case-insensitive caches keyed by the
 * cleaned title. Settings are read through ISettingsService on each cache miss, so the API key and
 * language come from the current app settings rather than being fixed at construction.
 */
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Settings;
using EVSAREL.Core.Models.Tmdb;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace EVSAREL.Infrastructure.Tmdb;

public sealed class TmdbService : ITmdbService
{
    private readonly HttpClient _http;
    private readonly ISettingsService _settingsService;

    private const string BaseUrl = "https://api.themoviedb.org/3";
    private const string ImgBase = "https://image.tmdb.org/t/p/w500";

    /// <summary>
    /// Both caches also hold null values for lookups that found nothing or ran while TMDB was
    /// disabled. TryGetValue then returns true with a null value, so such keys are not requested
    /// again for the life of this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, TmdbMovieInfo> _movieCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TmdbSeriesInfo> _seriesCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared options reused by every Deserialize call in this class; JSON property names match
    /// regardless of case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public TmdbService(HttpClient http, ISettingsService settingsService)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
    }

    public async Task<TmdbMovieInfo?> TryGetMovieAsync(string rawTitle, CancellationToken ct = default)
    {
        var (title, year) = TmdbTitleNormalizer.Normalize(rawTitle);
        if (string.IsNullOrWhiteSpace(title)) return null;

        // The key joins the cleaned title and year. For example, "Dune" with 2021 gives
        // "Dune::2021", and with no year it gives "Dune::". The same title with and without a year
        // is therefore cached and fetched separately.
        var cacheKey = $"{title}::{year?.ToString()}";
        if (_movieCache.TryGetValue(cacheKey, out var cachedMovie)) return cachedMovie;

        var settings = await LoadTmdbSettingsAsync().ConfigureAwait(false);
        if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            // Storing null here means that turning TMDB on later in settings does not change the
            // result for this key while this instance lives.
            _movieCache[cacheKey] = null!;
            return null;
        }

        var id = await SearchMovieIdAsync(title, year, settings, ct).ConfigureAwait(false);
        if (id <= 0)
        {
            _movieCache[cacheKey] = null!;
            return null;
        }

        var details = await GetMovieDetailsAsync(id, settings, ct).ConfigureAwait(false);
        // details is null when the details request fails or returns no body, and that null is
        // cached just like a failed search.
        _movieCache[cacheKey] = details!;
        return details;
    }

    public async Task<TmdbSeriesInfo?> TryGetSeriesAsync(string rawTitle, CancellationToken ct = default)
    {
        // Any year found by the normalizer is discarded, so the series cache key is the cleaned
        // title alone and the TV search sends no year.
        var (title, _) = TmdbTitleNormalizer.Normalize(rawTitle);
        if (string.IsNullOrWhiteSpace(title)) return null;

        var cacheKey = title;
        if (_seriesCache.TryGetValue(cacheKey, out var cachedSeries)) return cachedSeries;

        var settings = await LoadTmdbSettingsAsync().ConfigureAwait(false);
        if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            _seriesCache[cacheKey] = null!;
            return null;
        }

        var id = await SearchTvIdAsync(title, settings, ct).ConfigureAwait(false);
        if (id <= 0)
        {
            _seriesCache[cacheKey] = null!;
            return null;
        }

        var details = await GetTvDetailsAsync(id, settings, ct).ConfigureAwait(false);
        _seriesCache[cacheKey] = details!;
        return details;
    }

    private async Task<TmdbSettings> LoadTmdbSettingsAsync()
    {
        // Используем ISettingsService из Core (он abstraction)
        var app = await _settingsService.LoadAppSettingsAsync().ConfigureAwait(false);
        // Falls back to a default TmdbSettings when either the app settings or their Tmdb section
        // is null, so callers never receive null.
        return (app ?? new AppSettings()).Tmdb ?? new TmdbSettings();
    }

    private async Task<int> SearchMovieIdAsync(string title, int? year, TmdbSettings settings, CancellationToken ct)
    {
        var q = Uri.EscapeDataString(title);
        var url = $"{BaseUrl}/search/movie?api_key={Uri.EscapeDataString(settings.ApiKey)}&query={q}&language={Uri.EscapeDataString(settings.Language)}";
        // The year filter is added only when the normalizer found a year.
        if (year != null) url += $"&year={year.Value}";

        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        // 0 serves as the not-found marker. Callers treat any id <= 0 as no match, and that
        // includes a non-success HTTP status.
        if (!resp.IsSuccessStatusCode) return 0;

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var parsed = JsonSerializer.Deserialize<TmdbSearchResponse<TmdbSearchMovieResult>>(json, _jsonOptions);
        if (parsed?.Results == null || parsed.Results.Count == 0) return 0;

        // Only the first result is used, in the order the API returned them.
        return parsed.Results[0].Id;
    }

    private async Task<TmdbMovieInfo?> GetMovieDetailsAsync(int id, TmdbSettings settings, CancellationToken ct)
    {
        // append_to_response=credits folds cast and crew into this single response, which is what
        // dto.Credits reads below.
        var url =
            $"{BaseUrl}/movie/{id}?api_key={Uri.EscapeDataString(settings.ApiKey)}&language={Uri.EscapeDataString(settings.Language)}&append_to_response=credits";

        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var dto = JsonSerializer.Deserialize<TmdbMovieDetailsDto>(json, _jsonOptions);
        if (dto == null) return null;

        var info = new TmdbMovieInfo
        {
            Id = dto.Id,
            Title = dto.Title ?? "",
            Overview = dto.Overview,
            ReleaseYear = TryYear(dto.ReleaseDate),
            Rating = dto.VoteAverage,
            RuntimeMinutes = dto.Runtime,
            Genres = MapGenres(dto.Genres),
            TmdbPosterUrl = BuildImg(dto.PosterPath),
            TmdbBackdropUrl = BuildImg(dto.BackdropPath)
        };

        // Cast is sorted by billing Order, trimmed, stripped of blanks, deduplicated ignoring
        // case, then capped at 10. With no credits the list is empty rather than null.
        info.Cast = dto.Credits?.Cast?
            .OrderBy(x => x.Order)
            .Select(x => (x.Name ?? "").Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList() ?? new List<string>();

        // Only crew members whose Job equals Director, ignoring case, are kept, up to 4 distinct
        // names.
        info.Directors = dto.Credits?.Crew?
            .Where(x => string.Equals(x.Job, "Director", StringComparison.OrdinalIgnoreCase))
            .Select(x => (x.Name ?? "").Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList() ?? new List<string>();

        return info;
    }

    private async Task<int> SearchTvIdAsync(string title, TmdbSettings settings, CancellationToken ct)
    {
        var q = Uri.EscapeDataString(title);
        var url = $"{BaseUrl}/search/tv?api_key={Uri.EscapeDataString(settings.ApiKey)}&query={q}&language={Uri.EscapeDataString(settings.Language)}";

        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return 0;

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var parsed = JsonSerializer.Deserialize<TmdbSearchResponse<TmdbSearchTvResult>>(json, _jsonOptions);
        if (parsed?.Results == null || parsed.Results.Count == 0) return 0;

        return parsed.Results[0].Id;
    }

    private async Task<TmdbSeriesInfo?> GetTvDetailsAsync(int id, TmdbSettings settings, CancellationToken ct)
    {
        var url =
            $"{BaseUrl}/tv/{id}?api_key={Uri.EscapeDataString(settings.ApiKey)}&language={Uri.EscapeDataString(settings.Language)}&append_to_response=credits";

        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) return null;

        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var dto = JsonSerializer.Deserialize<TmdbTvDetailsDto>(json, _jsonOptions);
        if (dto == null) return null;

        var info = new TmdbSeriesInfo
        {
            Id = dto.Id,
            Name = dto.Name ?? "",
            Overview = dto.Overview,
            FirstAirYear = TryYear(dto.FirstAirDate),
            Rating = dto.VoteAverage,
            Genres = MapGenres(dto.Genres),
            TmdbPosterUrl = BuildImg(dto.PosterPath),
            TmdbBackdropUrl = BuildImg(dto.BackdropPath)
        };

        info.Cast = dto.Credits?.Cast?
            .OrderBy(x => x.Order)
            .Select(x => (x.Name ?? "").Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList() ?? new List<string>();

        // Creators come from the top-level CreatedBy list rather than from credits, keeping up to
        // 4 distinct non-blank names.
        info.Creators = dto.CreatedBy?
            .Select(x => (x.Name ?? "").Trim())
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList() ?? new List<string>();

        return info;
    }

    private static int? TryYear(string? date)
    {
        if (string.IsNullOrWhiteSpace(date)) return null;
        // Reads the first four characters as the year, so "2021-10-22" gives 2021. Shorter strings
        // or non-numeric prefixes give null.
        if (date.Length >= 4 && int.TryParse(date[..4], out var y)) return y;
        return null;
    }

    /// <summary>
    /// Always returns a list, which is empty when genres is null; null entries and blank names are
    /// skipped.
    /// </summary>
    private static List<string> MapGenres(List<TmdbGenreDto>? genres)
    {
        var list = new List<string>();
        if (genres == null) return list;

        foreach (var g in genres)
        {
            var name = (g?.Name ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(name)) list.Add(name);
        }
        return list;
    }

    private static string? BuildImg(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Values already starting with http are returned unchanged, while a relative path such as
        // "/abc.jpg" is appended to ImgBase.
        if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return path;
        return ImgBase + path;
    }
}
