// TEMPORARY SKELETON - to be replaced by the full window
using System.Windows;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Presentation.Services;
namespace EVSAREL.Presentation.Views.Player
{
    public partial class FullscreenPlayerWindow : Window
    {
        public FullscreenPlayerWindow(LibVLCSharp.Shared.MediaPlayer mediaPlayer, string title, string subtitle, WatchEntry? history) { }
        public bool StartInTrueFullscreen { get; set; }
        public bool ReturnToPreviewOnEscape { get; set; }
        public void SetEpgContext(IEpgService? epg, string? epgChannelId, string? channelName) { }
        public event Action? RequestChannelNext;
        public event Action? RequestChannelPrev;
        public event Action? RequestCloseAll;
        public void DetachPlayerSurface() { }
    }
}
