/*
 * Draws a faint blueprint-style line pattern as a decorative backdrop that takes neither focus nor
 * clicks. The constructor sets a horizontal fade mask. OnRender draws everything in a 900×210
 * design space that is scaled to the actual size of the element.
 */
using System.Windows;
using System.Windows.Media;

namespace RenriRio.Wpf.MepTools;

internal sealed class UtilitiesBlueprint : FrameworkElement
{
    internal UtilitiesBlueprint()
    {
        IsHitTestVisible = false;
        Focusable = false;
        ClipToBounds = true;
        // Fades from transparent at the left, through about 10% alpha at 30% and full opacity at
        // 70%, to about 39% alpha at the right edge.
        OpacityMask = new LinearGradientBrush(
            new GradientStopCollection([new GradientStop(Colors.Transparent, 0), new GradientStop(Color.FromArgb(25, 255, 255, 255), .30), new GradientStop(Colors.White, .70), new GradientStop(Color.FromArgb(100, 255, 255, 255), 1)]),
            new Point(0, .5), new Point(1, .5));
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Before layout the size is zero, which would give a zero scale, so nothing is drawn.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // A 450×105 element scales both axes by 0.5; unequal ratios stretch the drawing, and all
        // coordinates below are in design units.
        dc.PushTransform(new ScaleTransform(ActualWidth / 900.0, ActualHeight / 210.0));
        var soft = new Pen(new SolidColorBrush(Color.FromArgb(50, 49, 115, 186)), 0.9);
        soft.Freeze();
        var micro = new Pen(new SolidColorBrush(Color.FromArgb(23, 49, 115, 186)), 0.6);
        micro.Freeze();
        // Two sets of diagonal hatch lines, 40 units apart; their starts run past 0–900 so lines
        // slanted 380 units still cover the full width, and ClipToBounds trims the overflow.
        for (var x = -200; x < 1100; x += 40) dc.DrawLine(micro, new Point(x, 0), new Point(x + 380, 210));
        for (var x = 0; x < 1300; x += 40) dc.DrawLine(micro, new Point(x, 0), new Point(x - 380, 210));
        // Three polylines with a rounded dip, each drawn as three strands 5 units apart; the set
        // starting at y −40 lies partly above the visible area.
        foreach (var y in new[] { -40, 30, 105 })
            for (var band = 0; band < 3; band++)
            {
                var geometry = Geometry.Parse($"M 500,{y + band * 5} L 630,{y + 67 + band * 5} Q 650,{y + 78 + band * 5} 670,{y + 67 + band * 5} L 785,{y + 6 + band * 5} L 870,{y + 51 + band * 5}");
                geometry.Freeze(); dc.DrawGeometry(null, soft, geometry);
            }
        // At each of three x positions, draws an outlined box with its vertical edges, and below
        // it a line with short tick marks at both ends.
        foreach (var x in new[] { 545, 715, 830 })
        {
            dc.DrawGeometry(null, soft, Geometry.Parse($"M {x},45 l 60,-32 40,21 -60,32 Z M {x},45 v 42 l 40,21 60,-32 v -42 M {x + 40},66 v 42"));
            dc.DrawLine(micro, new Point(x - 12, 110), new Point(x + 50, 143));
            dc.DrawLine(soft, new Point(x - 12, 105), new Point(x - 12, 115));
            dc.DrawLine(soft, new Point(x + 50, 138), new Point(x + 50, 148));
        }
        dc.Pop();
    }
}
