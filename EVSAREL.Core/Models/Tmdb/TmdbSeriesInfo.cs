namespace EVSAREL.Core.Models.Tmdb;

/// <summary>
/// Series metadata from TMDB; image fields hold full URLs.
/// </summary>
public sealed class TmdbSeriesInfo
{
  public int Id { get; set; }
  public string Name { get; set; } = "";
  public string? Overview { get; set; }
  public int? FirstAirYear { get; set; }
  public double? Rating { get; set; }
  public List<string> Genres { get; set; } = new();
  public List<string> Cast { get; set; } = new();
  public List<string> Creators { get; set; } = new();
  public string? TmdbPosterUrl { get; set; }
  public string? TmdbBackdropUrl { get; set; }
}
