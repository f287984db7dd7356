/*
 * Movie database lookup switch, API key and language, with en-US as the default language.
 */
namespace EVSAREL.Core.Models.Settings;

public sealed class TmdbSettings
{
  public bool Enabled { get; set; }
  public string? ApiKey { get; set; }
  public string Language { get; set; } = "en-US";
}
