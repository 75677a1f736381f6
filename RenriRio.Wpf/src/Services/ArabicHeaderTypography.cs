using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenriRio.Wpf.Services;

/// <summary>
/// Headings in Arabic take a font that carries Arabic script well and a little more line height,
/// so the taller glyphs are not clipped; English headings are left as they are.
/// </summary>
public static class ArabicHeaderTypography
{
    public static FontFamily Family { get; } = new("Segoe UI");

    public static TextBlock Apply(TextBlock text, bool arabic)
    {
        if (!arabic) return text;
        text.FontFamily = Family;
        text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        text.LineHeight = text.FontSize * 1.35;
        return text;
    }
}
