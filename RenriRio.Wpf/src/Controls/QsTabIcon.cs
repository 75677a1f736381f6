/*
 * Draws a tab glyph for the Electrical and Mechanical kinds as two stacked copies of one shape:
 * the lower one is filled with a fixed diagonal colour ramp, and the upper one carries a
 * translucent highlight whose gradient stop is animated back and forth. Every other kind is handed
 * to a plain EngineeringIcon. A change to Kind rebuilds everything, and a change to Arabic only
 * re-applies the mirror. Loaded attaches the window and system handlers and Unloaded detaches
 * them. Every trigger goes through Animate, which restarts the sweep only when all of its running
 * conditions hold.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// Flat 3D glyph for a home tab: directional brass or steel light and a soft
/// specular sweep that slowly drifts edge to edge over the symbol. The sweep
/// stops when client-area animation is off, the control is hidden or its
/// window is minimized. Other kinds show the plain engineering icon.
/// </summary>
public sealed class QsTabIcon : UserControl
{
    /// <summary>
    /// A new Kind discards the current content and rebuilds it, which also re-runs Orient.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(EngineeringIconKind), typeof(QsTabIcon),
            new PropertyMetadata(EngineeringIconKind.Mechanical, (d, _) => ((QsTabIcon)d).Build()));

    /// <summary>
    /// Only the mirror is recomputed, and it flips only the Mechanical glyph, so Arabic has no
    /// visible effect on other kinds.
    /// </summary>
    public static readonly DependencyProperty ArabicProperty =
        DependencyProperty.Register(nameof(Arabic), typeof(bool), typeof(QsTabIcon),
            new PropertyMetadata(false, (d, _) => ((QsTabIcon)d).Orient()));

    public EngineeringIconKind Kind
    {
        get => (EngineeringIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public bool Arabic
    {
        get => (bool)GetValue(ArabicProperty);
        set => SetValue(ArabicProperty, value);
    }

    /// <summary>
    /// This is the moving highlight stop. It is null before the first build and for plain icons,
    /// and Animate treats null as nothing to run.
    /// </summary>
    private GradientStop? _sweep;
    /// <summary>
    /// The window is remembered so that Unloaded removes the handler from the same window it was
    /// added to.
    /// </summary>
    private Window? _owner;

    public QsTabIcon()
    {
        // The control is not hit-testable, so clicks pass through the glyph to whatever hosts it.
        IsHitTestVisible = false;
        // Left-to-right is fixed so an inherited right-to-left flow cannot flip the glyph; Orient
        // is the only place that mirrors it.
        FlowDirection = FlowDirection.LeftToRight;
        // Mirror the symbol itself (never the panel it sits in), symmetric about
        // the glyph's own horizontal center.
        RenderTransformOrigin = new Point(0.5, 0.5);
        // Building on Loaded matters because Animate returns early while IsLoaded is false. A Kind
        // set earlier builds the shapes, but the sweep only starts here.
        Loaded += (_, _) =>
        {
            _owner = Window.GetWindow(this);
            if (_owner is not null)
            {
                _owner.StateChanged += VisibilityChanged;
            }
            // This is a static event, so it holds a reference to the control until Unloaded
            // removes the handler.
            SystemParameters.StaticPropertyChanged += MotionChanged;
            Build();
        };
        Unloaded += (_, _) =>
        {
            if (_owner is not null)
            {
                _owner.StateChanged -= VisibilityChanged;
            }
            SystemParameters.StaticPropertyChanged -= MotionChanged;
            _owner = null;
            Stop();
        };
        // Hiding stops the sweep, and showing the control again restarts it.
        IsVisibleChanged += (_, _) => Animate();
    }

    private void MotionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other system settings changes are ignored.
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
        {
            Animate();
        }
    }

    private void VisibilityChanged(object? sender, EventArgs e) => Animate();

    /// <summary>
    /// Passing null removes the animation, so Offset falls back to its base value of -0.30.
    /// </summary>
    private void Stop() => _sweep?.BeginAnimation(GradientStop.OffsetProperty, null);

    /// <summary>
    /// With the origin at the centre, a horizontal scale of -1 flips the glyph in place without
    /// moving it.
    /// </summary>
    private void Orient() =>
        RenderTransform = Arabic && Kind == EngineeringIconKind.Mechanical
            ? new ScaleTransform(-1, 1)
            : Transform.Identity;

    private void Build()
    {
        static System.Windows.Media.Color C(string hex) =>
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

        // The running animation is removed before the old stop is dropped, so no clock keeps
        // driving a detached brush.
        Stop();
        _sweep = null;
        Orient();
        switch (Kind)
        {
            // Only these two kinds get the layered drawing. All others return early with _sweep
            // left null.
            case EngineeringIconKind.Electrical or EngineeringIconKind.Mechanical:
                break;
            default:
                Content = new EngineeringIcon
                {
                    Kind = Kind,
                    AccentOpacity = 0,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(12, 35, 81)),
                };
                return;
        }

        var electrical = Kind == EngineeringIconKind.Electrical;

        // One silhouette (raw path or the title bar's own Segoe glyph), filled
        // with the light ramp and overlaid by the sweep.
        var geometry = electrical
            ? Geometry.Parse("M13,2 L6,13 H11 L9,22 L18,10 H13 Z")
            : new FormattedText("\uE90F", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe Fluent Icons"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                24, System.Windows.Media.Brushes.Black, 1).BuildGeometry(new Point());

        // In relative brush coordinates, (0,0) to (1,1) runs the ramp diagonally from the top-left
        // corner to the bottom-right corner.
        var ramp = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        ramp.GradientStops = new GradientStopCollection
        {
            new(C(electrical ? "#A66A09" : "#66717B"), 0),
            new(C(electrical ? "#FFE18A" : "#B5BEC6"), 0.28),
            new(C(electrical ? "#FDC225" : "#88949F"), 0.52),
            new(C(electrical ? "#DB9A0B" : "#A4AFB9"), 0.77),
            new(C(electrical ? "#A96D04" : "#626E78"), 1),
        };

        // Both paths share the same geometry and Uniform stretch, so the highlight layer lines up
        // exactly with the fill. Only the electrical shape gets an outline.
        var flat = new Path
        {
            Data = geometry,
            Fill = ramp,
            Stretch = Stretch.Uniform,
            Stroke = electrical ? new SolidColorBrush(C("#C9941E")) : null,
            StrokeThickness = 0.45,
        };

        // A soft highlight fading at both ends, drifting edge to edge.
        _sweep = new GradientStop(System.Windows.Media.Color.FromArgb(55, 255, 255, 255), -0.30);
        // Transparent stops at 0 and 1 make the highlight fade out on both sides. Its stop starts
        // at -0.30, outside the brush, so the highlight begins just off the edge.
        var sweep = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        sweep.GradientStops = new GradientStopCollection
        {
            new(System.Windows.Media.Colors.Transparent, 0),
            _sweep,
            new(System.Windows.Media.Colors.Transparent, 1),
        };

        // A later Grid child draws on top, so the highlight is added after the fill.
        var lit = new Path { Data = geometry, Fill = sweep, Stretch = Stretch.Uniform };
        var assemble = new Grid();
        assemble.Children.Add(flat);
        assemble.Children.Add(lit);
        Content = assemble;
        Animate();
    }

    private void Animate()
    {
        Stop();
        // The sweep runs only if all of these hold: a built stop, a loaded and visible control,
        // client-area animation turned on, and an owner window that is not minimized.
        if (_sweep is null || !IsLoaded || !IsVisible
            || !SystemParameters.ClientAreaAnimation
            || _owner?.WindowState == WindowState.Minimized)
        {
            return;
        }
        // The offset travels 1.6 units in 7 s and then reverses, so one round trip takes 14 s. The
        // 0.30 overshoot at each end lets the highlight leave the shape completely before it turns
        // back.
        var drift = new DoubleAnimation(-0.30, 1.30, TimeSpan.FromSeconds(7))
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // Capping the rate at 15 frames per second keeps the constant sweep cheap to render.
        Timeline.SetDesiredFrameRate(drift, 15);
        _sweep.BeginAnimation(GradientStop.OffsetProperty, drift);
    }
}
