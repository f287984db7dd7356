/*
 * Stores a profile's playlist source as a tagged record, where SourceType says which fields apply.
 * Each of the four factory methods sets its own fields, turns null arguments into empty strings
 * and sets every other field to null. A source built through them therefore never carries values
 * left over from another kind.
 */
using EVSAREL.Core.Enums;

namespace EVSAREL.Core.Models.Profiles;

public sealed class ProfilePlaylistSource
{
  /// <summary>
  /// A source built with new() instead of a factory has M3U_Url here, the enum's zero value, and
  /// not None.
  /// </summary>
  public PlaylistSourceType SourceType { get; set; }

  // M3U from URL
  public string? M3U_Url { get; set; }

  // M3U from file
  public string? M3U_FilePath { get; set; }

  // Xtream Codes
  public string? XtreamServer { get; set; }
  public string? XtreamUsername { get; set; }
  public string? XtreamPassword { get; set; }

  // Stalker
  public string? StalkerPortalUrl { get; set; }
  /// <summary>
  /// Only CreateStalker fills this; CreateXtream leaves it null even though Xtream loading takes a
  /// MAC address.
  /// </summary>
  public string? MacAddress { get; set; }

  public static ProfilePlaylistSource CreateM3U_Url(string url) => new()
  {
    SourceType = PlaylistSourceType.M3U_Url,
    M3U_Url = url ?? string.Empty,
    M3U_FilePath = null,
    XtreamServer = null,
    XtreamUsername = null,
    XtreamPassword = null,
    StalkerPortalUrl = null,
    MacAddress = null
  };

  public static ProfilePlaylistSource CreateM3U_File(string filePath) => new()
  {
    SourceType = PlaylistSourceType.M3U_File,
    M3U_FilePath = filePath ?? string.Empty,
    M3U_Url = null,
    XtreamServer = null,
    XtreamUsername = null,
    XtreamPassword = null,
    StalkerPortalUrl = null,
    MacAddress = null
  };

  public static ProfilePlaylistSource CreateXtream(string server, string username, string password) => new()
  {
    SourceType = PlaylistSourceType.Xtream,
    XtreamServer = server ?? string.Empty,
    XtreamUsername = username ?? string.Empty,
    XtreamPassword = password ?? string.Empty,
    M3U_Url = null,
    M3U_FilePath = null,
    StalkerPortalUrl = null,
    MacAddress = null
  };

  public static ProfilePlaylistSource CreateStalker(string portalUrl, string macAddress) => new()
  {
    SourceType = PlaylistSourceType.Stalker,
    StalkerPortalUrl = portalUrl ?? string.Empty,
    MacAddress = macAddress ?? string.Empty,
    M3U_Url = null,
    M3U_FilePath = null,
    XtreamServer = null,
    XtreamUsername = null,
    XtreamPassword = null
  };
}
