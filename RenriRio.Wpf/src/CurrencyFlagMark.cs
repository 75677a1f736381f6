/*
 * Draws a small flag for a currency code using only rectangles, ellipses and one path. The
 * CurrencyCode property selects the drawing routine, and changing it triggers a redraw. Every
 * routine draws inside the same inset rectangle under a rounded clip. A thin translucent outline
 * is drawn on top of every flag.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace RenriRio.Wpf;

/// <summary>
/// Dependency-free vector flags: Egypt, Saudi Arabia, UAE, Kuwait and USA.
/// No bitmaps, files or external resources are required.
/// </summary>
public sealed class CurrencyFlagMark : FrameworkElement
{
    /// <summary>
    /// Defaults to "EGP"; AffectsRender makes WPF call OnRender again whenever the code changes.
    /// </summary>
    public static readonly DependencyProperty CurrencyCodeProperty =
        DependencyProperty.Register(
            nameof(CurrencyCode),
            typeof(string),
            typeof(CurrencyFlagMark),
            new FrameworkPropertyMetadata(
                "EGP",
                FrameworkPropertyMetadataOptions.AffectsRender));

    public string CurrencyCode
    {
        get => (string)GetValue(CurrencyCodeProperty);
        set => SetValue(CurrencyCodeProperty, value);
    }

    /// <summary>
    /// Always asks for 24×16 whatever space is offered; drawing follows ActualWidth and
    /// ActualHeight, so an arranged size still scales the flag.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(24, 16);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // The floor of 1 keeps width - 1 non-negative before layout. At 24×16 the rect is (0.5,
        // 0.5, 23, 15), which centres the 1-pixel outline on pixel boundaries.
        double width = Math.Max(1, ActualWidth);
        double height = Math.Max(1, ActualHeight);
        Rect rect = new(0.5, 0.5, width - 1, height - 1);
        // Clips the bands to the rounded corners; Pop removes the clip before the outline, so the
        // outline is not clipped.
        drawingContext.PushClip(new RectangleGeometry(rect, 2, 2));
        // Matching ignores case, and null or any unlisted code draws the Egyptian flag.
        switch ((CurrencyCode ?? "EGP").ToUpperInvariant())
        {
            case "SAR": DrawSaudi(drawingContext, rect); break;
            case "AED": DrawUae(drawingContext, rect); break;
            case "KWD": DrawKuwait(drawingContext, rect); break;
            case "USD": DrawUsa(drawingContext, rect); break;
            default: DrawEgypt(drawingContext, rect); break;
        }
        drawingContext.Pop();
        drawingContext.DrawRoundedRectangle(
            null,
            new Pen(new SolidColorBrush(Color.FromArgb(46, 8, 36, 74)), 1),
            rect,
            2,
            2);
    }

    private static void DrawEgypt(DrawingContext dc, Rect r)
    {
        Band(dc, r, 0, 1 / 3d, "#CE1126");
        Band(dc, r, 1 / 3d, 1 / 3d, "#FFFFFF");
        Band(dc, r, 2 / 3d, 1 / 3d, "#101010");
        // Radii are 7% of the width and 16% of the height, about 1.6 × 2.4 at 23×15.
        dc.DrawEllipse(Brush("#C89B24"), null,
            new Point(r.X + r.Width / 2, r.Y + r.Height / 2),
            r.Width * .07, r.Height * .16);
    }

    private static void DrawSaudi(DrawingContext dc, Rect r)
    {
        dc.DrawRectangle(Brush("#006C35"), null, r);
        // The pen is at least 1 unit thick; the two white strokes sit at 72% and 45% of the
        // height.
        var pen = new Pen(Brush("#FFFFFF"), Math.Max(1, r.Height * .08));
        dc.DrawLine(pen,
            new Point(r.X + r.Width * .27, r.Y + r.Height * .72),
            new Point(r.X + r.Width * .76, r.Y + r.Height * .72));
        dc.DrawLine(pen,
            new Point(r.X + r.Width * .33, r.Y + r.Height * .45),
            new Point(r.X + r.Width * .68, r.Y + r.Height * .45));
    }

    private static void DrawUae(DrawingContext dc, Rect r)
    {
        // A vertical band on the left takes 28% of the width, and the three horizontal bands fill
        // the rest.
        double fly = r.Width * .28;
        var body = new Rect(r.X + fly, r.Y, r.Width - fly, r.Height);
        Band(dc, body, 0, 1 / 3d, "#009A49");
        Band(dc, body, 1 / 3d, 1 / 3d, "#FFFFFF");
        Band(dc, body, 2 / 3d, 1 / 3d, "#101010");
        dc.DrawRectangle(Brush("#CE1126"), null,
            new Rect(r.X, r.Y, fly, r.Height));
    }

    private static void DrawKuwait(DrawingContext dc, Rect r)
    {
        Band(dc, r, 0, 1 / 3d, "#007A3D");
        Band(dc, r, 1 / 3d, 1 / 3d, "#FFFFFF");
        Band(dc, r, 2 / 3d, 1 / 3d, "#CE1126");
        // A closed shape runs from the top-left corner to 30% of the width at the band boundaries
        // and back to the bottom-left corner.
        var figure = new PathFigure(new Point(r.X, r.Y), new PathSegment[]
        {
            new LineSegment(new Point(r.X + r.Width * .30, r.Y + r.Height / 3), true),
            new LineSegment(new Point(r.X + r.Width * .30, r.Bottom - r.Height / 3), true),
            new LineSegment(new Point(r.X, r.Bottom), true)
        }, true);
        dc.DrawGeometry(Brush("#101010"), null, new PathGeometry(new[] { figure }));
    }

    private static void DrawUsa(DrawingContext dc, Rect r)
    {
        dc.DrawRectangle(Brush("#FFFFFF"), null, r);
        // Seven stripes are drawn in red at even indexes 0, 2, 4 and 6; the white background shows
        // through in the other three.
        double stripe = r.Height / 7;
        for (int i = 0; i < 7; i += 2) dc.DrawRectangle(Brush("#B22234"), null,
            new Rect(r.X, r.Y + i * stripe, r.Width, stripe));
        // The canton covers 46% of the width and the top four stripes.
        dc.DrawRectangle(Brush("#3C3B6E"), null,
            new Rect(r.X, r.Y, r.Width * .46, stripe * 4));
        var star = Brush("#FFFFFF");
        // Six dots in 2 rows × 3 columns; the radius is a fixed 0.65 units and does not scale with
        // the size.
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
                dc.DrawEllipse(star, null,
                    new Point(r.X + r.Width * (.09 + col * .13), r.Y + stripe * (.75 + row * 1.45)),
                    .65, .65);
    }

    /// <summary>
    /// Start and size are fractions of the rectangle's height.
    /// </summary>
    private static void Band(DrawingContext dc, Rect r, double start, double size, string color)
        => dc.DrawRectangle(Brush(color), null,
            new Rect(r.X, r.Y + r.Height * start, r.Width, r.Height * size));

    /// <summary>
    /// Parses the colour text and creates a new brush on every call.
    /// </summary>
    private static SolidColorBrush Brush(string color)
        => new((Color)ColorConverter.ConvertFromString(color));
}
