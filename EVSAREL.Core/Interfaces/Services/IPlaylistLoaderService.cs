/*
 * Turns a playlist source into a flat list of PlaylistItem: M3U by URL, Xtream by server,
 * credentials and MAC address, or Stalker by portal URL and MAC address.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EVSAREL.Core.Models.Playlists;

namespace EVSAREL.Core.Interfaces.Services;

public interface IPlaylistLoaderService
{
  Task<IReadOnlyList<PlaylistItem>> LoadM3UAsync(string url);

  Task<IReadOnlyList<PlaylistItem>> LoadXtreamAsync(
    string serverUrl,
    string username,
    string password,
    string macAddress);

  Task<IReadOnlyList<PlaylistItem>> LoadStalkerAsync(
    string portalUrl,
    string macAddress);
}
