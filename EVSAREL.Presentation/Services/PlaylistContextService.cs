/*
 * Shares the loaded playlist items and the EPG URL across the app and raises PlaylistChanged after
 * each change. The EPG URL starts from the saved custom URL, and every change to it is written
 * back to the EPG settings store, so the last resolved URL comes back on the next start. The items
 * themselves are held only in memory.
 */
using System.Collections.Generic;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Playlists;

namespace EVSAREL.Presentation.Services;

public sealed class PlaylistContextService : IPlaylistContextService
{
    private IReadOnlyList<PlaylistItem> _items = System.Array.Empty<PlaylistItem>();

    public IReadOnlyList<PlaylistItem> Items => _items;

    public string? EpgUrl { get; private set; }

    public event System.EventHandler? PlaylistChanged;

    public PlaylistContextService()
    {
        var settings = EpgSettingsStore.Load();
        if (!string.IsNullOrWhiteSpace(settings.CustomEpgUrl))
            EpgUrl = settings.CustomEpgUrl.Trim();
    }

    /// <summary>
    /// Replaces the items only; EpgUrl and the saved settings stay as they are.
    /// </summary>
    public void SetPlaylist(IReadOnlyList<PlaylistItem> items)
    {
        _items = items ?? System.Array.Empty<PlaylistItem>();
        PlaylistChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void SetPlaylist(IReadOnlyList<PlaylistItem> items, string? epgUrl)
    {
        _items = items ?? System.Array.Empty<PlaylistItem>();
        // A blank URL becomes null and any other is trimmed, so " guide.xml " is stored as
        // "guide.xml".
        EpgUrl = string.IsNullOrWhiteSpace(epgUrl) ? null : epgUrl.Trim();
        PersistResolvedEpg(EpgUrl);
        PlaylistChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void SetEpgUrl(string? epgUrl)
    {
        EpgUrl = string.IsNullOrWhiteSpace(epgUrl) ? null : epgUrl.Trim();
        PersistResolvedEpg(EpgUrl);
        PlaylistChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public void Clear()
    {
        _items = System.Array.Empty<PlaylistItem>();

        EpgUrl = null;
        // Clearing also removes the saved custom EPG URL, so the next start begins without one.
        PersistResolvedEpg(null);
        PlaylistChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private static void PersistResolvedEpg(string? epgUrl)
    {
        try
        {
            // The settings are reloaded first so that the other saved fields are kept and only
            // CustomEpgUrl changes.
            var cfg = EpgSettingsStore.Load();
            cfg.CustomEpgUrl = string.IsNullOrWhiteSpace(epgUrl) ? null : epgUrl.Trim();
            EpgSettingsStore.Save(cfg);
        }
        catch
        {
            // Best-effort persistence only.
        }
    }
}
