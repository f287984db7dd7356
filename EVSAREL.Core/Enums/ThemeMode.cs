/*
 * Dark or light theme for AppSettings.Theme, with Dark as the zero default.
 */
namespace EVSAREL.Core.Enums;

public enum ThemeMode
{
  Dark,
  Light
}
