/*
 * Switches the application's resources between a dark and a light theme dictionary, and publishes
 * accent brushes under fixed resource keys. ApplyTheme rewrites the merged dictionary list: it
 * drops any loaded theme dictionary, puts the chosen one first and makes sure the controls
 * dictionary is present. The accent methods build frozen brushes from a colour and overwrite the
 * AccentBrush, AccentBrushSoft, SidebarAccentBrush and SidebarAccentBrushSoft entries. The
 * theme-id method writes all four keys, and the other two write one pair each. All of them share
 * the pack URIs and colour helpers.
 */
namespace EVSAREL.Presentation.Themes;

public static class ThemeManager {
    public static void ApplyTheme(EVSAREL.Core.Enums.ThemeMode theme) {
        System.Collections.ObjectModel.Collection<System.Windows.ResourceDictionary> merged =
            System.Windows.Application.Current.Resources.MergedDictionaries;

        // Walks backwards so RemoveAt does not shift entries still to be visited; every copy of
        // either theme dictionary is removed, so repeated calls never stack themes.
        for (int i = merged.Count - 1; i >= 0; i--) {
            System.Windows.ResourceDictionary dictionary = merged[i];
            System.Uri? source = dictionary.Source;

            // Dictionaries defined inline have no Source and are left in place.
            if (source == null) {
                continue;
            }

            if (UriEquals(source, DarkUri) || UriEquals(source, LightUri)) {
                merged.RemoveAt(i);
            }
        }

        // Index 0 gives the theme the lowest precedence, since WPF takes a key from the last
        // merged dictionary that defines it; the controls dictionary at the end can therefore
        // override theme keys.
        merged.Insert(
            0,
            new System.Windows.ResourceDictionary {
                Source = theme == EVSAREL.Core.Enums.ThemeMode.Dark
                    ? DarkUri
                    : LightUri
            });

        bool controlsExists = false;

        for (int i = 0; i < merged.Count; i++) {
            System.Windows.ResourceDictionary dictionary = merged[i];
            System.Uri? source = dictionary.Source;

            if (source is not null && UriEquals(source, ControlsUri)) {
                controlsExists = true;
                break;
            }
        }

        // Added only when missing, so calling ApplyTheme again keeps a single controls dictionary.
        if (!controlsExists) {
            merged.Add(
                new System.Windows.ResourceDictionary {
                    Source = ControlsUri
                });
        }
    }
    public static void ApplyAccent(EVSAREL.Core.Enums.AccentColor accent) {
        System.Windows.Media.Color color = AccentToColor(accent);
        var brush =
            new System.Windows.Media.SolidColorBrush(color);
        brush.Freeze();

        // Alpha 230 of 255 is about 90% opacity over the same RGB.
        var softBrush =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(230,
                                                    color.R,
                                                    color.G,
                                                    color.B));
        softBrush.Freeze();

        System.Windows.Application.Current.Resources["AccentBrush"] =
            brush;

