/*
 * Builds and animates this window's own visuals: it samples the colours behind an element, adds
 * the arrow guide, builds a two-option mode selector, plays a short press animation on the box,
 * and opens a read-only details dialog. Many of the shapes it creates are appended to
 * upperForegroundParts, along with three flags and, for selector parts, the RadioButton they
 * belong to. After each mode change it calls QueueForegroundContrast. BuildArrowGuide must run
 * before RegisterArrowForeground, because registration only finds the dots already in arrowGuide.
 * boxMotionActive stops animations from overlapping.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using RenriRio.LocalBridge;

namespace RenriRio.QuickDrop;

public sealed partial class BoxWindow : Window
{
    /// <summary>
    /// Immutable pair of integer coordinates.
    /// </summary>
    private readonly struct NativePoint
    {
        public readonly int X;
        public readonly int Y;

        public NativePoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Returns one or more colours for what lies behind element, trying three sources in order: an
    /// opaque solid window background, then a rendered gradient, then live screen pixels. If the
    /// screen cannot be read or yields nothing, it falls back to white plus black.
    /// </summary>
    private IReadOnlyList<Color> BackgroundSamples(FrameworkElement element)
    {
        // A fully opaque solid brush is uniform, so one sample describes the whole background.
        if (Background is SolidColorBrush directBrush && directBrush.Color.A == 255
            && directBrush.Opacity == 1)
            return [directBrush.Color];

        if (Background is GradientBrush && ActualWidth > 0 && ActualHeight > 0)
        {
            // The transforms map the element's rectangle onto a 3x3 bitmap. Pushed transforms
            // apply innermost first, so drawing coordinates are translated by the element's origin
            // and then scaled. Example: a 60x30 element at (100,50) maps window point (130,65) to
            // (30,15) and then to (1.5,1.5), the centre pixel.
            var elementOrigin = element.TranslatePoint(new Point(), this);
            DrawingVisual sampledBackground = new();
            using (DrawingContext context = sampledBackground.RenderOpen())
            {
                context.PushTransform(new ScaleTransform(3 / element.ActualWidth,
                    3 / element.ActualHeight));
                context.PushTransform(new TranslateTransform(-elementOrigin.X,
                    -elementOrigin.Y));
                context.DrawRectangle(Background, null,
                    new Rect(0, 0, ActualWidth, ActualHeight));
            }
            RenderTargetBitmap bitmap = new(3, 3, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(sampledBackground);
            // Nine Pbgra32 pixels at 4 bytes each make 36 bytes, and a row of 3 pixels is 12
            // bytes. Each pixel is stored blue, green, red, alpha, so byte +2 is red and byte +0
            // is blue.
            byte[] pixels = new byte[36];
            bitmap.CopyPixels(pixels, 12, 0);
            return Enumerable.Range(0, 9).Select(index => Color.FromRgb(
                pixels[index * 4 + 2], pixels[index * 4 + 1], pixels[index * 4]))
                .ToArray();
        }

        List<Color> samples = new(12);
        IntPtr dc = GetDC(IntPtr.Zero);
        if (dc == IntPtr.Zero)
            return [Colors.White, Colors.Black];
        try
        {
            // PointToScreen gives device pixels, so the box size is scaled by DPI to match. At
            // 150%, a 136-wide box spans 204 pixels.
            Point boxOrigin = box.PointToScreen(new Point());
            DpiScale dpi = VisualTreeHelper.GetDpi(box);
            Rect boxBounds = new(boxOrigin, new Size(box.ActualWidth * dpi.DpiScaleX,
                box.ActualHeight * dpi.DpiScaleY));
            // Three x positions times two y positions give six probes: 5 units outside the left
            // edge, the centre and the right edge, each taken above and below the element.
            double[] xOffsets = [-5, element.ActualWidth * 0.5, element.ActualWidth + 5];
            foreach (double x in xOffsets)
            foreach (double y in new[] { -5, element.ActualHeight + 5 })
            {
                Point screenPoint = element.PointToScreen(new Point(x, y));
                // Probes that land on the box itself would sample the box's own drawing rather
                // than what lies behind it, so they are skipped.
                if (boxBounds.Contains(screenPoint)) continue;
                uint pixel = GetPixel(dc, (int)Math.Round(screenPoint.X),
                    (int)Math.Round(screenPoint.Y));
                // GetPixel reports failure as all bits set, and such probes are dropped rather
                // than read as a colour.
                if (pixel == uint.MaxValue) continue;
                // The pixel value holds red in the low byte, then green, then blue.
                samples.Add(Color.FromRgb((byte)pixel, (byte)(pixel >> 8), (byte)(pixel >> 16)));
            }
        }
        finally { ReleaseDC(IntPtr.Zero, dc); }
        return samples.Count > 0 ? samples : [Colors.White, Colors.Black];
    }

    /// <summary>
    /// Stacks three dots of rising opacity (0.30, 0.55, 0.80) above the arrow, which is added last
    /// so it follows them.
    /// </summary>
    private void BuildArrowGuide()
    {
        foreach (double opacity in new[] { 0.30, 0.55, 0.80 })
            arrowGuide.Children.Add(new Ellipse { Width = 4.3, Height = 4.3, Fill = Blue,
                Opacity = opacity, Margin = new Thickness(0, 0, 0, 3.5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        arrowGuide.Children.Add(arrow);
    }

    private void RegisterArrowForeground()
    {
        foreach (Ellipse dot in arrowGuide.Children.OfType<Ellipse>())
            upperForegroundParts.Add(new(dot, null, true, true, true));
        upperForegroundParts.Add(new(arrow, null, true, false, false));
    }

    /// <summary>
    /// Builds a 124-wide canvas holding two 62-wide radio buttons, Breakdown at x 0 and QS at x 62,
    /// with a divider between them. FlowDirection is fixed to left-to-right so these canvas
    /// positions are not mirrored under a right-to-left parent.
    /// </summary>
    private void AddModeSelector()
    {
        Canvas selector = new() {
            Width = 124,
            Height = 49.21,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight
        };
        foreach (bool isQs in new[] { false, true })
        {
            Canvas content = new() { Width = 62, Height = 49.21 };
            Path mark = new()
            {
                Data = Geometry.Parse(isQs
                    ? "M 2,10 Q 2,9 3,9 L 5,9 Q 6,9 6,10 L 6,17 Q 6,18 5,18 L 3,18 Q 2,18 2,17 Z M 9,2 Q 9,1 10,1 L 12,1 Q 13,1 13,2 L 13,17 Q 13,18 12,18 L 10,18 Q 9,18 9,17 Z M 16,7 Q 16,6 17,6 L 19,6 Q 20,6 20,7 L 20,17 Q 20,18 19,18 L 17,18 Q 16,18 16,17 Z"
                    : "M 10,1 L 19,6 L 19,16 L 10,21 L 1,16 L 1,6 Z M 1,6 L 10,11 L 19,6 M 10,11 L 10,21"),
                Stroke = Ink,
                StrokeThickness = 1.65,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 22,
                Height = 22,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false
            };
            // A 22-wide mark at x 20 is centred on 31, the middle of the 62-wide content.
            Canvas.SetLeft(mark, 20);
            Canvas.SetTop(mark, 0);
            content.Children.Add(mark);
            TextBlock label = new()
            {
                Text = isQs ? "QS" : "Breakdown",
                FontFamily = new("Arial"),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = Ink,
                Width = 62,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false
            };
            Canvas.SetTop(label, 25);
            content.Children.Add(label);
            Canvas indicator = new() { Width = 40, Height = 6, IsHitTestVisible = false };
            Path line = new()
            {
                Data = Geometry.Parse("M 1,3 L 39,3"),
                Stroke = Blue,
                StrokeThickness = 1.6,
                Opacity = 0.25,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            Path active = new()
            {
                Data = Geometry.Parse("M 9,3 L 31,3"),
                Stroke = Blue,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            // Centring check: the dot's left of 17.15 plus its 2.85 radius gives 20, the middle of
            // the 40-wide indicator. Its top of 0.15 plus 2.85 gives 3, the y of both lines. The
            // indicator itself sits at x 11, so its centre also lands on 31.
            Ellipse dot = new() { Width = 5.7, Height = 5.7, Fill = Blue };
            Canvas.SetLeft(dot, 17.15);
            Canvas.SetTop(dot, 0.15);
            indicator.Children.Add(line);
            indicator.Children.Add(active);
            indicator.Children.Add(dot);
            Canvas.SetLeft(indicator, 11);
            Canvas.SetTop(indicator, 40);
            content.Children.Add(indicator);
            RadioButton mode = new()
            {
                Content = content,
                GroupName = "DropBoxMode",
                IsChecked = quantitySurveyMode == isQs,
                Width = 62,
                Height = 49.21,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                BorderThickness = new(0)
            };
            // Replacing the template with a transparent Border around a ContentPresenter removes
            // the default radio glyph. Because the children are not hit-testable, the transparent
            // background makes the whole 62x49.21 area clickable.
            FrameworkElementFactory modeRoot = new(typeof(Border));
            modeRoot.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            modeRoot.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            mode.Template = new(typeof(RadioButton)) { VisualTree = modeRoot };
            AutomationProperties.SetName(mode, isQs ? "QS" : "Breakdown");
            mode.ToolTip = isQs ? L("Quantity Survey", "حصر الكميات") : L("Breakdown", "تحليل الأسعار");
            // The foreach variable is fresh on each iteration, so each handler stores its own mode
            // value.
            mode.Checked += (_, _) => { quantitySurveyMode = isQs; UpdateModeSelection(); QueueForegroundContrast(); };
            Canvas.SetLeft(mode, isQs ? 62 : 0);
            selector.Children.Add(mode);
            modeVisuals.Add(new(mode, indicator));
            upperForegroundParts.Add(new(mark, mode, false, false, false));
            upperForegroundParts.Add(new(label, mode, false, false, false));
            upperForegroundParts.Add(new(line, mode, true, true, false));
            upperForegroundParts.Add(new(active, mode, true, false, false));
            upperForegroundParts.Add(new(dot, mode, true, false, true));
        }
        Path divider = new()
        {
            Data = Geometry.Parse("M 0,0 L 0,29"),
            Stroke = Brush("#D3DFEA"),
            StrokeThickness = 0.9,
            Width = 1,
            Height = 29,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(divider, 63);
        Canvas.SetTop(divider, 2);
        selector.Children.Add(divider);
        upperForegroundParts.Add(new(divider, null, false, true, false));
        panel.Children.Add(selector);
        UpdateModeSelection();
        QueueForegroundContrast();
    }

    /// <summary>
    /// Shows the indicator only under the checked button. Hidden keeps it in layout while it is
    /// invisible.
    /// </summary>
    private void UpdateModeSelection()
    {
        foreach (ModeVisual mode in modeVisuals)
            mode.Indicator.Visibility = mode.Mode.IsChecked == true
                ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// Briefly squashes the box vertically and fades a highlight overlay over it. When restoring,
    /// it plays the shorter highlight fade without the squash. It returns at once if a motion is
    /// already running, the window is hidden, or the system has client-area animation turned off.
    /// </summary>
    private async Task AnimateBoxAsync(bool restoring = false)
    {
        if (boxMotionActive || !IsVisible || !SystemParameters.ClientAreaAnimation)
            return;
        boxMotionActive = true;
        // The existing transform and origin are saved so the finally block can put them back.
        Transform original = boxHost.RenderTransform;
        Point origin = boxHost.RenderTransformOrigin;
        Path highlight = new()
        {
            Data = Geometry.Parse("M 44,72 L 53,75 L 77,113 L 67,108 Z M 72,79 L 83,82 L 53,104 L 44,100 Z"),
            Fill = Brush("#6BC5FF"),
            Opacity = 0,
            Width = 136,
            Height = 136,
            IsHitTestVisible = false
        };
        try
        {
            boxHost.Children.Add(highlight);
            // An origin near the bottom anchors the squash there, so the top of the box dips.
            boxHost.RenderTransformOrigin = new(0.5, 0.88);
            ScaleTransform scale = new(1, 1);
            boxHost.RenderTransform = scale;
            TimeSpan duration = TimeSpan.FromMilliseconds(restoring ? 80 : 96);
            DoubleAnimationUsingKeyFrames motion = new() { Duration = duration };
            motion.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(0)));
            // The dip is 3 device pixels of the 136-unit height. At 100% DPI the scale goes to 1 -
            // 3/136 ≈ 0.978, and at 150% to 1 - 3/204 ≈ 0.985. It reaches this at 32% of the
            // duration, then eases back to 1 with a slight overshoot.
            motion.KeyFrames.Add(new EasingDoubleKeyFrame(1 - 3.0 /
                (136 * VisualTreeHelper.GetDpi(this).DpiScaleY),
                KeyTime.FromPercent(0.32),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            motion.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromPercent(1),
                new BackEase { Amplitude = 0.08, EasingMode = EasingMode.EaseOut }));
            if (!restoring)
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, motion);
            highlight.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.24, 0, duration));
            // The extra 8 ms lets both animations finish before the finally block removes the
            // highlight and restores the transform.
            await Task.Delay(duration + TimeSpan.FromMilliseconds(8));
        }
        finally
        {
            boxHost.Children.Remove(highlight);
            boxHost.RenderTransform = original;
            boxHost.RenderTransformOrigin = origin;
            boxMotionActive = false;
        }
    }

    /// <summary>
    /// Creates an owned, resizable dialog with a three-row grid: an auto-sized title, the body
    /// filling the remaining space, and an auto-sized button row. The Button style is added under
    /// the Button type, so it applies to every button in the dialog.
    /// </summary>
    private Window ReviewShell(string title, UIElement body, UIElement buttons)
    {
        Window dialog = new() { Owner = this, Title = title, Width = 940, Height = 610,
            MinWidth = 650, MinHeight = 380, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = Brush("#F3F8FF"), Foreground = Ink, FontFamily = FontFamily,
            FlowDirection = Arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.SingleBorderWindow, ResizeMode = ResizeMode.CanResize };
        dialog.Resources.Add(typeof(Button), ButtonStyle());
        Grid root = new() { Margin = new(20) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.Children.Add(Text(title, 24, "#08244A", true, new Thickness(0, 0, 0, 18)));
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        Grid.SetRow(buttons, 2);
        root.Children.Add(buttons);
        dialog.Content = root;
        return dialog;
    }

    private void ShowDetails(string details)
    {
        TextBox text = new() { Text = details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White,
            BorderBrush = Brush("#D1E3F9"), Padding = new(16) };
        StackPanel footer = new();
        // dialog is declared before the button's lambda captures it, because the footer must exist
        // before ReviewShell can build the window. The variable is read only when the button is
        // clicked, after it has been assigned.
        Window dialog = null;
        footer.Children.Add(ActionButton(L("Close", "إغلاق"), () => { dialog?.Close(); return Task.CompletedTask; }));
        dialog = ReviewShell(L("Source evidence & validation", "أدلة المصدر والتحقق"), text, footer);
        // ShowDialog is modal and returns once the dialog closes.
        dialog.ShowDialog();
    }

    /// <summary>
    /// The pipe name is null when saved has no Context.
    /// </summary>
    private MainSession FindMainSession() => MainSessionDiscovery.Find(saved.Context?.MainPipe);
}
