/*
 * Computes relative luminance and contrast ratios in the WCAG style to pick a foreground color
 * that is readable on every given background. It falls back to the candidate whose weakest
 * contrast is highest.
 */
using System.Windows.Media;

namespace RenriRio.QuickDrop;

internal static class QuickDropContrastPalette
{
    internal static double Luminance(Color color)
    {
        static double Linear(byte channel)
        {
            var value = channel / 255.0;
            // The sRGB channel is linearized, so 0 becomes 0 and 255 becomes 1.0.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear(color.R)
            + 0.7152 * Linear(color.G)
            + 0.0722 * Linear(color.B);
    }

    internal static double Ratio(Color first, Color second)
    {
        var firstLuminance = Luminance(first);
        var secondLuminance = Luminance(second);
        // The result ranges from 1 to 21, and white on black gives (1 + 0.05) / (0 + 0.05) = 21.
        return (Math.Max(firstLuminance, secondLuminance) + 0.05)
            / (Math.Min(firstLuminance, secondLuminance) + 0.05);
    }

    internal static Color Choose(
        IReadOnlyList<Color> backgrounds,
        Color preferred,
        double minimum)
    {
        var candidates = new[]
        {
            preferred,
            Color.FromRgb(8, 36, 74),
            Color.FromRgb(79, 172, 255),
            Colors.White,
            Colors.Black
        };
        // Array order sets the priority, so the preferred color wins whenever it passes. With no
        // backgrounds, All is true and preferred is returned.
        foreach (var candidate in candidates)
        {
            if (backgrounds.All(background => Ratio(candidate, background) >= minimum))
                return candidate;
        }

        // The fallback picks the candidate with the largest worst-case ratio.
        return candidates
            .OrderByDescending(color => backgrounds.Min(background => Ratio(color, background)))
            .First();
    }
}
