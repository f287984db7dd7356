/*
 * Records one live MPEG-TS HTTP stream at a time by copying the response body straight to a .ts
 * file until the stream ends, fails or is cancelled. StartAsync validates input, builds the file
 * path and launches RunRecordingAsync under _gate, and StopAsync cancels that task and waits for
 * it. The task, token source, channel and file path are shared state guarded by _gate. StopAsync
 * and the recording's own finally block both clear that state, each only if it still belongs to
 * their recording. The output folder is saved in a text file under the roaming application data
 * folder and reloaded at construction.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EVSAREL.Presentation.Services;

public sealed class RecordingService
{
    private static readonly Lazy<RecordingService> LazyInstance = new(() => new RecordingService());

    public static RecordingService Instance => LazyInstance.Value;

    private readonly HttpClient _http;
    private readonly object _gate = new();
    private readonly string _stateDirectory;
    private readonly string _directoryStatePath;
    private CancellationTokenSource? _cts;
    private Task? _recordingTask;
    private string? _activeChannelName;
    private string? _activeFilePath;
    private string _recordingsDirectoryPath;

    private RecordingService()
    {
        _http = new HttpClient();
        // No client timeout: a recording lasts until the stream ends, an error occurs or StopAsync
        // cancels it.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("BumPlayer-Windows/1.0");
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("*/*"));

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _stateDirectory = Path.Combine(appData, "EVSAREL");
        _directoryStatePath = Path.Combine(_stateDirectory, "recording_directory.txt");
        _recordingsDirectoryPath = LoadDirectory();
        Directory.CreateDirectory(_recordingsDirectoryPath);
    }

    public bool IsRecording
    {
        // True only while a task exists and has not finished, so a completed task that was not yet
        // cleared counts as not recording.
        get { lock (_gate) return _recordingTask != null && !_recordingTask.IsCompleted; }
    }

    public string? ActiveChannelName
    {
        get { lock (_gate) return _activeChannelName; }
    }

    public string? ActiveFilePath
    {
        get { lock (_gate) return _activeFilePath; }
    }

    public string RecordingsDirectoryPath
    {
        get { lock (_gate) return _recordingsDirectoryPath; }
    }

    public async Task StartAsync(string channelName, string streamUrl)
    {
        channelName = (channelName ?? "").Trim();
        streamUrl = (streamUrl ?? "").Trim();
        if (channelName.Length == 0) throw new ArgumentException("Channel name is empty.", nameof(channelName));
        if (!Uri.TryCreate(streamUrl, UriKind.Absolute, out _)) throw new ArgumentException("Stream URL is invalid.", nameof(streamUrl));
        if (LooksLikeHls(streamUrl)) throw new InvalidOperationException("HLS (.m3u8) recording is not supported. Use MPEGTS (.ts) for Live TV recording.");

        Task task;
        lock (_gate)
        {
            // Only one recording at a time is allowed; the check and the state writes share one
            // lock, so two concurrent starts cannot both pass.
            if (_recordingTask != null && !_recordingTask.IsCompleted)
                throw new InvalidOperationException("Recording already running: " + _activeChannelName);

            Directory.CreateDirectory(_recordingsDirectoryPath);
            // The name is the sanitized channel plus a local timestamp to the second, e.g. channel
            // 'A/B  news' gives 'A_B news_yyyyMMdd_HHmmss.ts' with the digits filled in.
            var fileName = $"{SanitizeFileName(channelName)}_{DateTime.Now:yyyyMMdd_HHmmss}.ts";
            var path = Path.Combine(_recordingsDirectoryPath, fileName);
            var cts = new CancellationTokenSource();
            _cts = cts;
            _activeChannelName = channelName;
            _activeFilePath = path;
            task = RunRecordingAsync(streamUrl, path, cts.Token);
            _recordingTask = task;
        }

        // Waits at most 250 ms so that early failures, such as a refused connection or a
        // non-success status, reach the caller as an exception; otherwise the method returns while
        // recording continues in the background.
        await Task.WhenAny(task, Task.Delay(250));
        if (task.IsFaulted) await task;
    }

    public async Task StopAsync()
    {
        Task? task;
        CancellationTokenSource? cts;
        // State is copied under the lock and the task is awaited outside it, because the
        // recording's own cleanup also needs _gate.
        lock (_gate)
        {
            task = _recordingTask;
            cts = _cts;
        }

        if (task == null)
            return;

        try
        {
            // Cancel is wrapped because the recording's finally may already have disposed this
            // token source.
            cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            // Exceptions other than cancellation, such as an HTTP error, still reach the caller
            // after the cleanup below runs.
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (_gate)
            {
                // A newer recording started after this one ended is left alone.
                if (ReferenceEquals(_recordingTask, task))
                {
                    _cts?.Dispose();
                    _cts = null;
                    _recordingTask = null;
                    _activeChannelName = null;
                    _activeFilePath = null;
                }
            }
        }
    }

    public void SetDirectory(string path)
    {
        path = (path ?? "").Trim();
        if (path.Length == 0) throw new ArgumentException("Recording directory is empty.", nameof(path));

        lock (_gate)
        {
            if (_recordingTask != null && !_recordingTask.IsCompleted)
                throw new InvalidOperationException("Stop the active recording before changing the recording directory.");

            // The folder is created before it is assigned, so a path that cannot be created throws
            // and leaves the current folder unchanged; the path is then saved so LoadDirectory
            // restores it on the next start.
            Directory.CreateDirectory(path);
            _recordingsDirectoryPath = path;
            Directory.CreateDirectory(_stateDirectory);
            File.WriteAllText(_directoryStatePath, path, Encoding.UTF8);
        }
    }

    private async Task RunRecordingAsync(string streamUrl, string filePath, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, streamUrl);
            request.Headers.TryAddWithoutValidation("Accept", "*/*");
            request.Headers.TryAddWithoutValidation("Connection", "keep-alive");

            // ResponseHeadersRead returns once the headers arrive, so the endless body is streamed
            // rather than buffered in memory.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // FileShare.Read lets other processes open the file for reading while it grows; the
            // file and the copy both use 256 KB buffers.
            await using var output = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read, 256 * 1024, useAsync: true);
            await input.CopyToAsync(output, 256 * 1024, ct).ConfigureAwait(false);
            await output.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Clears shared state only if it still describes this file, so a later recording
            // started after StopAsync's cleanup is not wiped.
            lock (_gate)
            {
                if (string.Equals(_activeFilePath, filePath, StringComparison.OrdinalIgnoreCase))
                {
                    _cts?.Dispose();
                    _cts = null;
                    _recordingTask = null;
                    _activeChannelName = null;
                    _activeFilePath = null;
                }
            }
        }
    }

    private string LoadDirectory()
    {
        try
        {
            // A missing, blank or unreadable state file falls back to a Recordings subfolder of
            // the user's Documents folder.
            if (File.Exists(_directoryStatePath))
            {
                var saved = File.ReadAllText(_directoryStatePath).Trim();
                if (saved.Length > 0) return saved;
            }
        }
        catch
        {
        }

        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(documents, "BumPlayer", "Recordings");
    }

    private static bool LooksLikeHls(string url)
    {
        try
        {
            var withoutQuery = url.Split(new[] { '?', '#' })[0];
            return withoutQuery.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return url.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
        var cleaned = new string(chars);
        // Runs of spaces, tabs and line breaks collapse into single spaces, then the result is cut
        // to 80 characters; an empty result becomes 'Recording'.
        cleaned = string.Join(" ", cleaned.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length > 80) cleaned = cleaned[..80];
        return string.IsNullOrWhiteSpace(cleaned) ? "Recording" : cleaned.Trim();
    }
}
