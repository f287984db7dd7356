/*
 * Settable model of one movie's TMDB details: the list properties start empty rather than null,
 * while optional numbers, overview and image fields stay null when absent.
 */
namespace EVSAREL.Core.Models.Tmdb;

/// <summary>
/// Movie metadata from TMDB; image fields hold full URLs.
/// </summary>
public sealed class TmdbMovieInfo
{
  public int Id { get; set; }
  public string Title { get; set; } = "";
  public string? Overview { get; set; }
  public int? ReleaseYear { get; set; }
  public double? Rating { get; set; }
  public int? RuntimeMinutes { get; set; }
  public List<string> Genres { get; set; } = new();
  public List<string> Cast { get; set; } = new();
  public List<string> Directors { get; set; } = new();
  public string? TmdbPosterUrl { get; set; }
  public string? TmdbBackdropUrl { get; set; }
}
