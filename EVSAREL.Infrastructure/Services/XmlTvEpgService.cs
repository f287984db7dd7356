/*
 * Loads an XMLTV programme guide and answers schedule queries from memory. InitializeAsync
 * downloads the guide into a memory buffer, gunzipping it when the URL ends in .gz, and writes it
 * to a file under the user's application-data folder. It then parses that file, and falls back to
 * the earlier file when the download or save throws. ParseXmlTvAsync streams the XML into a
 * channel list and per-channel programme lists, and the two lookup maps are rebuilt under the
 * shared lock only after parsing succeeds. ResolveChannelId turns a tvg id or display name into a
 * map key, which GetProgramsAsync and GetNowNextAsync search in start-sorted lists; ClearCache
 * empties everything and deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Epg;

namespace EVSAREL.Infrastructure.Services
{
    /// <summary>
    /// XMLTV EPG service:
    ///  - downloads EPG from URL
    ///  - caches to disk and parses into memory
    ///  - resolves channel-id by tvg_id (preferred) or display-name fallback
    ///  - supports lookups: now/next, and window [from,to] per channel
    /// </summary>
    public sealed class XmlTvEpgService : IEpgService
    {
        /// <summary>
        /// Guards both dictionaries, the ready flag and the load timestamp, so a query never sees
        /// the maps halfway through a rebuild.
        /// </summary>
        private readonly object _lock = new();
        private readonly HttpClient _http;

        // channel.id => programs sorted by Start asc
        private readonly Dictionary<string, List<EpgProgram>> _byChannel =
            new(StringComparer.OrdinalIgnoreCase);

        // display-name => channel.id (fallback matching)
        private readonly Dictionary<string, string> _nameToId =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set only after a complete parse has been applied, and reset by ClearCache.
        /// </summary>
        private bool _isReady;
        /// <summary>
        /// MinValue makes the first InitializeAsync call, and the first call after ClearCache, fail
        /// the freshness check and load.
        /// </summary>
        private DateTimeOffset _lastLoadedUtc = DateTimeOffset.MinValue;
        /// <summary>
        /// Freshness window. A ready service loaded less than six hours ago skips the download and
        /// the parse.
        /// </summary>
        private readonly TimeSpan _ttl = TimeSpan.FromHours(6);

        // Where we cache EPG raw file locally
        private readonly string _cacheDir;
        /// <summary>
        /// Resolves to ApplicationData/EVSAREL/epg/epg.xml. It holds the decompressed XML, because
        /// DownloadAsync inflates .gz before the save.
        /// </summary>
        private readonly string _cacheFile;

        /// <summary>
        /// Reads and writes go through _lock. This is safe inside InitializeAsync's own lock block
        /// because Monitor locks are reentrant on one thread.
        /// </summary>
        public bool IsReady
        {
            get { lock (_lock) return _isReady; }
            private set { lock (_lock) _isReady = value; }
        }

        /// <summary>
        /// Set to the trimmed URL on every InitializeAsync call, even one that returns early, and
        /// nulled by ClearCache.
        /// </summary>
        public string SourceUrl { get; private set; }

        public XmlTvEpgService()
        {
            // Each request through this client gives up after 30 seconds.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            // Only paths are built here. The directory itself is created lazily in
            // InitializeAsync.
            string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            _cacheDir = Path.Combine(root, "EVSAREL", "epg");
            _cacheFile = Path.Combine(_cacheDir, "epg.xml");
        }

        /// <summary>
        /// Throws on a blank URL. It rethrows download errors only when no cache file exists, and
        /// it always rethrows parse errors, which leaves the previous maps untouched.
        /// </summary>
        public async Task InitializeAsync(string epgUrl, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(epgUrl))
                throw new ArgumentException("EPG url is empty.", nameof(epgUrl));

            SourceUrl = epgUrl.Trim();

            // The freshness check ignores the URL. A call with a different URL inside the six-hour
            // window still returns without reloading.
            if (IsReady && (DateTimeOffset.UtcNow - _lastLoadedUtc) < _ttl)
                return;

            // Needed before SaveToCacheAsync, because File.Create does not create missing folders.
            Directory.CreateDirectory(_cacheDir);

            // 1) Download
            Stream srcStream = null;
            // Any exception from downloading or saving lands in the catch below, including
            // cancellation.
            try
            {
                // Returns a rewound MemoryStream holding the whole (decompressed) body.
                srcStream = await DownloadAsync(SourceUrl, ct).ConfigureAwait(false);

                // Save to cache file for faster reloads (optional)
                await SaveToCacheAsync(srcStream, ct).ConfigureAwait(false);

                // Reopen from cache (safer) but if saving fails, reopen original stream is complex.
                srcStream?.Dispose();
                // From here on, parsing always reads the file on disk, whether it came from this
                // download or from the fallback below.
                srcStream = File.OpenRead(_cacheFile);
            }
            catch
            {
                // If network fails, fallback to cached file (if exists)
                if (File.Exists(_cacheFile))
                {
                    // Disposes the partly used memory buffer, if any, before switching to the file
                    // left by an earlier load.
                    srcStream?.Dispose();
                    srcStream = File.OpenRead(_cacheFile);
                }
                else
                {
                    srcStream?.Dispose();
                    // With no earlier file there is nothing to parse, so the original exception
                    // surfaces to the caller.
                    throw;
                }
            }

            // 2) Parse
            await using (srcStream.ConfigureAwait(false))
            {
                // The stream is disposed when this block exits, whether the parse succeeds or
                // fails.
                try
                {
                    // Parsing happens outside the lock. Queries keep answering from the old maps
                    // until the swap below.
                    var parsed = await ParseXmlTvAsync(srcStream, ct).ConfigureAwait(false);

                    // 3) Apply to memory maps
                    lock (_lock)
                    {
                        // Clearing and refilling happen inside one lock, so readers see either the
                        // old data set or the new one.
                        _byChannel.Clear();
                        _nameToId.Clear();

                        // A display name seen on several channels maps to the first channel that
                        // uses it, because later duplicates are skipped.
                        foreach (var ch in parsed.Channels)
                        {
                            if (!string.IsNullOrWhiteSpace(ch.DisplayName) && !_nameToId.ContainsKey(ch.DisplayName))
                                _nameToId[ch.DisplayName] = ch.Id;
                        }

                        // Keys come from the programme elements' channel attributes. A programme
                        // list can therefore exist for an id that has no channel element.
                        foreach (var kv in parsed.Programs)
                        {
                            // sort by start
                            kv.Value.Sort((a, b) => a.Start.CompareTo(b.Start));
                            // The sorted list is stored by reference. The start-ascending order is
                            // the precondition for the early break in GetProgramsAsync and the
                            // binary search in FindProgramIndex.
                            _byChannel[kv.Key] = kv.Value;
                        }

                        // Stamped only on success, so a failed parse does not extend the freshness
                        // window.
                        _lastLoadedUtc = DateTimeOffset.UtcNow;
                        _isReady = true;
                    }
                }
                catch (Exception)
                {
                    // Keep old data; surface parse error to UI via caller
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a key usable with the query methods, or null when neither the tvg id nor the
        /// display name matches.
        /// </summary>
        public string ResolveChannelId(string tvgId, string displayName = null)
        {
            lock (_lock)
            {
                // 1) Preferred: exact tvg-id
                if (!string.IsNullOrWhiteSpace(tvgId))
                {
                    // The dictionary's comparer ignores case, so "BBC1.uk" finds a key stored as
                    // "bbc1.uk". In that case the caller's spelling is returned.
                    if (_byChannel.ContainsKey(tvgId))
                        return tvgId;

                    // case-insensitive fallback
                    string hit = null;
                    foreach (var k in _byChannel.Keys)
                    {
                        if (string.Equals(k, tvgId, StringComparison.OrdinalIgnoreCase))
                        {
                            hit = k;
                            break;
                        }
                    }

                    if (hit != null) return hit;
                }

                // 2) Fallback: match by display-name
                if (!string.IsNullOrWhiteSpace(displayName) && _nameToId.TryGetValue(displayName.Trim(), out var id))
                    return id;

                // Also the result before any load, because both maps are empty then.
                return null;
            }
        }

        /// <summary>
        /// Returns programmes overlapping the half-open window [from, to) in start order, or an
        /// empty array when the id is blank or unknown.
        /// </summary>
        public Task<IReadOnlyList<EpgProgram>> GetProgramsAsync(
            string channelId,
            DateTimeOffset from,
            DateTimeOffset to,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(channelId))
                return Task.FromResult<IReadOnlyList<EpgProgram>>(Array.Empty<EpgProgram>());

            lock (_lock)
            {
                // An empty result comes back as a fresh empty array rather than null.
                if (!_byChannel.TryGetValue(channelId, out var list) || list.Count == 0)
                    return Task.FromResult<IReadOnlyList<EpgProgram>>(Array.Empty<EpgProgram>());

                // find programs overlapping [from,to)
                // scan forward (list sorted)
                var res = new List<EpgProgram>();
                foreach (var p in list)
                {
                    // For a window from 11:30 to 12:30 with programmes 10-11, 11-12, 12-13 and
                    // 13-14, the 10-11 programme is skipped here.
                    if (p.Stop <= from) continue;
                    // In that example 11-12 and 12-13 are added, and the loop stops at the 13:00
                    // start. Every later start is at least as late, because the list is sorted.
                    if (p.Start >= to) break;
                    res.Add(p);
                }
                // The result is a new list built inside the lock. Its items are the same objects
                // held in the shared lists.
                return Task.FromResult<IReadOnlyList<EpgProgram>>(res);
            }
        }

        /// <summary>
        /// Either half of the returned pair may be null: both when the channel is unknown, Now when
        /// the time falls in a gap, and Next after the last programme.
        /// </summary>
        public Task<(EpgProgram Now, EpgProgram Next)> GetNowNextAsync(
            string channelId,
            DateTimeOffset at,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(channelId))
                return Task.FromResult<(EpgProgram, EpgProgram)>((null, null));

            lock (_lock)
            {
                if (!_byChannel.TryGetValue(channelId, out var list) || list.Count == 0)
                    return Task.FromResult<(EpgProgram, EpgProgram)>((null, null));

                // idx is the first programme starting at or after the requested time, so a
                // programme running at that time is either at idx (exact start) or at idx - 1.
                int idx = FindProgramIndex(list, at);

                EpgProgram now = null;
                EpgProgram next = null;

                if (idx >= 0 && idx < list.Count)
                {
                    // This is the candidate that starts exactly at the requested time, or the
                    // earliest one starting after it.
                    var candidate = list[idx];
                    if (candidate.Contains(at))
                    {
                        // A programme starting exactly at the requested time counts as Now when
                        // its Contains method accepts that instant.
                        now = candidate;
                        if (idx + 1 < list.Count) next = list[idx + 1];
                    }
                    else
                    {
                        // previous program may still be running; otherwise we are in a gap
                        if (idx - 1 >= 0 && list[idx - 1].Contains(at))
                        {
                            // With starts at 10:00, 11:00 and 12:00 and a query at 11:30, idx is
                            // 2. The 11:00 programme becomes Now and the 12:00 one Next, provided
                            // Contains accepts 11:30.
                            now = list[idx - 1];
                            next = candidate;
                        }
                        else
                        {
                            // No programme covers the time, so only the upcoming one is reported.
                            next = candidate;
                        }
                    }
                }
                else if (idx == list.Count && list[idx - 1].Contains(at))
                {
                    // the last program may still be running
                    now = list[idx - 1];
                }

                // The result is returned while the lock is still held, so both entries come from
                // one consistent data set.
                return Task.FromResult<(EpgProgram, EpgProgram)>((now, next));
            }
        }

        /// <summary>
        /// After this, IsReady is false and the next InitializeAsync call downloads again instead
        /// of returning early.
        /// </summary>
        public void ClearCache()
        {
            lock (_lock)
            {
                _byChannel.Clear();
                _nameToId.Clear();
                // MinValue puts the next freshness check outside the window.
                _lastLoadedUtc = DateTimeOffset.MinValue;
                _isReady = false;
                SourceUrl = null;
            }

            // optional: delete on-disk cache too
            try
            {
                // Deletion errors are swallowed, so a locked file only removes the offline
                // fallback on a best-effort basis.
                if (File.Exists(_cacheFile))
                    File.Delete(_cacheFile);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Lower-bound binary search. It returns list.Count when every programme starts before the
        /// requested time, and 0 when none does.
        /// </summary>
        private static int FindProgramIndex(List<EpgProgram> list, DateTimeOffset at)
        {
            // binary search for the first index where Start >= at
            int lo = 0, hi = list.Count;
            while (lo < hi)
            {
                // This form of the midpoint cannot overflow, unlike (lo + hi) / 2.
                int mid = lo + (hi - lo) / 2;
                if (list[mid].Start < at) lo = mid + 1;
                else hi = mid;
            }
            // For starts 10:00, 11:00, 12:00 and a query at 11:30, the search narrows to lo = 2.
            return lo; // first with Start >= at
        }

        /// <summary>
        /// Buffers the whole response in memory before returning, so the HTTP response can be
        /// disposed while the caller still reads the data.
        /// </summary>
        private async Task<Stream> DownloadAsync(string url, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // ResponseHeadersRead returns as soon as the headers arrive. The body is pulled from
            // the stream below.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            // A non-success status throws here, which InitializeAsync treats like any other
            // download failure.
            resp.EnsureSuccessStatusCode();

            // The suffix test uses the URL text, not the response headers.
            var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

            // Handle .gz
            if (url.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            {
                // Decompression writes the full XML into memory.
                var ms = new MemoryStream();
                // leaveOpen false means disposing the gzip wrapper also disposes the network
                // stream.
                using (var gz = new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: false))
                {
                    // 81920 bytes is the buffer size for each copy step.
                    await gz.CopyToAsync(ms, 81920, ct).ConfigureAwait(false);
                }
                // Rewound so the next reader starts at the first byte.
                ms.Position = 0;
                return ms;
            }

            // Copy to MemoryStream so we can also cache to disk.
            var mem = new MemoryStream();
            // An uncompressed body is copied as is.
            await stream.CopyToAsync(mem, 81920, ct).ConfigureAwait(false);
            // Rewound so the next reader starts at the first byte.
            mem.Position = 0;
            return mem;
        }

        /// <summary>
        /// Requires a seekable stream, because it rewinds before and after copying. DownloadAsync's
        /// MemoryStream meets that requirement.
        /// </summary>
        private async Task SaveToCacheAsync(Stream stream, CancellationToken ct)
        {
            // The stream is rewound first so the file gets the whole content, whatever position
            // the caller left it at.
            stream.Position = 0;

            // File.Create overwrites any earlier cache file from the start.
            await using (var fs = File.Create(_cacheFile))
            {
                await stream.CopyToAsync(fs, 81920, ct).ConfigureAwait(false);
                // Flushed before the file is closed and reopened for parsing.
                await fs.FlushAsync(ct).ConfigureAwait(false);
            }

            // Rewound again so the caller can read the same content once more.
            stream.Position = 0;
        }

        /// <summary>
        /// Single forward pass over the XML. Channels are returned in document order, and
        /// programmes are grouped by their trimmed channel attribute, with case ignored, in
        /// document order.
        /// </summary>
        private static async Task<(List<EpgChannel> Channels, Dictionary<string, List<EpgProgram>> Programs)> ParseXmlTvAsync(
            Stream xmlStream,
            CancellationToken ct)
        {
            // Channels may repeat an id. The list keeps every one, and only the first use of each
            // display name wins when the lookup maps are built.
            var channels = new List<EpgChannel>();
            var programsByChannel = new Dictionary<string, List<EpgProgram>>(StringComparer.OrdinalIgnoreCase);

            // Async is required for the ReadAsync calls. Comments, whitespace and the DTD are
            // skipped rather than processed.
            var settings = new XmlReaderSettings
            {
                Async = true,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                DtdProcessing = DtdProcessing.Ignore
            };

            // Disposing the reader leaves the stream open for InitializeAsync's await using to
            // close.
            using var reader = XmlReader.Create(xmlStream, settings);

            // Elements other than channel and programme, such as the root, fall through. The loop
            // then steps into them, so nested channel and programme elements are still found.
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                ct.ThrowIfCancellationRequested();

                // Only element start nodes are inspected at this level; text, end tags and other
                // nodes are passed over.
                if (reader.NodeType != XmlNodeType.Element)
                    continue;

                // Parse <channel id="...">
                if (reader.Name == "channel")
                {
                    // A channel without an id is still read through to its end tag, then dropped
                    // below.
                    string id = reader.GetAttribute("id") ?? "";
                    string display = null;

                    // read inside channel until </channel>
                    if (!reader.IsEmptyElement)
                    {
                        // Cancellation is not checked inside this loop, only once per node in the
                        // outer loop.
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            // Reading the content already moves to the next node, so it is
                            // looked at here before the loop reads on.
                            while (reader.NodeType == XmlNodeType.Element && reader.Name == "display-name")
                            {
                                string t = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                                // When a channel has several display-name elements, the last one
                                // wins.
                                display = t;
                            }
                            // Stops at this channel's end tag so the outer loop resumes after it.
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "channel")
                            {
                                break;
                            }
                        }
                    }

                    // The stored id is trimmed, matching the trimming applied to programme channel
                    // attributes.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        channels.Add(new EpgChannel
                        {
                            Id = id.Trim(),
                            DisplayName = display?.Trim()
                        });
                    }
                    // Skips the programme test, since this node has been consumed.
                    continue;
                }

                // Parse <programme start="..." stop="..." channel="...">
                if (reader.Name == "programme")
                {
                    // A missing channel attribute becomes an empty string and the whole element is
                    // skipped below.
                    string chId = (reader.GetAttribute("channel") ?? "").Trim();
                    string startA = reader.GetAttribute("start") ?? "";
                    string stopA = reader.GetAttribute("stop") ?? "";

                    if (string.IsNullOrWhiteSpace(chId))
                    {
                        // SkipAsync moves past the entire subtree, so its children are never seen
                        // by the outer loop.
                        await reader.SkipAsync().ConfigureAwait(false);
                        continue;
                    }

                    // Missing or unparseable times come back as DateTimeOffset.MinValue.
                    var start = ParseXmlTvTime(startA);
                    var stop = ParseXmlTvTime(stopA);

                    // Title starts empty so a programme without a title element gets the
                    // placeholder below.
                    string title = "";
                    string desc = null;
                    string cat = null;

                    if (!reader.IsEmptyElement)
                    {
                        // Cancellation is checked per node here, so a long programme body can
                        // still be interrupted.
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            ct.ThrowIfCancellationRequested();

                            // Reading or skipping a child already moves to the next node, so
                            // that node is looked at before the loop reads on.
                            while (reader.NodeType == XmlNodeType.Element)
                            {
                                // Repeated title, desc or category elements overwrite the earlier
                                // value, so the last one is kept.
                                if (reader.Name == "title")
                                {
                                    string t = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                                    title = t.Trim();
                                }
                                else if (reader.Name == "desc")
                                {
                                    string t = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                                    desc = t.Trim();
                                }
                                else if (reader.Name == "category")
                                {
                                    string t = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                                    cat = t.Trim();
                                }
                                else
                                {
                                    // skip unknown children safely
                                    await reader.SkipAsync().ConfigureAwait(false);
                                }
                            }
                            // Only the programme's own end tag ends the loop. The inner while has
                            // already consumed any child end tags.
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "programme")
                            {
                                break;
                            }
                        }
                    }

                    // store
                    if (!programsByChannel.TryGetValue(chId, out var list))
                    {
                        // 256 is a starting capacity, not a limit.
                        list = new List<EpgProgram>(256);
                        programsByChannel[chId] = list;
                    }

                    // guard against invalid stop
                    if (stop <= start)
                        stop = start.AddMinutes(1);

                    // Programmes are appended in document order, and InitializeAsync sorts them by
                    // start afterwards.
                    list.Add(new EpgProgram
                    {
                        ChannelId = chId,
                        Start = start,
                        Stop = stop,
                        Title = string.IsNullOrWhiteSpace(title) ? "(no title)" : title,
                        Description = desc,
                        Category = cat
                    });

                    continue;
                }
            }

            // The caller takes ownership of both collections. Nothing here holds the lock or
            // touches the service's maps.
            return (channels, programsByChannel);
        }

        /// <summary>
        /// XMLTV time parsing supports:
        /// 20250111180000 +0000
        /// 20250111180000
        /// </summary>
        private static DateTimeOffset ParseXmlTvTime(string raw)
        {
            // MinValue also marks unparseable input. In ParseXmlTvAsync the one-minute guard then
            // gives such a programme a stop just after it.
            if (string.IsNullOrWhiteSpace(raw))
                return DateTimeOffset.MinValue;

            raw = raw.Trim();

            // Split time part + optional offset
            // Format: YYYYMMDDHHMMSS[ +HHMM]
            string main = raw;
            string off = null;

            // A space at index 0 cannot happen after Trim, so sp > 0 means a separated offset.
            int sp = raw.IndexOf(' ');
            if (sp > 0)
            {
                main = raw.Substring(0, sp).Trim();
                off = raw.Substring(sp + 1).Trim();
            }
            else
            {
                // sometimes offset is concatenated without space (rare)
                if (raw.Length > 14)
                {
                    // The first 14 characters are taken as the timestamp and the rest as an
                    // offset, e.g. a 14-digit stamp followed directly by "+0100".
                    main = raw.Substring(0, 14);
                    off = raw.Substring(14).Trim(); // may be +0000 concatenated
                }
            }

            // Parse date
            // main should be 14 digits
            if (!DateTime.TryParseExact(
                main,
                "yyyyMMddHHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsedTime))
            {
                // fallback: try DateTime.Parse
                if (DateTime.TryParse(main, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
                    return new DateTimeOffset(dt, TimeSpan.Zero);

                // A stamp that neither parse accepts is returned as MinValue rather than throwing.
                return DateTimeOffset.MinValue;
            }

            // An offset is applied only when it is exactly five characters with a leading sign.
            // Any other suffix is ignored and the time is read as UTC.
            if (!string.IsNullOrWhiteSpace(off))
            {
                // off format: +0000 or -0530
                if ((off[0] == '+' || off[0] == '-'))
                {
                    // +HHMM
                    if (off.Length == 5)
                    {
                        // With "-0530", oh is 5 and om is 30.
                        if (int.TryParse(off.Substring(1, 2), out int oh) &&
                            int.TryParse(off.Substring(3, 2), out int om))
                        {
                            // The sign applies to both parts, so "-0530" gives minus 5 hours 30
                            // minutes.
                            int sign = off[0] == '-' ? -1 : 1;
                            // A value outside the range DateTimeOffset allows, such as "+9900",
                            // makes the constructor below throw.
                            var ts = new TimeSpan(sign * oh, sign * om, 0);
                            // parsedTime has Utc kind after AdjustToUniversal, and DateTimeOffset
                            // throws for a Utc-kind time with a non-zero offset, so the kind is
                            // cleared first. The digits are read as local time at the offset:
                            // 18:00 at +0530 becomes 12:30 UTC.
                            return new DateTimeOffset(DateTime.SpecifyKind(parsedTime, DateTimeKind.Unspecified), ts).ToUniversalTime();
                        }
                    }
                }
            }

            // if no offset: treat as UTC
            return new DateTimeOffset(parsedTime, TimeSpan.Zero);
        }
    }
}
