/*
 * Wraps an editor in a rounded white card with a layered shadow. A transparent grid with a 22-unit
 * margin leaves room for the shadow and stacks two shadowed white borders under a content grid
 * that holds the editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace RenriRio.Wpf.Controls;

internal static class AccountWindowSurface
{
    public static FrameworkElement Wrap(FrameworkElement editor)
    {
        var surface = new Grid { Margin = new Thickness(22), Background = Brushes.Transparent };
        // Two shadow layers are drawn: a wide, soft one (blur 32, depth 7) and a tight one (blur
        // 10, depth 2).
        foreach (var (blur, depth, opacity) in new[] { (32d, 7d, .2), (10d, 2d, .12) })
        {
            surface.Children.Add(new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(18), IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    Color = Color.FromRgb(35, 59, 91), BlurRadius = blur, ShadowDepth = depth, Opacity = opacity,
                    Direction = 270, RenderingBias = RenderingBias.Performance
                }
            });
        }
        var content = new Grid();
        content.Children.Add(editor);
        surface.Children.Add(content);
        // The clip is rebuilt from RenderSize on every resize so the editor's corners follow the
        // borders' 18-unit radius.
        content.SizeChanged += (_, _) => content.Clip = new RectangleGeometry(new Rect(content.RenderSize), 18, 18);
        return surface;
    }
}
