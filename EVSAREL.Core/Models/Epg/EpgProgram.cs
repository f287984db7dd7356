/*
 * One guide entry for a channel between Start and Stop; Contains treats that interval as
 * half-open, so a program from 19:00 to 20:00 contains 19:59 but not 20:00.
 */
using System;

namespace EVSAREL.Core.Models.Epg;

public sealed class EpgProgram
{
  public string ChannelId { get; init; } = "";
  public string Title { get; init; } = "";
  public DateTimeOffset Start { get; init; }
  public DateTimeOffset Stop { get; init; }
  public string? Description { get; init; }
  public string? Category { get; init; }

  public TimeSpan Duration => Stop - Start;
  public bool Contains(DateTimeOffset t) => t >= Start && t < Stop;
}
