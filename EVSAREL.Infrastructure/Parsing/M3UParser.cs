/*
 * Turns an M3U playlist file into a list of PlaylistItem objects by reading its lines once.
 * Metadata from #EXTINF, #EXTGRP and #EXTVLCOPT logo lines is collected in local pending
 * variables. Each line that does not start with "#" is taken as a stream URL, which consumes those
 * variables and then clears them. ParseExtInf pulls quoted or unquoted key=value attributes and
 * the text after the last comma out of an #EXTINF line. Group and logo lines that arrive after a
 * URL but before the next #EXTINF are applied to the item just created.
 */
using EVSAREL.Core.Models.Playlists;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace EVSAREL.Infrastructure.Parsing
{
    // ENG: Parses an M3U file line by line, creating PlaylistItem objects.
    // SRB: Parsira M3U datoteku liniju po liniju i pretvara ih u objekte PlaylistItem.
    public sealed class M3UParser
    {
        // ENG: Finds key=value attributes (quoted or unquoted) in an #EXTINF line.
        // SRB: Hvata atribute oblika kljuc=vrednost (sa ili bez navodnika) u #EXTINF liniji.
        private static readonly Regex AttrRegex = new(
            @"(?<k>[a-zA-Z0-9\-_]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s]+))",
            RegexOptions.Compiled);

        // #EXTGRP:My Group (NE)
        private static readonly Regex ExtGrpRegex = new(
            @"^\s*#EXTGRP\s*:\s*(?<v>.+)\s*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // #EXTVLCOPT:logo=http://... (NE)
        private static readonly Regex ExtVlcOptLogoRegex = new(
            @"^\s*#EXTVLCOPT\s*:\s*logo\s*=\s*(?<v>.+)\s*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // ENG: Parses the given M3U file and returns a list of PlaylistItem objects.
        // SRB: Čita M3U datoteku i vraća listu objekata PlaylistItem.
        public List<PlaylistItem> Parse(string filePath)
        {
            // The try also covers opening the file, so a missing file or read error reaches the
            // caller as ApplicationException with the cause kept as InnerException.
            try
            {
                var items = new List<PlaylistItem>();

                // ENG: Temporary variables for metadata of the current entry.
                // SRB: Privremene promenljive za metapodatke trenutnog zapisa.
                string? name = null;
                string? group = null;
                string? logo = null;
                string? tvgId = null;
                string? tvgName = null;
                string? catchup = null;
                string? catchupDays = null;
                string? catchupSource = null;
                string? timeshift = null;
                string? tshiftDays = null;
                string? archive = null;
                string? archiveDays = null;

                // current is the last item created. lastWasExtinf tells whether an #EXTINF has
                // been seen since that item, and that decides whether group and logo lines patch
                // current or feed the next item.
                PlaylistItem? current = null;
                bool lastWasExtinf = false;

                // File.ReadLines streams the file lazily, so it stays open for the whole loop and
                // is never loaded into memory at once.
                foreach (var raw in File.ReadLines(filePath))
                {
                    // Lines are trimmed so the anchored regexes and StartsWith checks see the
                    // content. Blank lines are skipped without touching any state.
                    var line = raw?.Trim();
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    // ----- EXTVLCOPT:logo= -----
                    var vlc = ExtVlcOptLogoRegex.Match(line);
                    // This check runs before the #EXTGRP and #EXTINF checks, and a matching line
                    // is always consumed by the continue.
                    if (vlc.Success)
                    {
                        var v = vlc.Groups["v"].Value?.Trim();
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            // For example, a URL line followed by "#EXTVLCOPT:logo=x" sets that
                            // item's LogoUrl, but only if it has none. Otherwise the pending logo
                            // keeps the first value seen. A later #EXTINF tvg-logo still
                            // overwrites the pending logo.
                            if (!lastWasExtinf && current != null)
                            {
                                if (string.IsNullOrWhiteSpace(current.LogoUrl))
                                    current.LogoUrl = v;
                            }
                            else
                            {
                                if (string.IsNullOrWhiteSpace(logo))
                                    logo = v;
                            }
                        }
                        continue;
                    }

                    // ----- EXTGRP: -----
                    var eg = ExtGrpRegex.Match(line);
                    if (eg.Success)
                    {
                        var v = eg.Groups["v"].Value?.Trim();
                        if (!string.IsNullOrWhiteSpace(v))
                            if (!lastWasExtinf && current != null)
                                current.Group = v;
                            else
                                group = v;
                        continue;
                    }

                    // ENG: Parse metadata lines starting with #EXTINF.
                    // SRB: Parsira linije koje počinju sa #EXTINF.
                    if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                    {
                        // name, catchup and the rest tuple are replaced outright, even with null.
                        // group, logo, tvgId and tvgName are replaced only when non-blank, so
                        // values from earlier #EXTGRP or #EXTVLCOPT lines survive an #EXTINF that
                        // lacks them.
                        var (extName, extGroup, extLogo, extTvgId, extTvgName, extCatchup, extCatchupDays, rest) = ParseExtInf(line);
                        name = extName;
                        if (!string.IsNullOrWhiteSpace(extGroup))
                            group = extGroup;
                        if (!string.IsNullOrWhiteSpace(extLogo))
                            logo = extLogo;
                        if (!string.IsNullOrWhiteSpace(extTvgId))
                            tvgId = extTvgId;
                        if (!string.IsNullOrWhiteSpace(extTvgName))
                            tvgName = extTvgName;
                        catchup = extCatchup;
                        catchupDays = extCatchupDays;
                        (catchupSource, timeshift, tshiftDays, archive, archiveDays) = rest;
                        // From here until the next URL, group and logo lines go to the pending
                        // variables rather than to current.
                        lastWasExtinf = true;
                        continue;
                    }

                    // ENG: Parse stream URL line.
                    // SRB: Parsira liniju sa URL-om streama.
                    if (!line.StartsWith("#"))
                    {
                        // Any non-"#" line counts as a URL with no validation, and other
                        // directives such as #EXTM3U fall through unused. A URL with no preceding
                        // #EXTINF gets only whatever group and logo are pending.
                        var item = new PlaylistItem
                        {
                            Url = line,
                            Name = name,
                            Group = group,
                            LogoUrl = logo,
                            TvgId = tvgId,
                            TvgName = tvgName,
                            Catchup = catchup,
                            CatchupDays = catchupDays,
                            CatchupSource = catchupSource,
                            Timeshift = timeshift,
                            TimeshiftDays = tshiftDays,
                            Archive = archive,
                            ArchiveDays = archiveDays
                        };

                        items.Add(item);

                        // ENG: Reset metadata for next item.
                        // SRB: Resetuje metapodatke za sledeću stavku.
                        name = group = logo = tvgId = tvgName = catchup = catchupDays = catchupSource = timeshift = tshiftDays = archive = archiveDays = null;
                        // Kept so that trailing #EXTGRP or #EXTVLCOPT lines after this URL can
                        // still amend the item.
                        current = item;
                        lastWasExtinf = false;

                    }

                }
                return items;
            }catch (Exception ex)
            {
                // The message is user-facing Serbian text, and the original exception is preserved
                // as the inner exception.
                throw new ApplicationException("Greška prilikom parsiranja M3U fajla.", ex);
            }

        }

        // ENG: Parses subvalues from one #EXTINF metadata line.
        // SRB: Razlaže podatke iz jedne #EXTINF metapodatkovne linije.
        private static (
            string? name, string? group, string? logo, string? tvgId, string? tvgName,
            string? catchup, string? catchupDays,
            (string? catchupSource, string? timeshift, string? tshiftDays, string? archive, string? archiveDays) rest
        ) ParseExtInf(string extinfLine)
        {
            string? tvgName = null;
            string? group = null;
            string? logo = null;
            string? tvgId = null;

            string? catchup = null;
            string? catchupDays = null;
            string? catchupSource = null;
            string? timeshift = null;
            string? tshiftDays = null;
            string? archive = null;
            string? archiveDays = null;

            // The regex scans the whole line, including the text after the comma. A key given
            // twice keeps its last non-blank value. The "-1" duration has no key, so it is not
            // matched.
            foreach (Match m in AttrRegex.Matches(extinfLine))
            {
                var key = m.Groups["k"].Value?.Trim();
                var val = m.Groups["v"].Value?.Trim();
                if (string.IsNullOrWhiteSpace(key) || val is null) continue;

                // Keys are compared case-insensitively, so "TVG-ID" and "tvg-id" are treated the
                // same. Unknown keys are ignored.
                switch (key.ToLowerInvariant())
                {
                    case "tvg-id":
                        // Blank values are skipped, so tvg-id="" never clears an earlier value for
                        // the same key.
                        if (!string.IsNullOrWhiteSpace(val)) tvgId = val;
                        break;

                    case "tvg-name":
                        if (!string.IsNullOrWhiteSpace(val)) tvgName = val;
                        break;

                    case "group-title":
                        if (!string.IsNullOrWhiteSpace(val)) group = val;
                        break;

                    case "tvg-logo":
                        if (!string.IsNullOrWhiteSpace(val)) logo = val;
                        break;

                    // These alternate logo keys fill logo only while it is empty, but tvg-logo
                    // always overwrites. For example, logo="a" tvg-logo="b" gives b, and
                    // tvg-logo="b" logo="a" also gives b.
                    case "poster":
                    case "logo":
                    case "icon":
                    case "cover":
                    case "thumb":
                    case "thumbnail":
                        // uzmi ovo samo ako logo još nije postavljen
                        if (!string.IsNullOrWhiteSpace(val) && string.IsNullOrWhiteSpace(logo))
                            logo = val;
                        break;

                    case "catchup":
                        if (!string.IsNullOrWhiteSpace(val)) catchup = val;
                        break;

                    case "catchup-days":
                        if (!string.IsNullOrWhiteSpace(val)) catchupDays = val;
                        break;

                    case "catchup-source":
                        if (!string.IsNullOrWhiteSpace(val)) catchupSource = val;
                        break;

                    case "timeshift":
                        if (!string.IsNullOrWhiteSpace(val)) timeshift = val;
                        break;

                    case "timeshift-days":
                        if (!string.IsNullOrWhiteSpace(val)) tshiftDays = val;
                        break;

                    case "archive":
                        if (!string.IsNullOrWhiteSpace(val)) archive = val;
                        break;

                    case "archive-days":
                        if (!string.IsNullOrWhiteSpace(val)) archiveDays = val;
                        break;
                }
            }

            // Ime iza poslednje zareza (tip: #EXTINF:-1 tvg-id="CDN.ME" ... , CDN.ME)
            string? displayName = null;
            // The name is the text after the final comma, so for "#EXTINF:-1 tvg-id="x",News,
            // Sports" the name is "Sports".
            var comma = extinfLine.LastIndexOf(',');
            // A comma at the very end, or no comma at all, leaves displayName null.
            if (comma >= 0 && comma < extinfLine.Length - 1)
            {
                var s = extinfLine[(comma + 1)..].Trim();
                if (!string.IsNullOrWhiteSpace(s))
                    displayName = s;
            }

            // Prefer "right of comma" as name, otherwise tvg-name
            var primaryName = !string.IsNullOrWhiteSpace(displayName) ? displayName : tvgName;

            // Prefer tvg-name for EPG matching (tvg-id often shared by many channels)
            var epgId = !string.IsNullOrWhiteSpace(tvgName) ? tvgName : displayName;

            // The tvgName slot carries epgId, so the caller stores tvg-name when present, else the
            // display name. Example: with tvg-name="A" and text ",B", Name is B and TvgName is A;
            // without tvg-name, both are B.
            return (primaryName, group, logo, tvgId, epgId, catchup, catchupDays,
                    (catchupSource, timeshift, tshiftDays, archive, archiveDays));
        }


    }
}
