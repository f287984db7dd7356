using System.IO.Compression;
using System.Text;
using EVSAREL.Infrastructure.Epg;
using Xunit;

namespace EVSAREL.Tests;

public class XmlTvEpgTests
{
    /// <summary>
    /// A fixed UTC day; every programme time below is built from it with a +0000 offset.
    /// </summary>
    private static readonly DateTimeOffset Day = new(2026, 7, 10, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Times use the XMLTV form "yyyyMMddHHmmss +0000", e.g. hour 18 gives "20260710180000 +0000".
    /// </summary>
    private static string Prog(string channel, int fromHour, int toHour, string title) =>
        $"""<programme start="{Day.AddHours(fromHour):yyyyMMddHHmmss} +0000" stop="{Day.AddHours(toHour):yyyyMMddHHmmss} +0000" channel="{channel}"><title>{title}</title><desc>about {title}</desc></programme>""";

    private static byte[] Document(string body) =>
        Encoding.UTF8.GetBytes($"""<?xml version="1.0" encoding="UTF-8"?><tv>{body}</tv>""");

    private static async Task<XmlTvEpgService> LoadAsync(string body, bool gzip = false)
    {
        var bytes = Document(body);
        if (gzip)
        {
            using var ms = new MemoryStream();
            // The GZipStream must be disposed before ToArray so its final block reaches the
            // buffer; hence the inner using.
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(bytes);
            bytes = ms.ToArray();
        }
        using var server = new LoopbackServer(_ => (200, bytes));
        var epg = new XmlTvEpgService();
        await epg.InitializeAsync(server.BaseUrl + "/guide.xml");
        Assert.True(epg.IsReady);
        return epg;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Guide_loads_plain_and_gzip_with_window_now_next_and_channel_lookup(bool gzip)
    {
        // Programmes out of order on purpose: the guide must sort them.
        var epg = await LoadAsync(
            """<channel id="news.uk"><display-name>News One (UK)</display-name></channel>"""
            + Prog("news.uk", 19, 20, "B") + Prog("news.uk", 18, 19, "A") + Prog("news.uk", 20, 21, "C"), gzip);

        // The window 19–20 holds only B. A ends exactly at 19 and C starts exactly at 20, so
        // programmes that only touch the edges are left out.
        var window = await epg.GetProgramsAsync("news.uk", Day.AddHours(19), Day.AddHours(20));
        var b = Assert.Single(window);
        Assert.Equal(("B", "about B", Day.AddHours(19), Day.AddHours(20)), (b.Title, b.Description, b.Start, b.Stop));

        // At 18:30, A is running and B is next.
        var (now, next) = await epg.GetNowNextAsync("news.uk", Day.AddHours(18.5));
        Assert.Equal(("A", "B"), (now?.Title, next?.Title));

        Assert.Equal("news.uk", epg.ResolveChannelId("news.uk"));
        // The name "News One" still finds the channel whose display name is "News One (UK)".
        Assert.Equal("news.uk", epg.ResolveChannelId(null, "News One"));
        Assert.Null(epg.ResolveChannelId("sport", "Sport One"));
    }

    [Theory]
    [InlineData("""<programme start="bad" stop="20260710190000 +0000" channel="x"><title>Skip</title></programme>""")]
    [InlineData("""<programme start="20260710180000 +0000" channel="x"><title>Skip</title></programme>""")]
    [InlineData("""<programme start="20260710190000 +0000" stop="20260710180000 +0000" channel="x"><title>Skip</title></programme>""")]
    [InlineData("""<programme start="20260710180000 +0000" stop="20260710190000 +0000"><title>Skip</title></programme>""")]
    [InlineData("""<programme start="bad" stop="bad" channel="x"/>""")]
    [InlineData("""<channel><display-name>No id</display-name></channel>""")]
    public async Task Element_after_a_skipped_element_is_kept(string skipped)
    {
        // Each skipped element sits both before and after a valid one. A bad element must not
        // consume the element that follows it, whether a programme or a channel.
        var epg = await LoadAsync(
            """<channel id="x"><display-name>X</display-name></channel>"""
            + skipped + Prog("x", 18, 19, "Kept") + skipped
            + """<channel id="y"><display-name>Y</display-name></channel>""" + Prog("y", 18, 19, "KeptY"));

        var x = await epg.GetProgramsAsync("x", Day, Day.AddDays(1));
        Assert.Equal(["Kept"], x.Select(p => p.Title));
        Assert.Equal("y", epg.ResolveChannelId("y"));
        Assert.Equal("KeptY", (await epg.GetNowNextAsync("y", Day.AddHours(18.5))).Now?.Title);
    }

    [Fact]
    public async Task Programme_with_several_titles_keeps_the_last_title()
    {
        // Two titles in one programme: the last one read wins, and the description is still kept.
        var epg = await LoadAsync(
            """<programme start="20260710180000 +0000" stop="20260710190000 +0000" channel="x">"""
            + """<title lang="en">First</title><title lang="de">Last</title><desc>d</desc></programme>""");

        var p = Assert.Single(await epg.GetProgramsAsync("x", Day, Day.AddDays(1)));
        Assert.Equal(("Last", "d"), (p.Title, p.Description));
    }

    [Fact]
    public async Task Cached_guide_service_keeps_every_channel_and_programme_child()
    {
        // Each display-name is followed directly by its channel's end tag, and each programme
        // has several children with its title last.
        var body = """<channel id="a"><display-name>A One</display-name></channel>"""
            + """<channel id="b"><display-name>B One</display-name></channel>"""
            + """<programme start="20260710180000 +0000" stop="20260710190000 +0000" channel="a"><desc>d</desc><category>c</category><title>A1</title></programme>"""
            + """<programme start="20260710190000 +0000" stop="20260710200000 +0000" channel="a"><icon src="i"/><title>A2</title></programme>"""
            + Prog("b", 18, 19, "B1");
        using var server = new LoopbackServer(_ => (200, Document(body)));
        var epg = new EVSAREL.Infrastructure.Services.XmlTvEpgService();
        await epg.InitializeAsync(server.BaseUrl + "/guide.xml");

        // A null id makes the lookup go by display name alone.
        Assert.Equal(("a", "b"), (epg.ResolveChannelId(null!, "A One"), epg.ResolveChannelId(null!, "B One")));
        var a = await epg.GetProgramsAsync("a", Day, Day.AddDays(1));
        // Children before the title must all be read. A2 has no desc or category, so both are
        // null, and its self-closing icon must not end the programme early.
        Assert.Equal([("A1", "d", "c"), ("A2", null, null)], a.Select(p => (p.Title, p.Description, p.Category)));
        Assert.Equal(["B1"], (await epg.GetProgramsAsync("b", Day, Day.AddDays(1))).Select(p => p.Title));
    }
}
