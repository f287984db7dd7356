/*
 * Per-profile settings: the profile's playlist source, or null when it has none.
 */
using EVSAREL.Core.Models.Playlists;
using EVSAREL.Core.Models.Profiles;

namespace EVSAREL.Core.Models.Settings;

public sealed class ProfileSettings
{
  public ProfilePlaylistSource? Playlist { get; set; }
}
