/*
 * Immutable playback progress for one playlist URL; resume is offered only when the entry is
 * unwatched, at least 30 seconds in and short of the duration.
 */
using System;

namespace EVSAREL.Presentation.Services;

public sealed record WatchEntry(
    Guid PlaylistId,
    string Url,
    string Title,
    long PositionMs = 0,
    long DurationMs = 0,
    bool Watched = false,
    DateTimeOffset UpdatedAt = default)
{
    public bool CanResume => !Watched && PositionMs >= 30_000 && DurationMs > PositionMs;
    public string ProgressText => Watched ? "Watched" : $"{TimeSpan.FromMilliseconds(PositionMs):hh\\:mm\\:ss} / {TimeSpan.FromMilliseconds(DurationMs):hh\\:mm\\:ss}";
}
