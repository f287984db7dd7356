using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using EVSAREL.Infrastructure.Services;
using Xunit;

namespace EVSAREL.Tests;

// PlayerService queues audio re-applies for about 1.3 s after Play; disposing before they ran
// crashes the process, so a played instance is disposed only after a 2 s margin. A new libVLC
// instance beside another one's audio calls has crashed it too: the "libVLC" classes run apart.
[Collection("libVLC")]
public class PlayerServiceTests
{
    private static readonly string AudioFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EVSAREL", "player_audio.json");

    private static string WriteWav(int seconds)
    {
        const int rate = 8000;
        var path = Path.Combine(TestEnvironment.Root, $"tone-{Guid.NewGuid():N}.wav");
        using var w = new BinaryWriter(File.Create(path));
        var data = rate * seconds * 2;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        for (var i = 0; i < rate * seconds; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        return path;
    }

    private static (int Volume, bool Muted) Persisted()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(AudioFile));
        return (doc.RootElement.GetProperty("Volume").GetInt32(), doc.RootElement.GetProperty("Muted").GetBoolean());
    }

    [Fact]
    public async Task Plays_a_local_wav_file_uri()
    {
        var uri = new Uri(WriteWav(5)).AbsoluteUri;
        var player = new PlayerService();
        var clock = Stopwatch.StartNew();

        player.Play(uri);
        var playing = false;
        while (!(playing = player.IsPlaying()) && clock.Elapsed < TimeSpan.FromSeconds(8))
            await Task.Delay(50);

        Assert.Equal(uri, player.CurrentUrl);
        Assert.True(playing);

        var left = TimeSpan.FromSeconds(2) - clock.Elapsed;
        if (left > TimeSpan.Zero) await Task.Delay(left);
        player.Stop();
        Assert.False(player.IsPlaying());
        player.Dispose();
    }

    [Fact]
    public async Task Stop_while_a_stream_reaches_playing_does_not_hang()
    {
        var uri = new Uri(WriteWav(5)).AbsoluteUri;
        var player = new PlayerService();
        var gate = typeof(PlayerService).GetField("_gate", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(player)!;
        using var held = new ManualResetEventSlim();
        Task? stop = null;
        // Just before the stream reports playing, on the player's own thread, a Stop call starts
        // and holds the player's lock, as it does when the user stops at that moment.
        player.MediaPlayer.LengthChanged += (_, _) =>
        {
            if (stop != null) return;
            stop = Task.Run(() => { lock (gate) { held.Set(); Thread.Sleep(300); player.Stop(); } });
            held.Wait();
        };

        player.Play(uri);
        var clock = Stopwatch.StartNew();
        while (stop == null && clock.Elapsed < TimeSpan.FromSeconds(8)) await Task.Delay(20);
        await stop!.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(player.IsPlaying());

        await Task.Delay(2000);
        player.Dispose();
    }

    [Fact]
    public void Volume_and_mute_follow_their_rules_and_are_persisted()
    {
        if (File.Exists(AudioFile)) File.Delete(AudioFile);
        using var player = new PlayerService();

        player.SetVolume(150);
        Assert.Equal((100, false), (player.GetVolume(), player.GetMute()));
        Assert.Equal((100, false), Persisted());

        // Muting reports volume 0 but keeps the level for unmuting.
        player.SetVolume(40);
        player.SetMute(true);
        Assert.Equal((0, true), (player.GetVolume(), player.GetMute()));
        Assert.Equal((40, true), Persisted());
        player.SetMute(false);
        Assert.Equal((40, false), (player.GetVolume(), player.GetMute()));

        // Volume 0 (or below) means muted; unmuting from there comes back audible.
        player.SetVolume(-5);
        Assert.Equal((0, true), (player.GetVolume(), player.GetMute()));
        Assert.Equal((0, true), Persisted());
        player.SetMute(false);
        Assert.Equal((100, false), (player.GetVolume(), player.GetMute()));

        // The file is the source of truth, also for a new player.
        File.WriteAllText(AudioFile, """{"Volume":25,"Muted":false}""");
        Assert.Equal(25, player.GetVolume());
        using var second = new PlayerService();
        Assert.Equal((25, false), (second.GetVolume(), second.GetMute()));
    }
}
