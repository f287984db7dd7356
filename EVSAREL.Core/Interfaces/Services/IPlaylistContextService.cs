/*
 * Shared holder for the loaded playlist items and their guide URL. It offers a PlaylistChanged
 * event for listeners, and Clear to drop both.
 */
using System;
using System.Collections.Generic;

using EVSAREL.Core.Models.Playlists;

namespace EVSAREL.Core.Interfaces.Services;

public interface IPlaylistContextService
{
  IReadOnlyList<PlaylistItem> Items { get; }
  string? EpgUrl { get; }

  event EventHandler? PlaylistChanged;

  void SetPlaylist(IReadOnlyList<PlaylistItem> items);
  void SetPlaylist(IReadOnlyList<PlaylistItem> items, string? epgUrl);
  void SetEpgUrl(string? epgUrl);
  void Clear();
}
