/*
 * Two player startup choices, stored in AppSettings.PlayerStartupMode, where AutoPlay is the zero
 * default.
 */
namespace EVSAREL.Core.Enums;

public enum PlayerStartupMode
{
  AutoPlay,
  Manual
}
