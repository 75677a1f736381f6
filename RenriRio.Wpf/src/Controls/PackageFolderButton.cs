/*
 * Presents a package folder as a button drawn as folder artwork, with its state exposed to
 * automation and tooltips. A type-wide 6 × 2 table of frozen drawings is built once, one per
 * category and variant. Variant 1 places three rotated paper sheets inside the folder, and the top
 * sheet carries a sketch chosen by category. The presentation properties are plain CLR properties,
 * so callers set them and then call Refresh to publish the name, the tooltip and a redraw.
 * Hovering animates a render-affecting lift value.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// A package folder button drawn as a folder with document sheets inside it.
/// </summary>
public sealed class PackageFolderButton : Button
{
    // Folder artwork indexed [category 0-5][variant 0-1].
    static readonly DrawingGroup[,] Artwork = BuildArtwork();

    /// <summary>
    /// Every brush and geometry built by B, G and Gradient is frozen, so these static instances can
    /// be shared by all buttons and used from any thread.
    /// </summary>
    static readonly Brush Navy = B("#081F61"), Blue = B("#0868FF");
    static readonly Geometry Front = G("M15,181 C15,151 39,132 70,132 H109 C118,150 136,159 157,159 H196 C205,125 231,108 260,108 H387 C399,131 433,139 461,139 H578 C594,168 623,181 652,181 Z");

    /// <summary>
    /// Selected is a dependency property marked AffectsRender, so setting it redraws; the plain
    /// properties below take effect only through Refresh.
    /// </summary>
    public bool Selected { get => (bool)GetValue(SelectedProperty); set => SetValue(SelectedProperty, value); }
    public int Category { get; set; }
    public string FolderTitle { get; set; } = "";
    public string CountLabel { get; set; } = "";
    public int FileCount { get; set; }
    public bool Warning { get; set; }
    public bool Validated { get; set; }
    public bool Arabic { get; set; }
    public string PackageKey { get; set; } = "";

    public PackageFolderButton()
    {
        MinWidth = 176; Height = 174; Cursor = Cursors.Hand; Background = Brushes.Transparent;
        BorderThickness = new Thickness(0);
        // A bare Border template replaces Button's default chrome.
        Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(Border)) };
        // Fixed left-to-right so a right-to-left parent does not mirror the artwork; the Arabic
        // flag is carried separately in the presentation tuple.
        FlowDirection = FlowDirection.LeftToRight;
        Focusable = true;
        // The default focus rectangle is removed; keyboard focus changes instead trigger a
        // re-render.
        FocusVisualStyle = null;
        UseLayoutRounding = true;
        // Without a From value each animation starts at the current lift, so leaving mid-hover
        // reverses smoothly over 160 ms.
        MouseEnter += (_, _) => AnimateLift(-2.2);
        MouseLeave += (_, _) => AnimateLift(0);
        IsKeyboardFocusedChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// AffectsRender makes every animation tick re-render the button.
    /// </summary>
    private static readonly DependencyProperty LiftProperty = DependencyProperty.Register("Lift", typeof(double), typeof(PackageFolderButton), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SelectedProperty = DependencyProperty.Register(nameof(Selected), typeof(bool), typeof(PackageFolderButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    void AnimateLift(double to) => BeginAnimation(LiftProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(160)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

    // The last published presentation; Refresh() skips unchanged updates.
    (int Category, string Title, string Count, int Files, bool Warn, bool Ok, bool Rtl)? lastPresentation;

    public void Refresh()
    {
        var next = (Category, FolderTitle, CountLabel, FileCount, Warning, Validated, Arabic);
        // Tuple equality compares element by element; the first call always publishes because
        // nothing is stored yet.
        if (lastPresentation is { } last && last == next) return;
        lastPresentation = next;
        // Category is shown from 1 with two digits; e.g. Category 2, title "Title", label "5
        // files" gives "03 Title, 5 files".
        AutomationProperties.SetName(this, $"{Category + 1:00} {FolderTitle}, {CountLabel}");
        ToolTip = FolderTitle + " · " + CountLabel;
        InvalidateVisual();
    }

    static DrawingGroup[,] BuildArtwork()
    {
        // Indexed [category, lang]; the lang index selects whether papers are drawn.
        var result = new DrawingGroup[6, 2];
        for (var category = 0; category < 6; category++)
            for (var lang = 0; lang < 2; lang++)
            {
                var group = new DrawingGroup();
                // Content is committed when dc is disposed, and shapes paint in call order. The
                // shadow loop runs i from 5 down to 0, drawing the widest ellipse first (radii
                // 118.5 × 11.5, alpha 0x06) and the narrowest last (110 × 4, alpha 0x15), so
                // overlaps darken toward the centre.
                using (var dc = group.Open())
                {
                    // Broad contact shadow first; paper and folder draw over
                    // it, so only the visible soft band remains behind them.
                    for (var i = 5; i >= 0; i--) dc.DrawEllipse(B($"#{(5 - i + 2) * 3:X2}43516B"), null, new Point(120, 182 + i * .5), 110 + i * 1.7, 4 + i * 1.5);
                    // Back tab layers come first so papers and the front panel cover them.
                    dc.DrawGeometry(Gradient("#FFE18A", "#D9A644"), new Pen(B("#DCB45A"), .8), G("M231,108 H272 C265,92 248,84 230,84 H181 C155,84 137,101 130,124 H196 C206,112 221,108 231,108 Z"));
                    dc.DrawGeometry(Gradient("#D49D3B", "#FFF1BC"), null, G("M230,119 H260 C255,98 239,89 224,89 H178 C154,89 136,106 130,129 H192 C201,116 214,112 225,112 Z"));
                    dc.DrawGeometry(B("#AF7F30"), null, G("M133,133 H175 C178,138 178,142 177,146 H133 Z"));
                    // Papers sit between the back tab and the front panel, so they appear inside
                    // the folder.
                    if (lang == 1)
                    {
                        // Layers 0 and 1 get only a header bar; layer 2, drawn last and on top,
                        // carries the category sketch.
                        DrawPaper(dc, category, 3.5, 34, 40, 181, 122, 0);
                        DrawPaper(dc, category, -5, 28, 32, 180, 128, 1);
                        DrawPaper(dc, category, 1.5, 44, 28, 174, 132, 2);
                    }
                    dc.DrawGeometry(Gradient("#FFEB9D", "#F9CF62"), new Pen(B("#D5AA4A"), .9), G("M15,181 C15,151 39,132 70,132 H109 C118,150 136,159 157,159 H196 C205,125 231,108 260,108 H387 C399,131 433,139 461,139 H578 C594,168 623,181 652,181 Z"));
                    // The same outline is repainted with an opaque four-stop gradient and a
                    // thinner pen, covering the first fill except a thin rim of its wider stroke.
                    dc.DrawGeometry(new LinearGradientBrush(new GradientStopCollection { new GradientStop(BColor("#FFF0B3"), 0), new GradientStop(BColor("#FFE395"), .4), new GradientStop(BColor("#F7D47A"), .83), new GradientStop(BColor("#EFCC6E"), 1) }, new Point(0, 0), new Point(.12, 1)), new Pen(B("#D5AE54"), .7), G("M15,181 C15,151 39,132 70,132 H109 C118,150 136,159 157,159 H196 C205,125 231,108 260,108 H387 C399,131 433,139 461,139 H578 C594,168 623,181 652,181 Z"));
                    dc.DrawGeometry(null, new Pen(B("#FFF8D9"), 1.7), G("M16,94 C16,131 39,153 71,153 H109 M197,153 H233 C244,153 254,145 259,132 M386,132 H402 C411,149 430,158 452,158 H477 C490,158 501,151 515,138 M578,157 C581,145 592,138 607,137 H635 C647,137 655,145 657,155"));
                    dc.DrawLine(new Pen(B("#D9AE4F"), 1.5), new Point(12, 180), new Point(231, 180));
                    // A vertical edge from the tab down through the depth edge.
                    dc.DrawLine(new Pen(B("#E4B64D"), 1.2), new Point(231, 108), new Point(231, 181));
                    // A horizontal fade from faint white to transparent gives a sheen on the
                    // front's left side.
                    dc.DrawGeometry(new LinearGradientBrush(BColor("#18FFFFFF"), Colors.Transparent, 0), null, G("M16,160 C50,138 93,133 129,139 C103,151 89,172 73,179 C42,179 23,177 16,176 Z"));
                }
                // Frozen groups are immutable and shareable across instances and threads.
                group.Freeze(); result[category, lang] = group;
            }
        return result;
    }

    /// <summary>
    /// Rotates the sheet about its own centre; each path ends with one Pop matching the
    /// PushTransform. type 0–4 pick distinct sketches, and any other value takes the final branch.
    /// </summary>
    static void DrawPaper(DrawingContext d, int type, double rotation, double x, double y, double w, double h, int layer)
    {
        d.PushTransform(new RotateTransform(rotation, x + w / 2, y + h / 2));
        // A translucent copy offset by (2, 3) acts as the sheet's shadow.
        d.DrawRoundedRectangle(B("#2445678D"), null, new Rect(x + 2, y + 3, w, h), 2, 2);
        d.DrawRoundedRectangle(Gradient("#FFFFFF", "#EEF3FA"), new Pen(B("#C7D4E4"), .8), new Rect(x, y, w, h), 2, 2);
        d.DrawLine(new Pen(Brushes.White, 1.5), new Point(x + 2, y + 2), new Point(x + w - 2, y + 2));
        // Two lines just under the bottom edge suggest stacked pages.
        for (var i = 1; i <= 2; i++) d.DrawLine(new Pen(B("#D9E1EC"), .65), new Point(x + 4, y + h + i), new Point(x + w, y + h + i));
        if (layer != 2)
        {
            d.DrawRectangle(B("#E9EFF7"), null, new Rect(x + 12, y + 10, w - 24, 9));
            d.Pop(); return;
        }
        // Green accent for type 0, blue for every other type.
        var accent = type == 0 ? B("#16825D") : B("#6989BB");
        if (type == 0)
        {
            d.DrawRoundedRectangle(B("#048351"), null, new Rect(x + 6, y + 4, 23, 29), 2, 2);
            Text(d, "X", x + 11, y + 7, 19, Brushes.White, true);
            Table(d, x + 35, y + 9, w - 47, h - 22, accent, 5, 10);
            d.DrawRectangle(B("#D9EEE4"), null, new Rect(x + 35, y + 9, w - 47, 10));
        }
        else if (type == 1)
        {
            d.DrawRectangle(B("#DDE9F9"), null, new Rect(x + 12, y + 9, w - 24, 12));
            Text(d, "M / E", x + 16, y + 9, 8, B("#3E6B9D"), true);
            Table(d, x + 12, y + 24, w - 24, h - 37, accent, 6, 9);
            d.DrawLine(new Pen(B("#81A2D4"), 1.4), new Point(x + 71, y + 24), new Point(x + 71, y + 110));
        }
        else if (type == 2)
        {
            d.DrawRectangle(B("#F8FBFF"), new Pen(B("#A7BFE4"), .7), new Rect(x + 10, y + 10, w - 20, h - 20));
            // Grid lines are 25 apart horizontally and 18 apart vertically, six of each.
            for (var i = 0; i < 6; i++) { d.DrawLine(new Pen(B("#E1EBF8"), .5), new Point(x + 14 + i * 25, y + 12), new Point(x + 14 + i * 25, y + h - 14)); d.DrawLine(new Pen(B("#E1EBF8"), .5), new Point(x + 12, y + 15 + i * 18), new Point(x + w - 12, y + 15 + i * 18)); }
            var page = G("M0,0 H42 L52,10 V47 H0 Z");
            // The page outline path is local, so it is translated to the sheet offset and popped
            // straight after.
            d.PushTransform(new TranslateTransform(x + 32, y + 25)); d.DrawGeometry(null, new Pen(B("#648FDE"), .9), page); d.Pop();
            d.DrawRectangle(null, new Pen(B("#96ADD1"), .8), new Rect(x + w - 56, y + h - 35, 45, 22));
        }
        else if (type == 3)
        {
            Text(d, "RFQ", x + 13, y + 8, 15, B("#355F9C"), true);
            d.DrawLine(new Pen(B("#ADBED7"), 1), new Point(x + 54, y + 21), new Point(x + w - 14, y + 21));
            // i % 3 shortens the lines by 0, 13 and 26 in turn, giving ragged text lines.
            for (var i = 0; i < 6; i++) d.DrawLine(new Pen(B("#A5B7D0"), 1.4), new Point(x + 14, y + 35 + i * 10), new Point(x + w - 15 - (i % 3) * 13, y + 35 + i * 10));
            Table(d, x + 14, y + 91, w - 28, 26, B("#9BB3D8"), 4, 3);
        }
        else if (type == 4)
        {
            Text(d, "$", x + 12, y + 5, 25, B("#456FAD"), true);
            for (var i = 0; i < 3; i++) d.DrawLine(new Pen(B("#9AB0D0"), 1.5), new Point(x + 42, y + 14 + i * 9), new Point(x + w - 15, y + 14 + i * 9));
            Table(d, x + 13, y + 42, w - 26, h - 54, accent, 4, 7);
        }
        else
        {
            Table(d, x + 12, y + 11, w - 28, h - 24, accent, 5, 10);
            d.DrawRectangle(B("#E1EAF8"), null, new Rect(x + 12, y + 11, w - 28, 10));
            // Four check marks stacked 15 apart near the right edge.
            for (var i = 0; i < 4; i++) d.DrawGeometry(null, new Pen(B("#199A68"), 2), G($"M{x + w - 43},{y + 29 + i * 15} l4,4 l7,-8"));
        }
        d.Pop();
    }

    /// <summary>
    /// Draws an outer border plus columns − 1 vertical and rows − 1 horizontal evenly spaced lines;
    /// e.g. w 120 and columns 4 put verticals at x + 30, x + 60 and x + 90.
    /// </summary>
    static void Table(DrawingContext d, double x, double y, double w, double h, Brush brush, int columns, int rows)
    {
        d.DrawRectangle(null, new Pen(brush, .65), new Rect(x, y, w, h));
        for (var i = 1; i < columns; i++) d.DrawLine(new Pen(brush, .6), new Point(x + w * i / columns, y), new Point(x + w * i / columns, y + h));
        for (var i = 1; i < rows; i++) d.DrawLine(new Pen(brush, .6), new Point(x, y + h * i / rows), new Point(x + w, y + h * i / rows));
    }

    static void DrawFrontIcon(DrawingContext dc, int category)
    {
        dc.PushTransform(new TranslateTransform(25, 139));
        // Values 0–4 pick their own outline; any other value, including negatives, uses the last.
        string path = category switch
        {
            0 => "M0,4 V23 H28 V4 H13 L10,0 H2 Q0,0 0,4 Z",
            1 => "M0,0 H27 V27 H0 Z M0,10 H27 M10,0 V27",
            2 => "M3,0 H19 L27,8 V28 H3 Z M19,0 V8 H27",
            3 => "M3,0 H20 L27,7 V28 H3 Z M8,11 H21 M8,16 H21 M8,21 H17",
            4 => "M3,0 H20 L27,7 V28 H3 Z",
            _ => "M0,12 H12 V28 H0 Z M12,0 H27 V28 H12 Z M5,17 V19 M5,23 V25 M17,5 V7 M22,5 V7 M17,11 V13 M22,11 V13 M17,17 V19 M22,17 V19",
        };
        dc.DrawGeometry(B("#FFFDF5"), new Pen(Blue, 2) { LineJoin = PenLineJoin.Round }, G(path));
        if (category == 4) Text(dc, "$", 10, 5, 18, Blue, true);
        dc.Pop();
    }

    static void Text(DrawingContext dc, string text, double x, double y, double size, Brush brush, bool bold = false, bool rtl = false)
    {
        // Invariant culture and a PixelsPerDip of 1 make the layout independent of display and UI
        // culture; text wider than 130 (right-to-left) or 185 (left-to-right) ends in an ellipsis.
        var fmt = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, new Typeface(bold ? "Segoe UI Semibold" : "Segoe UI"), size, brush, 1) { MaxTextWidth = rtl ? 130 : 185, Trimming = TextTrimming.CharacterEllipsis };
        dc.DrawText(fmt, new Point(x, y));
    }

    static Geometry G(string value) { var result = Geometry.Parse(value); result.Freeze(); return result; }
    /// <summary>
    /// Accepts any string ColorConverter parses, including #AARRGGBB with alpha.
    /// </summary>
    static Color BColor(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    static SolidColorBrush B(string hex) { var result = new SolidColorBrush(BColor(hex)); result.Freeze(); return result; }
    /// <summary>
    /// The end point (.18, 1) tilts the gradient slightly off vertical.
    /// </summary>
    static LinearGradientBrush Gradient(string a, string b) { var result = new LinearGradientBrush(BColor(a), BColor(b), new Point(0, 0), new Point(.18, 1)); result.Freeze(); return result; }
}
