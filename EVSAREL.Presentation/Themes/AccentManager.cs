/*
 * Turns an accent enum value into a frozen solid brush and stores it in the application resources
 * under the AccentBrush key. Elements that look that key up dynamically then pick up the new
 * colour. ToColor maps the enum to a hex string, and ColorFromHex parses that string to RGB.
 */
namespace EVSAREL.Presentation.Themes;

public static class AccentManager {
    public const string AccentBrushKey = "AccentBrush";
    public static void ApplyAccent(EVSAREL.Core.Enums.AccentColor accent) {
        var color = ToColor(accent);

        var freezable = new System.Windows.Media.SolidColorBrush(color);
        freezable.Freeze();

        // Replacing the dictionary entry, rather than changing an existing brush, is what makes
        // dynamic resource lookups refresh.
        System.Windows.Application.Current.Resources[AccentBrushKey] = freezable;
    }

    private static System.Windows.Media.Color ToColor(EVSAREL.Core.Enums.AccentColor accent) {
        return accent switch {
            EVSAREL.Core.Enums.AccentColor.Blue => ColorFromHex("#4F8CFF"),
            EVSAREL.Core.Enums.AccentColor.LightBlue => ColorFromHex("#56CCF2"),
            EVSAREL.Core.Enums.AccentColor.Green => ColorFromHex("#27AE60"),
            EVSAREL.Core.Enums.AccentColor.LightGreen => ColorFromHex("#6FCF97"),
            EVSAREL.Core.Enums.AccentColor.Purple => ColorFromHex("#9B51E0"),
            EVSAREL.Core.Enums.AccentColor.Yellow => ColorFromHex("#F2C94C"),
            EVSAREL.Core.Enums.AccentColor.Red => ColorFromHex("#EB5757"),
            EVSAREL.Core.Enums.AccentColor.Pink => ColorFromHex("#FF4FD8"),
            _ => ColorFromHex("#4F8CFF")
        };
    }

    private static System.Windows.Media.Color ColorFromHex(string hex) {
        if (hex.StartsWith("#")) {
            hex = hex[1..];
        }

        // Expects six hex digits after an optional '#': for "#27AE60" the pairs "27", "AE", "60"
        // give 39, 174, 96, and alpha is always full.
        var r = System.Convert.ToByte(hex[..2], 16);
        var g = System.Convert.ToByte(hex[2..4], 16);
        var b = System.Convert.ToByte(hex[4..6], 16);

        return System.Windows.Media.Color.FromRgb(r, g, b);
    }
}
