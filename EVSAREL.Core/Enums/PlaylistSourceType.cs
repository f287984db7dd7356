/*
 * Tags which fields of a ProfilePlaylistSource are in use; its factory methods set every kind
 * except None.
 */
namespace EVSAREL.Core.Enums;

public enum PlaylistSourceType
{
  M3U_Url,
  M3U_File,
  Xtream,
  Stalker,
  None
}
