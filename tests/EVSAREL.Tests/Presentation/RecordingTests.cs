/*
 * Tests the single shared RecordingService: one recording at a time into a chosen folder, refusal
 * of unusable starts, and cleanup after a failed stream. A loopback server holds its reply until
 * the test releases it, which keeps the recorder busy long enough to check that a second start and
 * a folder change are both refused.
 */
using EVSAREL.Presentation.Services;
using Xunit;

namespace EVSAREL.Tests;

// One class: the recorder is process-wide.
public class RecordingTests
{
    private static readonly RecordingService Recorder = RecordingService.Instance;

    private static async Task WaitUntilIdle()
    {
        // Polls every 50 ms, up to 100 times (about 5 s), then asserts.
        for (var i = 0; i < 100 && Recorder.IsRecording; i++) await Task.Delay(50);
        Assert.False(Recorder.IsRecording);
    }

    [Fact]
    public async Task Stream_is_recorded_into_the_chosen_folder_one_at_a_time()
    {
        var folder = Path.Combine(TestEnvironment.Root, "rec-" + Guid.NewGuid().ToString("N"));
        Recorder.SetDirectory(folder);
        // 300,000 bytes of a repeating 0 to 255 pattern, so the saved file can be compared byte
        // for byte.
        var body = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
        using var release = new ManualResetEventSlim();
        // Each request blocks until release is set or 10 s pass, so the recording is still active
        // during the checks below.
        using var server = new LoopbackServer(_ => { release.Wait(10_000); return (200, body); });
        try
        {
            // StartAsync returns while the server is still holding the download open.
            await Recorder.StartAsync("News 24/7", server.BaseUrl + "/live/1.ts");
            Assert.True(Recorder.IsRecording);
            Assert.Equal("News 24/7", Recorder.ActiveChannelName);
            await Assert.ThrowsAsync<InvalidOperationException>(() => Recorder.StartAsync("Other", server.BaseUrl + "/live/2.ts"));
            // The folder cannot change while a recording runs.
            Assert.Throws<InvalidOperationException>(() => Recorder.SetDirectory(folder + "-other"));
        }
        finally { release.Set(); }

        await WaitUntilIdle();
        var file = Assert.Single(Directory.GetFiles(folder));
        // The slash in the channel name becomes an underscore, followed by an eight-digit and a
        // six-digit stamp and the .ts extension.
        Assert.Matches(@"^News 24_7_\d{8}_\d{6}\.ts$", Path.GetFileName(file));
        Assert.Equal(body, File.ReadAllBytes(file));
        // A single request shows that the refused second start never reached the server.
        Assert.Single(server.Hits);
        Assert.Null(Recorder.ActiveFilePath);
    }

    [Theory]
    [InlineData("News", "http://127.0.0.1:9/live/index.m3u8", typeof(InvalidOperationException))]
    [InlineData("News", "http://127.0.0.1:9/live/INDEX.M3U8?token=1", typeof(InvalidOperationException))]
    [InlineData(" ", "http://127.0.0.1:9/live/1.ts", typeof(ArgumentException))]
    [InlineData("News", "not a url", typeof(ArgumentException))]
    public async Task Unusable_start_is_refused(string channel, string url, Type error)
    {
        // Playlists ending in .m3u8, in any case and even with a query, are refused with
        // InvalidOperationException; a blank channel or a non-URL gives ArgumentException.
        Assert.IsType(error, await Record.ExceptionAsync(() => Recorder.StartAsync(channel, url)));
        Assert.False(Recorder.IsRecording);
    }

    [Fact]
    public async Task Failed_stream_leaves_no_file_and_frees_the_recorder()
    {
        var folder = Path.Combine(TestEnvironment.Root, "rec-" + Guid.NewGuid().ToString("N"));
        Recorder.SetDirectory(folder);
        using var server = new LoopbackServer(_ => LoopbackServer.Text("gone", 404));
        // Only a failure inside the first 250 ms reaches the caller, so a slow run may see none.
        var error = await Record.ExceptionAsync(() => Recorder.StartAsync("News", server.BaseUrl + "/live/1.ts"));
        // Either outcome is accepted; the message shows any other exception.
        Assert.True(error is null or HttpRequestException, error?.ToString());
        await WaitUntilIdle();
        // No partial file is left behind.
        Assert.Empty(Directory.GetFiles(folder));
        Assert.Null(Recorder.ActiveChannelName);
    }
}
