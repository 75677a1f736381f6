/*
 * Defines two WPF controls drawn entirely in code. QuotationInvoiceArtwork is a Viewbox over a
 * fixed 800×112 canvas that holds layered slanted plates, a brand mark, a letter-spaced word and a
 * skewed two-by-two table. Its four table TextBlocks are kept in fields so that SetLanguage can
 * later swap their English or Arabic text and flow direction. QuotationWorkflowButton replaces the
 * Button chrome with an empty transparent Border and paints itself in OnRender from Number, Label,
 * Subtitle, Active and Completed. The Active and Completed setters, and its mouse, focus and
 * enabled handlers, call InvalidateVisual so the painting follows the current state.
 */
namespace RenriRio.Wpf.Controls;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

/// <summary>
/// With Stretch.Fill the 800×112 design is scaled separately along each axis to fill the space it
/// is given, so it can stretch out of proportion rather than be letterboxed.
/// </summary>
public sealed class QuotationInvoiceArtwork : Viewbox
{
    /// <summary>
    /// These label cells form the table's left column: row 0 is the reference label and row 1 the
    /// date label.
    /// </summary>
    private readonly TextBlock referenceLabel;
    private readonly TextBlock dateLabel;
    /// <summary>
    /// These are the value cells in the right column; their Text is exposed through
    /// DisplayedReference and DisplayedDate.
    /// </summary>
    private readonly TextBlock reference;
    private readonly TextBlock date;
    /// <summary>
    /// This is nullable so that the first SetLanguage call, made from the constructor, never
    /// matches and always writes the text.
    /// </summary>
    private bool? displayedArabic;

    public string DisplayedReference => reference.Text;
    public string DisplayedDate => date.Text;

    public QuotationInvoiceArtwork()
    {
        Brush Gradient(string first, string second) => new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(first),
            (Color)ColorConverter.ConvertFromString(second),
            78);
        // FlowDirection is pinned to LeftToRight so the canvas coordinates are not mirrored under
        // a right-to-left parent; each cell's flow is set on its own in SetLanguage.
        Stretch = Stretch.Fill;
        StretchDirection = StretchDirection.Both;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        FlowDirection = FlowDirection.LeftToRight;
        // The canvas size defines the design units used by every geometry and
        // Canvas.SetLeft/SetTop value below. ClipToBounds is false so shapes that reach past the
        // edges (y=-10, x=811) and their drop shadows still show.
        Canvas canvas = new()
        {
            Width = 800,
            Height = 112,
            ClipToBounds = false
        };
        // Child must be assigned before any Path call, because Path casts this Viewbox's Child to
        // Canvas and appends to it.
        Child = canvas;

        // Each Path is appended in turn, so later shapes paint over earlier ones: the dark back
        // slab first, then lighter inner plates, then the edge strips, then the stroke-only lines.
        Path(
            "M0,112 L84,-10 L738,-10 L800,110 Z",
            Gradient("#D8DEE7", "#BCC5D1"),
            null,
            0.13);
        Path(
            "M33,112 L113,18 L737,-13 L793,111 Z",
            Gradient("#EBEFF4", "#CED6E1"),
            "#D9DFE8",
            0.10);
        Path(
            "M56,115 L124,29 Q128,25 135,24 L734,3 Q741,3 744,10 L785,112 Z",
            Gradient("#F2F4F8", "#DDE3ED"),
            "#C9D2DF",
            0.11);
        Path(
            "M56,115 L124,29 Q128,25 135,24 L396,10 L319,31 L130,44 L77,115 Z",
            Gradient("#F9FAFC", "#E7EBF2"));
        Path(
            "M739,1 L754,1 L800,111 L785,111 Z",
            Gradient("#B5BFCE", "#E0E5ED"));
        Path(
            "M754,1 L765,1 L811,111 L800,111 Z",
            Gradient("#DCE2EA", "#C8D0DC"));
        // The geometry holds two separate M subpaths, which gives two thin lines with no fill and
        // no shadow.
        Path(
            "M105,111 L774,89 M131,37 L733,9",
            null,
            "#C5CFDD",
            0,
            0.7,
            0.55);

        // Brandmark returns a horizontal panel; this matrix shears it (M21 -0.15) and tilts it
        // upward to the right (M12 -0.065) to follow the plate angle.
        FrameworkElement mark = Brandmark(28, italic: true);
        mark.RenderTransform = new MatrixTransform(1, -0.065, -0.15, 1, 0, 0);
        Canvas.SetLeft(mark, 142);
        Canvas.SetTop(mark, 37);
        canvas.Children.Add(mark);

