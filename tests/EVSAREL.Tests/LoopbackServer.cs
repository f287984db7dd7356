/*
 * Serves scripted HTTP answers to tests over loopback. The constructor finds a free port by
 * briefly binding a TcpListener to port 0, then opens an HttpListener on that address and starts a
 * background loop. Each request is queued in Hits before the answer callback picks its status and
 * body, so requests answered with errors are counted too. Dispose closes the listener, which ends
 * the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EVSAREL.Tests;

/// <summary>A small HTTP server on a free 127.0.0.1 port that records every request it answers.</summary>
internal sealed class LoopbackServer : IDisposable
{
    public sealed record Hit(string RawUrl, string Path, System.Collections.Specialized.NameValueCollection Query, WebHeaderCollection Headers);

    private readonly HttpListener _listener = new();
    private readonly Func<Hit, (int Status, byte[] Body)> _answer;
    public ConcurrentQueue<Hit> Hits { get; } = new();
    public string BaseUrl { get; }

    public LoopbackServer(Func<Hit, (int Status, byte[] Body)> answer)
    {
        _answer = answer;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// Encodes the body as UTF-8; the status defaults to 200.
    /// </summary>
    public static (int, byte[]) Text(string body, int status = 200) => (status, Encoding.UTF8.GetBytes(body));

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener in Dispose makes the pending wait throw, which ends the loop
            // quietly.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var r = ctx.Request;
            var hit = new Hit(r.RawUrl ?? "", r.Url!.AbsolutePath, r.QueryString, (WebHeaderCollection)r.Headers);
            Hits.Enqueue(hit);
            var (status, body) = _answer(hit);
            ctx.Response.StatusCode = status;
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
