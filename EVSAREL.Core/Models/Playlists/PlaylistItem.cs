/*
 * One playlist entry: the stream URL, empty by default, plus an optional name, group and logo,
 * guide tags, and catch-up, timeshift and archive attributes, all kept as raw strings, day counts
 * included.
 */
namespace EVSAREL.Core.Models.Playlists;

public sealed class PlaylistItem
{
  public string Url { get; set; } = string.Empty;
  public string? Name { get; set; }
  public string? Group { get; set; }
  public string? LogoUrl { get; set; }

  public string? TvgId { get; set; }
  public string? TvgName { get; set; }

  public string? Catchup { get; set; }
  public string? CatchupDays { get; set; }
  public string? CatchupSource { get; set; }

  public string? Timeshift { get; set; }
  public string? TimeshiftDays { get; set; }

  public string? Archive { get; set; }
  public string? ArchiveDays { get; set; }
}