        // Each letter is its own TextBlock so that the 4.5 right margin spaces the letters apart;
        // the whole panel is rotated -3.7 degrees, the same angle as the ticks.
        StackPanel word = new()
        {
            Orientation = Orientation.Horizontal,
            RenderTransform = new RotateTransform(-3.7),
            IsHitTestVisible = false
        };
        foreach (char character in "QUOTATION")
        {
            word.Children.Add(new TextBlock
            {
                Text = character.ToString(),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 15,
                FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("#77869B"),
                Margin = new Thickness(0, 0, 4.5, 0)
            });
        }
        Canvas.SetLeft(word, 184);
        Canvas.SetTop(word, 78);
        canvas.Children.Add(word);

        // Small connector ticks, rotated on the same cut axis.
        foreach ((double x, double y, double width) in new[]
        {
            (118, 91, 56),
            (376, 77, 53)
        })
        {
            Border tick = new()
            {
                Width = width,
                Height = 0.7,
                Background = B("#BAC6D8"),
                Opacity = 0.75,
                RenderTransform = new RotateTransform(-3.7)
            };
            Canvas.SetLeft(tick, x);
            Canvas.SetTop(tick, y);
            canvas.Children.Add(tick);
        }

        // The size matches the grid: 337 = 137 + 200 for the columns and 63 = 2 × 31.5 for the
        // rows. The matrix skews the table to sit on the slanted plate.
        Grid table = new()
        {
            Width = 337,
            Height = 63,
            RenderTransform = new MatrixTransform(1, -0.06, 0.22, 1, 0, 0)
        };
        table.ColumnDefinitions.Add(new() { Width = new GridLength(137) });
        table.ColumnDefinitions.Add(new() { Width = new GridLength(200) });
        table.RowDefinitions.Add(new() { Height = new GridLength(31.5) });
        table.RowDefinitions.Add(new() { Height = new GridLength(31.5) });
        // Row 0 holds the reference pair and row 1 the date pair; the value flag picks darker,
        // centered text for the right column.
        referenceLabel = Cell(table, 0, 0, false);
        dateLabel = Cell(table, 1, 0, false);
        reference = Cell(table, 0, 1, true);
        date = Cell(table, 1, 1, true);
        // The frame is added after the cells, so it draws on top of them as the rounded outer
        // outline. It is not hit-testable, so its edge does not take the mouse away from the
        // cells' tooltips.
        Border frame = new()
        {
            CornerRadius = new CornerRadius(4),
            BorderBrush = B("#A5B1C4"),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        };
        Grid.SetColumnSpan(frame, 2);
        Grid.SetRowSpan(frame, 2);
        table.Children.Add(frame);
        Canvas.SetLeft(table, 442);
        Canvas.SetTop(table, 38);
        canvas.Children.Add(table);
        // These ids give UI automation a fixed handle on the value cells whatever language is
        // shown.
        AutomationProperties.SetAutomationId(reference, "QcInvoiceReference");
        AutomationProperties.SetAutomationId(date, "QcInvoiceDate");
        SetLanguage(false);
    }

    public void SetLanguage(bool arabic)
    {
        // When displayedArabic is still null, comparing it with a bool gives false, so the first
        // call always goes on to set the text.
        if (displayedArabic == arabic)
        {
            return;
        }
        displayedArabic = arabic;
        referenceLabel.Text = arabic ? "المستند" : "Document";
        dateLabel.Text = arabic ? "النطاق" : "Scope";
        reference.Text = arabic ? "طلب عرض أسعار" : "RFQ";
        date.Text = arabic ? "أعمال كهروميكانيكية" : "MEP Works";
        // The cells are flipped one by one because the control itself stays LeftToRight.
        foreach (TextBlock item in new[] { referenceLabel, dateLabel, reference, date })
        {
            item.FlowDirection = arabic
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
        }
        // Only the labels change alignment; the value cells keep the Center alignment given in
        // Cell.
        referenceLabel.TextAlignment = dateLabel.TextAlignment = arabic
            ? TextAlignment.Right
            : TextAlignment.Left;
        // The tooltips repeat the value text, so a value cut short with an ellipsis can still be
        // read in full.
        reference.ToolTip = reference.Text;
        date.ToolTip = date.Text;
    }

    /// <summary>
    /// Builds a text-plus-glyph mark scaled from size. For example, size 28 gives a glyph box of
    /// 36.4 by 33.04 with a 3.08 bottom margin.
    /// </summary>
    public static FrameworkElement Brandmark(
        double size,
        bool italic = false)
    {
        StackPanel mark = new()
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The -2 right margin pulls the glyph tight against the trailing hyphen.
        mark.Children.Add(new TextBlock
        {
            Text = "MEP Estimate-",
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = size,
            FontWeight = FontWeights.Bold,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = B(italic ? "#808C9E" : "#46546D"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -2, 0)
        });
        // Uniform stretch fits the 42×34 glyph geometry inside the box without distorting it.
        Path diamond = new()
        {
            Data = Geometry.Parse(
                "M0,0 L12,0 L21,10 L30,0 L42,0 L28,17 L42,34 L30,34 L21,24 L12,34 L0,34 L14,17 Z"),
            Stretch = Stretch.Uniform,
            Width = size * 1.3,
            Height = size * 1.18,
            Margin = new Thickness(0, 0, 0, size * 0.11),
            Fill = new LinearGradientBrush(
                Color.FromRgb(150, 161, 177),
                Color.FromRgb(99, 113, 134),
                45)
        };
        mark.Children.Add(diamond);
        return mark;
    }

    /// <summary>
    /// Accepts any string BrushConverter understands; unlike the button's Brush helper, it does not
    /// freeze the result.
    /// </summary>
    private static Brush B(string value)
    {
        return (Brush)new BrushConverter().ConvertFromString(value)!;
    }

    /// <summary>
    /// Appends one shape to the canvas. A null edge means no stroke, and a shadow of 0 means no
    /// effect; a positive shadow becomes the DropShadowEffect opacity.
    /// </summary>
    private void Path(
        string geometry,
        Brush? fill,
        string? edge = null,
        double shadow = 0,
        double strokeThickness = 0.8,
        double opacity = 1)
    {
        Path item = new()
        {
            Data = Geometry.Parse(geometry),
            Fill = fill,
            Stroke = edge is null ? null : B(edge),
            StrokeThickness = strokeThickness,
            Opacity = opacity,
            IsHitTestVisible = false
        };
        if (shadow > 0)
        {
            item.Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(67, 79, 98),
                Opacity = shadow,
                BlurRadius = 11,
                ShadowDepth = 4,
                Direction = 300
            };
        }
        ((Canvas)((Viewbox)this).Child).Children.Add(item);
    }

    /// <summary>
    /// Wraps the text in a Border that draws only the inner dividers: a right edge in column 0 and
    /// a bottom edge in row 0. Cell (0,0) gets both edges and cell (1,1) gets none, so together
    /// with the outer frame no line is drawn twice.
    /// </summary>
    private static TextBlock Cell(Grid table, int row, int column, bool value)
    {
        TextBlock block = new()
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = B(value ? "#273850" : "#3B4D67"),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = value ? TextAlignment.Center : TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(14, 0, 8, 0)
        };
        Border line = new()
        {
            BorderBrush = B("#A5B1C4"),
            BorderThickness = new Thickness(
                0,
                0,
                column == 0 ? 1 : 0,
                row == 0 ? 1 : 0),
            Child = block
        };
        Grid.SetColumn(line, column);
        Grid.SetRow(line, row);
        table.Children.Add(line);
        return block;
    }
}