        System.Windows.Application.Current.Resources["AccentBrushSoft"] =
            softBrush;
    }

    public static void ApplyBumPlayerThemeSeed(string themeId) {
        // Null becomes empty, and the id is trimmed and lower-cased, so " Ocean " matches "ocean";
        // any unmatched id, including empty, falls to the default colour.
        System.Windows.Media.Color accentColor = (themeId ?? "").Trim().ToLowerInvariant() switch {
            "ocean" => FromHex("#2F80ED"),
            "emerald" => FromHex("#10B981"),
            "ruby" => FromHex("#EF4444"),
            "amber" => FromHex("#F59E0B"),
            "graphite" => FromHex("#94A3B8"),
            _ => FromHex("#8B5CF6")
        };

        var accentBrush = new System.Windows.Media.SolidColorBrush(accentColor);
        accentBrush.Freeze();

        // Alpha 51 is 20% of 255; this faint brush goes to the sidebar soft key, while the main
        // soft key gets the 230 brush, as ApplyAccent does.
        var accentSoftBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(
                51,
                accentColor.R,
                accentColor.G,
                accentColor.B));
        accentSoftBrush.Freeze();

        var strongSoftBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(
                230,
                accentColor.R,
                accentColor.G,
                accentColor.B));
        strongSoftBrush.Freeze();

        System.Windows.Application.Current.Resources["AccentBrush"] = accentBrush;
        System.Windows.Application.Current.Resources["AccentBrushSoft"] = strongSoftBrush;
        System.Windows.Application.Current.Resources["SidebarAccentBrush"] = accentBrush;
        System.Windows.Application.Current.Resources["SidebarAccentBrushSoft"] = accentSoftBrush;
    }

    public static void ApplySidebarAccent(EVSAREL.Core.Enums.AccentColor accent) {
        System.Windows.Media.Color color = AccentToColor(accent);

        var accentBrush = new System.Windows.Media.SolidColorBrush(color);
        accentBrush.Freeze();

        var softBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(
                51,
                color.R,
                color.G,
                color.B));
        softBrush.Freeze();

        System.Windows.Application.Current.Resources["SidebarAccentBrush"] =
            accentBrush;

        System.Windows.Application.Current.Resources["SidebarAccentBrushSoft"] =
            softBrush;
    }
    private static System.Windows.Media.Color AccentToColor(
            EVSAREL.Core.Enums.AccentColor accent) {
        // Values outside the named members fall back to the same colour as Blue.
        return accent switch {
            EVSAREL.Core.Enums.AccentColor.Blue => FromHex("#4F8CFF"),
            EVSAREL.Core.Enums.AccentColor.LightBlue => FromHex("#56CCF2"),
            EVSAREL.Core.Enums.AccentColor.Green => FromHex("#27AE60"),
            EVSAREL.Core.Enums.AccentColor.LightGreen => FromHex("#6FCF97"),
            EVSAREL.Core.Enums.AccentColor.Purple => FromHex("#9B51E0"),
            EVSAREL.Core.Enums.AccentColor.Yellow => FromHex("#F2C94C"),
            EVSAREL.Core.Enums.AccentColor.Red => FromHex("#EB5757"),
            EVSAREL.Core.Enums.AccentColor.Pink => FromHex("#FF4FD8"),
            _ => FromHex("#4F8CFF")
        };
    }

    /// <summary>
    /// Compares the string forms ignoring case, so pack URIs that differ only in letter case count
    /// as the same dictionary.
    /// </summary>
    private static bool UriEquals(System.Uri a, System.Uri b) {
        return string.Equals(a.ToString(),
                             b.ToString(),
                             System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs at least six hex digits after an optional '#', otherwise Substring throws; "#10B981"
    /// gives 16, 185, 129 with full alpha.
    /// </summary>
    private static System.Windows.Media.Color FromHex(string hex) {
        if (hex.StartsWith("#")) {
            hex = hex[1..];
        }

        byte r = System.Convert.ToByte(hex.Substring(0, 2), 16);
        byte g = System.Convert.ToByte(hex.Substring(2, 2), 16);
        byte b = System.Convert.ToByte(hex.Substring(4, 2), 16);

        return System.Windows.Media.Color.FromRgb(r, g, b);
    }

    private static readonly System.Uri DarkUri =
            new System.Uri(
                "pack://application:,,,/EVSAREL.Presentation;component/Themes/Dark.xaml",
                System.UriKind.Absolute);

    private static readonly System.Uri LightUri =
            new System.Uri(
                "pack://application:,,,/EVSAREL.Presentation;component/Themes/Light.xaml",
                System.UriKind.Absolute);
    private static readonly System.Uri ControlsUri =
    new System.Uri(
        "pack://application:,,,/EVSAREL.Presentation;component/Themes/Controls.xaml",
        System.UriKind.Absolute);
}
