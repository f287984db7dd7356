/*
 * Clears the title display and the marquee text that LibVLC draws on a media player's video.
 * ShowNowNextAsync draws nothing: it hides any overlay and completes at once. The constructor only
 * checks that an EPG service was given.
 */
using System;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using EVSAREL.Core.Interfaces.Services;

namespace EVSAREL.Presentation.Services
{
    public sealed class EpgOverlayService
    {
        public EpgOverlayService(IEpgService epg)
        {
            _ = epg ?? throw new ArgumentNullException(nameof(epg));
        }

        public Task ShowNowNextAsync(MediaPlayer? mp, string? epgChannelId)
        {
            Hide(mp);
            return Task.CompletedTask;
        }

        public void Hide(MediaPlayer? mp)
        {
            if (mp is null) return;

            // Each setting has its own try so that one failing call does not stop the rest, and
            // each failure is ignored.
            try
            {
                mp.SetVideoTitleDisplay(Position.Disable, 0);
            }
            catch
            {
            }

            try
            {
                mp.SetMarqueeInt(VideoMarqueeOption.Enable, 0);
            }
            catch
            {
            }

            try
            {
                mp.SetMarqueeString(VideoMarqueeOption.Text, "");
            }
            catch
            {
            }

            try
            {
                mp.SetMarqueeInt(VideoMarqueeOption.Timeout, 0);
            }
            catch
            {
            }
        }
    }
}
