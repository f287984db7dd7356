// Stand-in for LibVLCSharp.WPF's VideoView, which the package registry does not serve.
// It keeps the assembly name and the members the app uses (MediaPlayer, Dispose) so the
// views build and the player runs; it draws no video, only a black surface.
using System.Windows.Controls;
using System.Windows.Media;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public VideoView()
    {
        Background = Brushes.Black;
    }

    /// <summary>The player whose video this surface would show.</summary>
    public LibVLCSharp.Shared.MediaPlayer? MediaPlayer { get; set; }

    public void Dispose()
    {
        MediaPlayer = null;
    }
}
