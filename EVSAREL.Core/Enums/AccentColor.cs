/*
 * The accent colors a setting can take, such as AppSettings.Accent and SidebarAccent.
 */
namespace EVSAREL.Core.Enums;

public enum AccentColor
{
  Blue,
  LightBlue,
  Green,
  LightGreen,
  Purple,
  Yellow,
  Red,
  Pink,
  Gray
}
