/*
 * Code-behind for the home dashboard that colors its tiles and root background from the general
 * preferences and keeps focus on the live tile. Loading subscribes to the static preferences
 * change event and applies the appearance once, and unloading unsubscribes, so the two must stay
 * paired. A preferences change reapplies everything, queued onto the UI thread when raised
 * elsewhere. Colors are parsed from hex by ColorFrom, blended by Mix and turned into diagonal
 * two-stop brushes by Gradient, while card theme, color theme, background id and intensity each
 * pick among fixed palettes.
 */
using System.Windows.Controls;
using EVSAREL.Core.Models.Settings;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EVSAREL.Presentation.Views.Dashboard;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        Loaded += DashboardView_Loaded;
        Unloaded += DashboardView_Unloaded;
        // Refocuses the live tile each time the view turns visible, not only on first load.
        IsVisibleChanged += (_, __) =>
        {
            if (IsVisible) FocusLiveTile();
        };
    }

    private void DashboardView_Loaded(object sender, RoutedEventArgs e)
    {
        // The event is static, so a subscription left in place would keep this view reachable;
        // removing it in Unloaded also stops a repeated Loaded from adding a second handler.
        GeneralPreferences.Changed += GeneralPreferences_Changed;
        ApplyAndroidHomeAppearance();
        FocusLiveTile();
    }

    private void DashboardView_Unloaded(object sender, RoutedEventArgs e)
    {
        GeneralPreferences.Changed -= GeneralPreferences_Changed;
    }

    private void FocusLiveTile()
    {
        // Deferred at Background priority so it runs after pending layout, when the tile can take
        // focus; visibility is checked again because the view may have been hidden in between.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsVisible) return;
            LiveTile.Focus();
            Keyboard.Focus(LiveTile);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void GeneralPreferences_Changed()
    {
        // Brushes must be assigned on the dispatcher thread, so a call from any other thread is
        // queued there instead.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(ApplyAndroidHomeAppearance));
            return;
        }

        ApplyAndroidHomeAppearance();
    }

    private void ApplyAndroidHomeAppearance()
    {
        // Three tile treatments: "minimal", "cinematic", or any other value, including null, for
        // the plain gradients.
        var cardTheme = GeneralPreferences.HomeCardTheme;
        var themeSeed = ThemeSeed(GeneralPreferences.ColorThemeId);
        var blue = Pair(ColorFrom("#0A77FF"), ColorFrom("#11C9F4"));
        var purple = Pair(ColorFrom("#6527E8"), ColorFrom("#D52FD8"));
        var orange = Pair(ColorFrom("#FF9828"), ColorFrom("#D8432F"));

        if (cardTheme == "minimal")
        {
            var minimal = Pair(ColorFrom("#171B27"), ColorFrom("#0E111A"));
            LiveTile.Background = Gradient(minimal.Item1, minimal.Item2);
            MoviesTile.Background = Gradient(minimal.Item1, minimal.Item2);
            SeriesTile.Background = Gradient(minimal.Item1, minimal.Item2);
            MultiScreenTile.Background = Gradient(ColorFrom("#171B27"), ColorFrom("#0E111A"));
            CatchUpTile.Background = Gradient(ColorFrom("#171B27"), ColorFrom("#0E111A"));
            RecordingsTile.Background = Gradient(ColorFrom("#171B27"), ColorFrom("#0E111A"));
        }
        else if (cardTheme == "cinematic")
        {
            // Each tile's first stop moves 20% toward the theme seed and its second 8% toward
            // black; a channel of 200 darkened 8% gives 200 + (0 - 200) * 0.08 = 184.
            LiveTile.Background = Gradient(Mix(blue.Item1, themeSeed, 0.2), Mix(blue.Item2, Colors.Black, 0.08));
            MoviesTile.Background = Gradient(Mix(purple.Item1, themeSeed, 0.2), Mix(purple.Item2, Colors.Black, 0.08));
            SeriesTile.Background = Gradient(Mix(orange.Item1, themeSeed, 0.2), Mix(orange.Item2, Colors.Black, 0.08));
            var teal = Mix(themeSeed, ColorFrom("#0E7490"), 0.35);
            var navy = Mix(themeSeed, ColorFrom("#1E3A8A"), 0.45);
            MultiScreenTile.Background = Gradient(teal, navy);
            CatchUpTile.Background = Gradient(teal, navy);
            RecordingsTile.Background = Gradient(teal, navy);
        }
        else
        {
            LiveTile.Background = Gradient(blue.Item1, blue.Item2);
            MoviesTile.Background = Gradient(purple.Item1, purple.Item2);
            SeriesTile.Background = Gradient(orange.Item1, orange.Item2);
            MultiScreenTile.Background = Gradient(ColorFrom("#147F8A"), ColorFrom("#17536E"));
            CatchUpTile.Background = Gradient(ColorFrom("#147F8A"), ColorFrom("#17536E"));
            RecordingsTile.Background = Gradient(ColorFrom("#147F8A"), ColorFrom("#17536E"));
        }

        // The two arrays are paired by index and must stay the same length; each tile keeps its
        // accent as a solid border, while its background keeps only 26% and 14% of the accent.
        var quickActions = new[] { RadioTile, LiveGuideTile, MultiScreenTile, CatchUpTile, RecordingsTile };
        var accentColors = new[] { "#35A7FF", "#24CFFC", "#43E6C2", "#FFC24A", "#FF4AA2" };
        for (var index = 0; index < quickActions.Length; index++)
        {
            var accent = ColorFrom(accentColors[index]);
            quickActions[index].Background = Gradient(Mix(accent, ColorFrom("#07111E"), 0.74), Mix(accent, ColorFrom("#030812"), 0.86));
            quickActions[index].BorderBrush = new SolidColorBrush(accent);
        }

        HomeRoot.Background = BuildBackground();
    }

    private Brush BuildBackground()
    {
        // "off" ignores the background id and uses the color theme's background; "soft" darkens
        // the chosen palette; any other intensity uses it unchanged.
        if (GeneralPreferences.BackgroundIntensity == "off")
            return Gradient(ThemeBackground(GeneralPreferences.ColorThemeId), ColorFrom("#07101E"));

        var palette = GeneralPreferences.BackgroundId switch
        {
            "mountain" => Pair(ColorFrom("#244765"), ColorFrom("#071018")),
            "sea"      => Pair(ColorFrom("#0F5D78"), ColorFrom("#041923")),
            "sunset"   => Pair(ColorFrom("#7C2D5B"), ColorFrom("#34162F")),
            "forest"   => Pair(ColorFrom("#1E4B43"), ColorFrom("#061310")),
            "city"     => Pair(ColorFrom("#172545"), ColorFrom("#050712")),
            "abstract" => Pair(ColorFrom("#26124B"), ColorFrom("#070A12")),
            _          => Pair(ColorFrom("#070B18"), ColorFrom("#070A14"))
        };
        // Darkens both stops 32% toward black, so a channel of 100 becomes 100 - 100 * 0.32 = 68.
        if (GeneralPreferences.BackgroundIntensity == "soft")
            palette = Pair(Mix(palette.Item1, Colors.Black, 0.32), Mix(palette.Item2, Colors.Black, 0.32));
        return Gradient(palette.Item1, palette.Item2);
    }

    private static Color ThemeSeed(string id) => id switch
    {
        "ocean" => ColorFrom("#2F80ED"),
        "emerald" => ColorFrom("#10B981"),
        "ruby" => ColorFrom("#EF4444"),
        "amber" => ColorFrom("#F59E0B"),
        "graphite" => ColorFrom("#94A3B8"),
        _ => ColorFrom("#8B5CF6")
    };

    private static Color ThemeBackground(string id) => id switch
    {
        "ocean" => ColorFrom("#06101B"),
        "emerald" => ColorFrom("#06110E"),
        "ruby" => ColorFrom("#130708"),
        "amber" => ColorFrom("#120D04"),
        "graphite" => ColorFrom("#080A0D"),
        _ => ColorFrom("#08090E")
    };

    /// <summary>
    /// Runs from the top-left corner to the bottom-right, with the first color at offset 0 and the
    /// second at 1.
    /// </summary>
    private static System.Windows.Media.LinearGradientBrush Gradient(Color first, Color second) => new()
    {
        StartPoint = new Point(0, 0),
        EndPoint = new Point(1, 1),
        GradientStops = new GradientStopCollection { new GradientStop(first, 0), new GradientStop(second, 1) }
    };

    private static (Color, Color) Pair(Color first, Color second) => (first, second);

    /// <summary>
    /// Linear blend of every channel including alpha: 0 returns a and 1 returns b. Clamping keeps
    /// each result between the inputs, so the byte cast cannot overflow; with a.R = 100, b.R = 200
    /// and amount 0.2, R = 100 + 100 * 0.2 = 120.
    /// </summary>
    private static Color Mix(Color a, Color b, double amount)
    {
        amount = Math.Clamp(amount, 0, 1);
        return Color.FromArgb(
            (byte)Math.Round(a.A + (b.A - a.A) * amount),
            (byte)Math.Round(a.R + (b.R - a.R) * amount),
            (byte)Math.Round(a.G + (b.G - a.G) * amount),
            (byte)Math.Round(a.B + (b.B - a.B) * amount));
    }

    /// <summary>
    /// WPF's converter gives an opaque color when the string has no alpha digits.
    /// </summary>
    private static Color ColorFrom(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
