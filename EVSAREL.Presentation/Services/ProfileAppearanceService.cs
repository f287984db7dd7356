/*
 * Picks a profile's avatar emoji and a frozen color brush from fixed lists, using the profile id's
 * hash so equal ids get the same pair.
 */
using System.Windows.Media;

namespace EVSAREL.Presentation.Services;

public sealed class ProfileAppearanceService
{
    readonly string[] _avatars = { "😀", "🎮", "🎬", "👶", "👧", "👦", "🧔", "👩" };
    readonly Color[] _colors =
    {
        Color.FromRgb(0xFF, 0x57, 0x22),
        Color.FromRgb(0x21, 0x96, 0xF3),
        Color.FromRgb(0x9C, 0x27, 0xB0),
        Color.FromRgb(0x4C, 0xAF, 0x50),
        Color.FromRgb(0xFF, 0xC1, 0x07),
        Color.FromRgb(0xE9, 0x1E, 0x63)
    };

    public (string Avatar, Brush Brush) Generate(Guid profileId)
    {
        // One hash picks both values: for example, index 13 gives color 13 % 6 = 1 and avatar 13 %
        // 8 = 5.
        int index = Math.Abs(profileId.GetHashCode());
        var brush = new SolidColorBrush(_colors[index % _colors.Length]);
        brush.Freeze();
        return (_avatars[index % _avatars.Length], brush);
    }
}