public sealed class QuotationWorkflowButton : Button
{
    /// <summary>
    /// One frozen effect is shared by every button instance; freezing makes that sharing possible.
    /// </summary>
    private static readonly DropShadowEffect Shadow = CreateShadow();

    /// <summary>
    /// Number is drawn as the large heading, and DrawIcon also uses it to pick the icon: "02",
    /// "03", "04" or "06", with any other value getting the document icon.
    /// </summary>
    public string Number { get; set; } = "";
    public string Label { get; set; } = "";
    public string Subtitle { get; set; } = "";
    /// <summary>
    /// This flag only takes effect for strings that contain a character above 127; see Text.
    /// </summary>
    public bool RightToLeftText { get; set; }

    private bool active;
    public bool Active
    {
        get => active;
        // The setter repaints at once so that the tile colors follow the new state.
        set { active = value; InvalidateVisual(); }
    }

    private bool completed;
    public bool Completed
    {
        get => completed;
        set { completed = value; InvalidateVisual(); }
    }

    private static DropShadowEffect CreateShadow()
    {
        DropShadowEffect effect = new()
        {
            Color = Color.FromRgb(29, 86, 149),
            BlurRadius = 16,
            ShadowDepth = 6,
            Opacity = 0.22
        };
        effect.Freeze();
        return effect;
    }

