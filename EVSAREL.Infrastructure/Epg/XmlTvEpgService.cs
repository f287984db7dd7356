/*
 * Downloads an XMLTV guide, gzip-compressed or not, and parses it in one forward pass into channel
 * ids, name lookups and start-sorted programme lists. All of this is built in local collections
 * and then copied into the shared maps under one lock, so readers never see a half-loaded guide.
 * While a load runs, the ready flag is false, so every query returns empty or null.
 * GetProgramsAsync and GetNowNextAsync read the per-channel lists. ResolveChannelId maps a
 * playlist id or name to a guide channel id through a fixed chain of exact, loose, digit-only and
 * name lookups. ClearCache empties everything, so InitializeAsync must run again before queries
 * return data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using EVSAREL.Core.Interfaces.Services;
using EVSAREL.Core.Models.Epg;

namespace EVSAREL.Infrastructure.Epg
{
    /// <summary>
    /// Loads XMLTV EPG data into memory using a single live XmlReader stream.
    ///
    /// Matching strategy:
    /// - Primary: exact/normalized EPG id <=> M3U tvg-id.
    /// - Fallback: normalized display-name <=> M3U tvg-name/title.
    /// - Banned: contains/startswith matching for IDs, because it creates
    ///   false positives such as PBS=PBSU or Disney=DisneyJr.
    /// </summary>
    public sealed class XmlTvEpgService : IEpgService
    {
        /// <summary>
        /// Single lock guarding the four maps, the ready flag and the final swap of a load; query
        /// methods hold it only for their lookups.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// Programme lists keyed by each programme's channel attribute, each list sorted by start;
        /// keys compare case-insensitively, as in the other maps.
        /// </summary>
        private readonly Dictionary<string, List<EpgProgram>> _programsByChannel =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Normalized display name to channel id; the first channel declaring a given name keeps
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _channelNameToId =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every non-blank channel id declared in the guide, used for exact matching.
        /// </summary>
        private readonly HashSet<string> _channelIds =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loose forms of both ids and display names mapped to a channel id, where the first
        /// declaration wins; this lets "five-uk" or a display name reach "five.uk".
        /// </summary>
        private readonly Dictionary<string, string> _normalizedIdToId =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One client shared by every instance and every load.
        /// </summary>
        private static readonly HttpClient _http = new();

        /// <summary>
        /// Reads and writes go through the lock, so the reset at the start of a load and the final
        /// set are seen across threads.
        /// </summary>
        public bool IsReady
        {
            get { lock (_gate) return _isReady; }
            private set { lock (_gate) _isReady = value; }
        }

        private bool _isReady;
        public string? SourceUrl { get; private set; }

        /// <summary>
        /// Returns at once when already loaded from the same address; otherwise downloads, parses
        /// and replaces the maps. It throws on a blank url, a non-success status, malformed XML or
        /// cancellation, and in those cases IsReady stays false.
        /// </summary>
        public async Task InitializeAsync(string epgUrl, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(epgUrl))
                throw new ArgumentException("EPG url is empty.", nameof(epgUrl));

            if (IsReady && string.Equals(SourceUrl, epgUrl, StringComparison.OrdinalIgnoreCase))
                return;

            // Cleared before downloading, so queries return empty results rather than the old
            // guide while the new one loads.
            IsReady = false;
            SourceUrl = epgUrl.Trim();

            byte[] bytes;
            // The body is buffered whole so its first two bytes can be checked for a gzip header
            // before parsing.
            using (var resp = await _http.GetAsync(SourceUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();

                bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            }

            await using var ms = new MemoryStream(bytes, writable: false);
            Stream decompressed = ms;

            // Either the gzip header or a ".gz" address switches on decompression.
            if (LooksLikeGzip(bytes) ||
                SourceUrl.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            {
                decompressed = new GZipStream(ms, CompressionMode.Decompress, leaveOpen: true);
            }

            // Filled during parsing and copied into the shared maps only after the whole document
            // has been read, so a failed or cancelled load never leaves them half-filled.
            var programsByChannel = new Dictionary<string, List<EpgProgram>>(StringComparer.OrdinalIgnoreCase);
            var channelNameToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var channelIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalizedIdToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // CloseInput is true so the reader disposes the gzip stream; the memory stream has its
            // own using scope. Ignoring the DTD lets documents that declare one still be read.
            var settings = new XmlReaderSettings
            {
                Async = true,
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                CloseInput = true
            };

            using (var xr = XmlReader.Create(decompressed, settings))
            {
                while (await xr.ReadAsync().ConfigureAwait(false))
                {
                    ct.ThrowIfCancellationRequested();

                    if (xr.NodeType != XmlNodeType.Element)
                        continue;

                    // XMLTV channel declaration:
                    // <channel id="five.uk">
                    //   <display-name>Channel 5 (UK)</display-name>
                    // </channel>
                    if (xr.Name.Equals("channel", StringComparison.OrdinalIgnoreCase))
                    {
                        string? id = xr.GetAttribute("id")?.Trim();
                        if (string.IsNullOrWhiteSpace(id))
                        {
                            // A channel without an id cannot be referenced by programmes, so it is
                            // passed over; its children match neither branch below.
                            continue;
                        }

                        channelIds.Add(id);

                        // The id is also stored in loose form, e.g. "five.uk" becomes "five uk",
                        // so a playlist id written "five-uk" still resolves.
                        string normalizedId = NormalizeLooseId(id);
                        if (!normalizedIdToId.ContainsKey(normalizedId))
                            normalizedIdToId[normalizedId] = id;

                        // A self-closing channel element has no display names to read.
                        if (!xr.IsEmptyElement)
                        {
                            // The subtree reader stops at this channel's end tag, and once it is
                            // disposed the outer reader resumes after the channel.
                            using var sub = xr.ReadSubtree();
                            while (await sub.ReadAsync().ConfigureAwait(false))
                            {
                                // Reading the element content already advances the reader,
                                // so consecutive display-name elements are handled here.
                                while (sub.NodeType == XmlNodeType.Element &&
                                       sub.Name.Equals("display-name", StringComparison.OrdinalIgnoreCase))
                                {
                                    string? dn = (await sub.ReadElementContentAsStringAsync()
                                        .ConfigureAwait(false))?.Trim();

                                    if (string.IsNullOrWhiteSpace(dn))
                                        continue;

                                    // Each display name is registered twice: as a name, e.g.
                                    // "Channel 5 (UK)" as "channel 5", and in loose id form, so
                                    // ResolveChannelId can reach it by either route.
                                    string normalizedName = NormalizeName(dn);
                                    if (!channelNameToId.ContainsKey(normalizedName))
                                        channelNameToId[normalizedName] = id;

                                    string normalizedDisplayId = NormalizeLooseId(dn);
                                    if (!normalizedIdToId.ContainsKey(normalizedDisplayId))
                                        normalizedIdToId[normalizedDisplayId] = id;
                                }
                            }
                        }
                    }

                    // XMLTV programme:
                    // <programme start="..." stop="..." channel="five.uk">
                    //   <title>EastEnders</title>
                    //   <desc>...</desc>
                    // </programme>
                    else if (xr.Name.Equals("programme", StringComparison.OrdinalIgnoreCase))
                    {
                        // Programmes without a channel attribute are dropped, as are those whose
                        // times fail to parse or whose stop is not after start.
                        string? channel = xr.GetAttribute("channel")?.Trim();
                        if (string.IsNullOrWhiteSpace(channel))
                        {
                            continue;
                        }

                        string? start = xr.GetAttribute("start");
                        string? stop = xr.GetAttribute("stop");

                        // A missing attribute becomes an empty string, which ParseXmlTvDate turns
                        // into the default value checked below.
                        var ts = ParseXmlTvDate(start ?? "");
                        var te = ParseXmlTvDate(stop ?? "");

                        // The default value marks a failed parse; a programme starting and
                        // stopping at 18:00 is also dropped, because te <= ts.
                        if (ts == default || te == default || te <= ts)
                        {
                            continue;
                        }

                        string title = "";
                        string desc = "";

                        // Title and description stay empty when absent; if a title element
                        // repeats, the last one wins.
                        if (!xr.IsEmptyElement)
                        {
                            using var sub = xr.ReadSubtree();
                            // Reading an element's content already moves to the next node, so
                            // the reader only advances itself when nothing was read.
                            while (!sub.EOF)
                            {
                                if (sub.NodeType == XmlNodeType.Element && sub.Name.Equals("title", StringComparison.OrdinalIgnoreCase))
                                    title = (await sub.ReadElementContentAsStringAsync().ConfigureAwait(false))?.Trim() ?? "";
                                else if (sub.NodeType == XmlNodeType.Element && sub.Name.Equals("desc", StringComparison.OrdinalIgnoreCase))
                                    desc = (await sub.ReadElementContentAsStringAsync().ConfigureAwait(false))?.Trim() ?? "";
                                else
                                    await sub.ReadAsync().ConfigureAwait(false);
                            }
                        }

                        var ep = new EpgProgram
                        {
                            ChannelId = channel,
                            Title = title,
                            Description = desc,
                            Start = ts,
                            Stop = te
                        };

                        // Grouped by the raw channel attribute, not a normalized form, so lookups
                        // need that exact id, with only case ignored.
                        if (!programsByChannel.TryGetValue(channel, out var list))
                        {
                            list = new List<EpgProgram>();
                            programsByChannel[channel] = list;
                        }

                        list.Add(ep);
                    }
                }
            }

            // GetNowNextAsync relies on this order for its early break and for taking the
            // following item as next, and GetProgramsAsync returns programmes in this order.
            foreach (var kvp in programsByChannel)
                kvp.Value.Sort((a, b) => a.Start.CompareTo(b.Start));

            // All four maps and the ready flag change inside one lock, so readers see either the
            // old set or the new set. A later call for another address has taken over, so its
            // guide is the one kept.
            lock (_gate)
            {
                if (!string.Equals(SourceUrl, epgUrl.Trim(), StringComparison.OrdinalIgnoreCase))
                    return;

                // Copied entry by entry into the existing readonly instances instead of replacing
                // the references.
                _programsByChannel.Clear();
                foreach (var kvp in programsByChannel)
                    _programsByChannel[kvp.Key] = kvp.Value;

                _channelNameToId.Clear();
                foreach (var kvp in channelNameToId)
                    _channelNameToId[kvp.Key] = kvp.Value;

                _channelIds.Clear();
                foreach (var id in channelIds)
                    _channelIds.Add(id);

                _normalizedIdToId.Clear();
                foreach (var kvp in normalizedIdToId)
                    _normalizedIdToId[kvp.Key] = kvp.Value;

                // Set on the field directly, inside the same lock as the maps.
                _isReady = true;
            }
        }

        /// <summary>
        /// Returns programmes overlapping the window: a programme is kept when Stop &gt; from and
        /// Start &lt; to. With from 18:00 and to 20:00, one running 17:30 to 18:30 is kept and one
        /// ending at 18:00 is not. Returns an empty array when not ready, for a blank id or for an
        /// unknown channel.
        /// </summary>
        public Task<IReadOnlyList<EpgProgram>> GetProgramsAsync(
            string channelId,
            DateTimeOffset from,
            DateTimeOffset to,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(channelId) || !IsReady)
                return Task.FromResult<IReadOnlyList<EpgProgram>>(Array.Empty<EpgProgram>());

            List<EpgProgram>? list;
            // The id is trimmed, but otherwise it must equal a programme's channel attribute,
            // ignoring case.
            lock (_gate)
                _programsByChannel.TryGetValue(channelId.Trim(), out list);

            if (list == null || list.Count == 0)
                return Task.FromResult<IReadOnlyList<EpgProgram>>(Array.Empty<EpgProgram>());

            // FindAll returns a new list that keeps the start order.
            var filtered = list.FindAll(p => p.Stop > from && p.Start < to);
            return Task.FromResult<IReadOnlyList<EpgProgram>>(filtered);
        }

        /// <summary>
        /// Now is the first programme with start &lt;= at &lt; stop, and next is the item after it.
        /// If nothing covers at, next is the first programme starting after at. Either may be null.
        /// </summary>
        public Task<(EpgProgram? Now, EpgProgram? Next)> GetNowNextAsync(
            string channelId,
            DateTimeOffset at,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(channelId) || !IsReady)
                return Task.FromResult<(EpgProgram?, EpgProgram?)>((null, null));

            List<EpgProgram>? list;
            lock (_gate)
                _programsByChannel.TryGetValue(channelId.Trim(), out list);

            if (list == null || list.Count == 0)
                return Task.FromResult<(EpgProgram?, EpgProgram?)>((null, null));

            EpgProgram? now = null;
            EpgProgram? next = null;

            // With programmes 18:00–19:00 and 19:00–20:00, at 18:30 gives now as the first and
            // next as the second. At 19:00 now is the second, since stop is exclusive. At 17:00
            // now is null and next is the first.
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p.Start <= at && at < p.Stop)
                {
                    now = p;
                    if (i + 1 < list.Count)
                        next = list[i + 1];
                    break;
                }

                if (p.Start > at)
                {
                    next = p;
                    break;
                }
            }

            return Task.FromResult((now, next));
        }

        /// <summary>
        /// Returns the guide's own channel id, or null when not ready, when both inputs are blank
        /// or when nothing matches.
        /// </summary>
        public string? ResolveChannelId(string? tvgId, string? displayName = null)
        {
            if (!IsReady)
                return null;

            // 1. Exact XMLTV channel id.
            if (!string.IsNullOrWhiteSpace(tvgId))
            {
                string raw = tvgId.Trim();

                lock (_gate)
                {
                    if (_channelIds.Contains(raw))
                        return raw;

                    // Display names also feed this map, so a tvg-id equal to some channel's
                    // display name in loose form resolves here too.
                    string normalizedRaw = NormalizeLooseId(raw);
                    if (_normalizedIdToId.TryGetValue(normalizedRaw, out var byNormalizedId))
                        return byNormalizedId;

                    // Safe numeric extraction only:
                    //   4523 -> 4523
                    //   abc4523x -> 4523
                    //
                    // We intentionally do NOT do:
                    //   PBS -> PBSU
                    //   Disney -> DisneyJr
                    string digits = ExtractDigits(raw);
                    // Only the first run of digits is used, so "abc45x23" tries "45", first
                    // against the loose map and then against the exact id set.
                    if (!string.IsNullOrWhiteSpace(digits))
                    {
                        string normalizedDigits = NormalizeLooseId(digits);

                        if (_normalizedIdToId.TryGetValue(normalizedDigits, out var byDigitsNormalized))
                            return byDigitsNormalized;

                        if (_channelIds.Contains(digits))
                            return digits;
                    }
                }
            }

            // 2. Safe normalized display-name match.
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                // Bracketed labels and noise tokens are removed, so "Channel 5 (UK)" and "channel
                // 5" find the same entry. The loose form is tried next, and it keeps bracketed
                // text as words.
                string n = NormalizeName(displayName);

                lock (_gate)
                {
                    if (_channelNameToId.TryGetValue(n, out var byName))
                        return byName;

                    string loose = NormalizeLooseId(displayName);
                    if (_normalizedIdToId.TryGetValue(loose, out var byLoose))
                        return byLoose;
                }
            }

            return null;
        }

        /// <summary>
        /// Afterwards every query returns empty or null, and the next InitializeAsync downloads
        /// again even for the same address.
        /// </summary>
        public void ClearCache()
        {
            lock (_gate)
            {
                _programsByChannel.Clear();
                _channelNameToId.Clear();
                _channelIds.Clear();
                _normalizedIdToId.Clear();
                _isReady = false;
                SourceUrl = null;
            }
        }

        /// <summary>
        /// Checks for the two-byte gzip magic number at the start of the buffer.
        /// </summary>
        private static bool LooksLikeGzip(byte[] bytes)
        {
            return bytes != null &&
                   bytes.Length >= 2 &&
                   bytes[0] == 0x1F &&
                   bytes[1] == 0x8B;
        }

        /// <summary>
        /// Returns the first run of digits, or an empty string when there is none.
        /// </summary>
        private static string ExtractDigits(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "";

            var m = Regex.Match(s, @"\d+");
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// Lowercases the input, maps superscript HD marks, strips noise tokens, then collapses
        /// each run of other characters into one space; e.g. "Five_UK HD" becomes "five uk".
        /// </summary>
        private static string NormalizeLooseId(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";

            // Lowercasing is needed because the character class below keeps only a-z and 0-9;
            // non-ASCII letters also become separators.
            string s = input.Trim().ToLowerInvariant();

            s = s.Replace("ᴴᴰ", "hd")
                 .Replace("ᵁᴴᴰ", "uhd");

            s = RemoveNoiseTokens(s);

            // Strings like "five.uk", "five-uk", "five_uk" -> "five uk"
            // Ampersands and punctuation become separators, not joined text.
            s = Regex.Replace(s, @"[^a-z0-9]+", " ", RegexOptions.CultureInvariant);
            s = Regex.Replace(s, @"\s+", " ", RegexOptions.CultureInvariant).Trim();

            return s;
        }

        /// <summary>
        /// Same steps as NormalizeLooseId, but bracketed text is removed first, so country or group
        /// tags do not take part in name matching.
        /// </summary>
        private static string NormalizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "";

            string s = name.Trim().ToLowerInvariant();

            s = s.Replace("ᴴᴰ", "hd")
                 .Replace("ᵁᴴᴰ", "uhd");

            // Remove bracketed country/group labels:
            // "Channel 5 (UK)" -> "channel 5"
            s = Regex.Replace(s, @"[\(\[\{].*?[\)\]\}]", "", RegexOptions.CultureInvariant);

            s = RemoveNoiseTokens(s);

            // Also treat ampersands as separators.
            s = Regex.Replace(s, @"[^a-z0-9]+", " ", RegexOptions.CultureInvariant);
            s = Regex.Replace(s, @"\s+", " ", RegexOptions.CultureInvariant).Trim();

            return s;
        }

        /// <summary>
        /// Quality tags are replaced as plain substrings, wherever they appear and not only as
        /// separate words. The listed backup words are removed only as whole words.
        /// </summary>
        private static string RemoveNoiseTokens(string s)
        {
            // Broadcaster/variant tags. Keep this modest; over-stripping creates false positives.
            s = s.Replace("4k", " ")
                 .Replace("uhd", " ")
                 .Replace("fhd", " ")
                 .Replace("hd", " ")
                 .Replace("sd", " ");

            s = Regex.Replace(
                s,
                @"\b(becap|backup|back|bck|alt|mirror|spare)\b",
                " ",
                RegexOptions.CultureInvariant);

            return s;
        }

        /// <summary>
        /// Parses XMLTV dates such as:
        ///   20260710180000 +0000
        ///   20260710180000 +01:00
        ///   20260710180000 UTC
        /// </summary>
        private static DateTimeOffset ParseXmlTvDate(string v)
        {
            if (string.IsNullOrWhiteSpace(v))
                return default;

            v = v.Trim();

            // The leading digits are taken greedily, between 8 and 14 of them, and everything
            // after them is the zone text.
            var dtMatch = XmlTvDateRegex.Match(v);
            if (!dtMatch.Success)
                return default;

            string dt = dtMatch.Groups["dt"].Value;
            string rest = (dtMatch.Groups["rest"].Value ?? "").Trim();

            // Accept:
            // yyyyMMddHHmmss
            // yyyyMMddHHmm
            // yyyyMMdd
            if (dt.Length == 8)
                dt += "000000";
            else if (dt.Length == 12)
                dt += "00";
            else if (dt.Length != 14)
                return default;

            if (!DateTime.TryParseExact(
                dt,
                "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var naive))
            {
                return default;
            }

            rest = rest.Replace("\t", " ").Trim();

            // Explicit UTC marker.
            if (rest.Equals("UTC", StringComparison.OrdinalIgnoreCase))
                rest = "Z";

            if (rest.Equals("Z", StringComparison.OrdinalIgnoreCase))
            {
                return new DateTimeOffset(naive, TimeSpan.Zero).ToLocalTime();
            }

            if (!string.IsNullOrWhiteSpace(rest))
            {
                // Find the first valid offset pattern within the "rest"
                var offsetMatch = Regex.Match(rest, @"[\+\-]\d{2}:?\d{2}", RegexOptions.CultureInvariant);
                if (offsetMatch.Success)
                {
                    string raw = offsetMatch.Value.Replace(":", "");

                    int sign = raw[0] == '-' ? -1 : 1;

                    var hours = int.Parse(raw.Substring(1, 2), CultureInfo.InvariantCulture);
                    var mins = int.Parse(raw.Substring(3, 2), CultureInfo.InvariantCulture);

                    // The sign applies to both parts, so "-0130" gives -1 hour and -30 minutes, an
                    // offset of -01:30.
                    var offset = new TimeSpan(sign * hours, sign * mins, 0);
                    return new DateTimeOffset(naive, offset).ToLocalTime();
                }
            }

            // No explicit timezone: assume XMLTV time is already local.
            var localOffset = TimeZoneInfo.Local.GetUtcOffset(naive);
            return new DateTimeOffset(naive, localOffset);
        }
        /// <summary>
        /// Compiled once and shared by every parse.
        /// </summary>
        private static readonly Regex XmlTvDateRegex = new Regex(
            @"^(?<dt>\d{8,14})(?<rest>.*)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
    }
}
