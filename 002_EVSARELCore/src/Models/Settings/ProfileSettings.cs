using EVSAREL.Core.Models.Playlists;

namespace EVSAREL.Core.Models.Settings;

/// <summary>
/// Per-profile settings; a null Playlist means the profile has no source yet.
/// </summary>
public sealed class ProfileSettings
{
  public PlaylistSource? Playlist { get; set; }
}