    public QuotationWorkflowButton()
    {
        Height = 90;
        Margin = new Thickness(7, 3, 12, 8);
        Cursor = System.Windows.Input.Cursors.Hand;
        Effect = Shadow;
        Focusable = true;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        FlowDirection = FlowDirection.LeftToRight;

        // A transparent template root makes every pixel of this 90 px tile
        // clickable instead of only the narrow text/icon ink.
        FrameworkElementFactory root = new(typeof(System.Windows.Controls.Border));
        root.SetValue(
            System.Windows.Controls.Border.BackgroundProperty,
            Brushes.Transparent);
        // The template has no ContentPresenter, so Content is not shown; everything visible comes
        // from OnRender.
        Template = new ControlTemplate(typeof(Button)) { VisualTree = root };

        // The enabled state changes the overall opacity and keyboard focus changes the badge
        // border, so both repaint the tile.
        IsEnabledChanged += (_, _) => InvalidateVisual();
        IsKeyboardFocusWithinChanged += (_, _) => InvalidateVisual();
    }

    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // Hovering starts a 110 ms fade from 0.90 to 1. The animation holds its last value, so
        // Opacity then stays at 1.
        BeginAnimation(
            OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(
                0.90,
                1,
                TimeSpan.FromMilliseconds(110)));
        InvalidateVisual();
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        InvalidateVisual();
    }

    /// <summary>
    /// Pressing and releasing change IsPressed, which drives the 3 px lift in OnRender, so the tile
    /// is repainted.
    /// </summary>
    protected override void OnPreviewMouseLeftButtonDown(
        System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        InvalidateVisual();
    }

    protected override void OnPreviewMouseLeftButtonUp(
        System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Leaves room at the right and bottom for the shadow. The Max keeps the width at least 1
        // before layout, but the height has no such guard.
        double width = Math.Max(1, ActualWidth - 8);
        double height = ActualHeight - 6;
        // While the button is pressed, most shapes move down 3 px, but the tab's top edge at y=0
        // does not, so the tile looks pushed in.
        int lift = IsPressed ? 3 : 0;
        var accent = active ? Brushes.White : Brush("#09275D");
        string badgeTop = active ? "#058AFF" : "#FFFFFF";
        string badgeBottom = active ? "#0054EE" : "#EAF4FF";
        // A disabled tile draws everything at 45% opacity; the Pop at the end of the method
        // matches this push.
        dc.PushOpacity(IsEnabled ? 1 : 0.45);

        // The back card is offset 8 px right and 10 px down so that it peeks out behind the tab.
        dc.DrawRoundedRectangle(
            Brush(active ? "#69BEFF" : "#DCEAF8"),
            new Pen(Brush("#B5D2EE"), 1),
            new Rect(8, 10 + lift, width - 9, height - 10),
            12,
            12);
        // Outlines a folder tab: a rounded top-left corner, a flat top out to 27% of the width,
        // then a slope down to 38% at y=15 and on to the right edge. With a width of 200, the top
        // ends at x=54 and the slope reaches x=76.
        StreamGeometry tab = new();
        using (StreamGeometryContext context = tab.Open())
        {
            context.BeginFigure(new Point(0, 22 + lift), true, true);
            context.LineTo(new Point(0, 10 + lift), true, false);
            context.QuadraticBezierTo(
                new Point(0, 0),
                new Point(12, 0),
                true,
                false);
            context.LineTo(new Point(width * 0.27, 0), true, false);
            context.LineTo(new Point(width * 0.38, 15 + lift), true, false);
            context.LineTo(new Point(width - 6, 15 + lift), true, false);
            context.LineTo(new Point(width - 6, height), true, false);
            context.LineTo(new Point(0, height), true, false);
        }
        tab.Freeze();
        dc.DrawGeometry(Brush(active ? "#289AFF" : "#EDF6FF"), new Pen(Brush("#BED8F0"), 1), tab);

        LinearGradientBrush badge = new(
            (Color)ColorConverter.ConvertFromString(badgeTop),
            (Color)ColorConverter.ConvertFromString(badgeBottom),
            90);
        badge.Freeze();
        // The badge starts 24 px down and fills the rest of the height. Its border is 2 px and
        // brighter under keyboard focus; otherwise its color depends on active.
        Rect badgeRect = new(0, 24 + lift, width, height - 24);
        dc.DrawRoundedRectangle(
            badge,
            new Pen(
                Brush(IsKeyboardFocused ? "#009BFF" : active ? "#55B4FF" : "#BBD5EE"),
                IsKeyboardFocused ? 2 : 1),
            badgeRect,
            10,
            10);
        dc.DrawLine(
            new Pen(Brush(active ? "#71C7FF" : "#FFFFFF"), 1),
            new Point(12, 26 + lift),
            new Point(width - 12, 26 + lift));

        DrawIcon(dc, new Point(width - 40, 35 + lift), accent);

        // The check mark appears only on completed steps that are not the current active one.
        if (completed && !active)
        {
            DrawCompleted(dc, new Point(width - 21, 18 + lift));
        }
        Text(
            dc,
            Number,
            18,
            FontWeights.Bold,
            accent,
            14,
            26 + lift,
            width - 56);
        // The label drops to 11 px on tiles narrower than 160. The width limits (56, 52 and 25 px
        // less than the tile) keep the text clear of the icon and check areas.
        Text(dc, Label, width < 160 ? 11 : 12, FontWeights.SemiBold, accent, 14, 47 + lift, width - 52);
        Text(dc, Subtitle, 10, FontWeights.Normal, active ? Brushes.White : Brush("#607FA5"), 14, 66 + lift, width - 25);
        dc.Pop();
    }

    /// <summary>
    /// Icons are drawn in a local box of roughly 24×24 that is translated to origin; the Pop
    /// removes the translation.
    /// </summary>
    private void DrawIcon(DrawingContext dc, Point origin, Brush ink)
    {
        Pen pen = new(ink, 1.7);
        pen.Freeze();
        dc.PushTransform(new TranslateTransform(origin.X, origin.Y));
        if (Number == "02")
        {
            dc.DrawEllipse(null, pen, new Point(11, 11), 10, 10);
            dc.DrawEllipse(null, pen, new Point(11, 11), 4, 10);
            dc.DrawLine(pen, new Point(1, 11), new Point(21, 11));
        }
        else if (Number == "03")
        {
            dc.DrawEllipse(null, pen, new Point(11, 5), 4, 4);
            dc.DrawRoundedRectangle(null, pen, new Rect(3, 12, 16, 10), 5, 5);
        }
        else if (Number == "04")
        {
            dc.DrawRoundedRectangle(null, pen, new Rect(0, 3, 24, 17), 2, 2);
            dc.DrawLine(pen, new Point(0, 3), new Point(12, 13));
            dc.DrawLine(pen, new Point(24, 3), new Point(12, 13));
        }
        else if (Number == "06")
        {
            for (int index = 0; index < 3; index++)
            {
                // These bars rise to the right: index 0 gives y=14, height 9, and index 2 gives
                // x=16, y=2, height 21.
                dc.DrawRoundedRectangle(null, pen, new Rect(index * 8, 14 - index * 6, 5, 9 + index * 6), 1, 1);
            }
        }
        else
        {
            dc.DrawRoundedRectangle(null, pen, new Rect(3, 0, 17, 24), 2, 2);
            for (int index = 0; index < 3; index++)
            {
                dc.DrawLine(pen, new Point(7, 7 + index * 5), new Point(16, 7 + index * 5));
            }
        }
        dc.Pop();
    }

    /// <summary>
    /// Draws a green circle of radius 8 with a two-segment tick mark centered on it.
    /// </summary>
    private static void DrawCompleted(DrawingContext dc, Point center)
    {
        dc.DrawEllipse(Brush("#E1F4EA"), new Pen(Brush("#8BC6A8"), 1), center, 8, 8);
        Pen pen = new(Brush("#1C7A4E"), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        dc.DrawLine(pen, new Point(center.X - 4, center.Y), new Point(center.X - 1, center.Y + 3));
        dc.DrawLine(pen, new Point(center.X - 1, center.Y + 3), new Point(center.X + 5, center.Y - 4));
    }

    private void Text(DrawingContext dc,
        string text,
        double size,
        FontWeight weight,
        Brush color,
        double x,
        double y,
        double width)
    {
        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
        // Text runs right to left only when RightToLeftText is set and the text holds a character
        // above 127, so "01" stays left to right even with the flag on. PixelsPerDip makes the
        // glyphs match the monitor's DPI.
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, RightToLeftText && text.Any(c => c > 127) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, typeface, size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, width),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        dc.DrawText(formatted, new Point(x, y));
        // The automation name is rebuilt from Number and Label on every Text call, so it is
        // refreshed on each repaint.
        AutomationProperties.SetName(this, $"{Number} {Label}");
    }

    /// <summary>
    /// Each brush is frozen so it cannot change after it is returned.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
}
