/*
 * A program guide source that is first initialized from a guide URL and then answers program lists
 * for a time range and now/next pairs for a channel id. ResolveChannelId maps a playlist tag or
 * display name to such an id, and either half of the now/next pair may be null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EVSAREL.Core.Models.Epg;

namespace EVSAREL.Core.Interfaces.Services;

public interface IEpgService
{
  bool IsReady { get; }
  string? SourceUrl { get; }

  Task InitializeAsync(string epgUrl, CancellationToken ct = default);

  Task<IReadOnlyList<EpgProgram>> GetProgramsAsync(
    string channelId,
    DateTimeOffset from,
    DateTimeOffset to,
    CancellationToken ct = default);

  Task<(EpgProgram? Now, EpgProgram? Next)> GetNowNextAsync(
    string channelId,
    DateTimeOffset at,
    CancellationToken ct = default);

  string? ResolveChannelId(string? tvgId, string? displayName = null);

  void ClearCache();
}
