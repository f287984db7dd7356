/*
 * Sets how a LibVLC MediaPlayer fills an area of the given width and height, based on the saved
 * aspect preference. The 'contain' mode clears crop and aspect, 'stretch' forces the area's ratio
 * as the aspect, and every other mode applies that ratio as both crop and aspect. Scale 0 lets
 * LibVLC fit the video to the output, and any exception is swallowed.
 */
using System;
using LibVLCSharp.Shared;
using EVSAREL.Core.Models.Settings;

namespace EVSAREL.Presentation.Services;

public static class VideoPictureMode
{
    public static void Apply(MediaPlayer? player, double width, double height)
    {
        if (player == null)
            return;

        try
        {
            var mode = PlaybackPreferences.NormalizeAspect(PlaybackPreferences.AspectMode);

            if (mode == "contain")
            {
                // Fit zonder te vullen
                player.CropGeometry = null;
                player.AspectRatio = null;
                player.Scale = 0f;
                return;
            }

            var aspect = Ratio(width, height);

            if (mode == "stretch")
            {
                // Vullen door rek
                player.CropGeometry = null;
                player.AspectRatio = aspect;
                player.Scale = 0f;
                return;
            }

            // expand / auto = vullen door crop
            player.CropGeometry = aspect;
            player.AspectRatio = aspect;
            player.Scale = 0f;
        }
        catch { }
    }

    private static string Ratio(double width, double height)
    {
        // Sizes are rounded and clamped to at least 1, so a 0x0 area yields 1:1.
        var w = Math.Max(1, (int)Math.Round(width));
        var h = Math.Max(1, (int)Math.Round(height));

        var gcd = Gcd(w, h);
        w /= gcd;
        h /= gcd;

        // Ratios with a term above 64 snap to the nearest common ratio: 1366x768 reduces only to
        // 683:384, whose value of 1.779 is closest to 16:9, while 1920x1080 reduces directly to
        // 16:9.
        if (w > 64 || h > 64)
        {
            var value = width / Math.Max(1, height);
            var known = new[]
            {
                ("16:9", 16.0 / 9.0),
                ("4:3", 4.0 / 3.0),
                ("21:9", 21.0 / 9.0),
                ("1:1", 1.0),
                ("9:16", 9.0 / 16.0),
            };

            var result = known[0];
            var best = Math.Abs(value - result.Item2);
            foreach (var item in known)
            {
                var distance = Math.Abs(value - item.Item2);
                if (distance < best)
                {
                    result = item;
                    best = distance;
                }
            }

            return result.Item1;
        }

        return $"{w}:{h}";
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            var temp = a % b;
            a = b;
            b = temp;
        }

        return Math.Max(1, Math.Abs(a));
    }
}
