namespace EVSAREL.Core.Models.Profiles;

/// <summary>
/// A stored profile; the property names are the JSON format of the profiles file.
/// </summary>
public sealed class UserProfile
{
  public Guid Id { get; set; }
  public string Name { get; set; } = "";
  public bool IsActive { get; set; }
  public DateTime CreatedAt { get; set; }
  /// <summary>
  /// Null until a source is set.
  /// </summary>
  public ProfilePlaylistSource? PlaylistSource { get; set; }
}
