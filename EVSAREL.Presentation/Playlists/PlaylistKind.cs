namespace EVSAREL.Presentation.Playlists;

/// <summary>
/// The bucket PlaylistCategorization puts an item or group in.
/// </summary>
public enum PlaylistKind
{
    Live,
    Vod,
    Series
}
