/*
 * A stream player that can play, stop, toggle pause, set volume on a 0 to 100 scale and mute.
 */
namespace EVSAREL.Core.Interfaces.Services;

public interface IPlayerService
{
  void Play(string streamUrl);
  void Stop();
  void TogglePause();

  void SetVolume(int volume0to100);
  int GetVolume();

  void SetMute(bool isMuted);
  bool GetMute();

  bool IsPlaying();
}
