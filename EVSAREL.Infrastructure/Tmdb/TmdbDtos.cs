/*
 * Deserialization targets for TMDB JSON. The two search shapes carry only an Id per hit inside a
 * generic Results wrapper. The movie and TV detail shapes nest genres and credits (cast with
 * order, crew with job), and the TV shape adds creators. Multi-word keys get explicit
 * JsonPropertyName attributes, and every reference or optional number is nullable, so absent
 * fields deserialize as null instead of failing.
 */
using System.Text.Json.Serialization;

namespace EVSAREL.Infrastructure.Tmdb;

// Wire types of the TMDB responses that TmdbService reads; snake_case fields are mapped by name.

internal sealed class TmdbSearchResponse<T>
{
    /// <summary>
    /// Null when the response has no results key; an empty array gives an empty list.
    /// </summary>
    public List<T>? Results { get; set; }
}

internal sealed class TmdbSearchMovieResult
{
    public int Id { get; set; }
}

internal sealed class TmdbSearchTvResult
{
    public int Id { get; set; }
}

internal sealed class TmdbGenreDto
{
    public string? Name { get; set; }
}

internal sealed class TmdbCastDto
{
    public string? Name { get; set; }
    public int Order { get; set; }
}

internal sealed class TmdbCrewDto
{
    public string? Name { get; set; }
    public string? Job { get; set; }
}

internal sealed class TmdbCreditsDto
{
    public List<TmdbCastDto>? Cast { get; set; }
    public List<TmdbCrewDto>? Crew { get; set; }
}

internal sealed class TmdbCreatorDto
{
    public string? Name { get; set; }
}

internal sealed class TmdbMovieDetailsDto
{
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? Overview { get; set; }
    /// <summary>
    /// Kept as text rather than DateTime, so an empty or partial date string still deserializes.
    /// </summary>
    [JsonPropertyName("release_date")] public string? ReleaseDate { get; set; }
    [JsonPropertyName("vote_average")] public double? VoteAverage { get; set; }
    public int? Runtime { get; set; }
    public List<TmdbGenreDto>? Genres { get; set; }
    /// <summary>
    /// Holds TMDB's relative image path, not a full URL.
    /// </summary>
    [JsonPropertyName("poster_path")] public string? PosterPath { get; set; }
    [JsonPropertyName("backdrop_path")] public string? BackdropPath { get; set; }
    public TmdbCreditsDto? Credits { get; set; }
}

internal sealed class TmdbTvDetailsDto
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Overview { get; set; }
    [JsonPropertyName("first_air_date")] public string? FirstAirDate { get; set; }
    [JsonPropertyName("vote_average")] public double? VoteAverage { get; set; }
    public List<TmdbGenreDto>? Genres { get; set; }
    [JsonPropertyName("poster_path")] public string? PosterPath { get; set; }
    [JsonPropertyName("backdrop_path")] public string? BackdropPath { get; set; }
    public TmdbCreditsDto? Credits { get; set; }
    [JsonPropertyName("created_by")] public List<TmdbCreatorDto>? CreatedBy { get; set; }
}
