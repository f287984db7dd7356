/*
 * A guide channel: its id and an optional display name.
 */
namespace EVSAREL.Core.Models.Epg;

public sealed class EpgChannel
{
  public string Id { get; init; } = "";
  public string? DisplayName { get; init; }
}
