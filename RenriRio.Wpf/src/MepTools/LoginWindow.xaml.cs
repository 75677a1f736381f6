/*
 * Draws a decorative background strip that cannot be clicked or focused: a fixed 1400×124 canvas
 * holding grid lines, a doubled polyline and a gradient band, stretched to fill its space. Two
 * translate transforms drive looping animations: the band sweeps left to right while the polyline
 * layer sways sideways. Motion runs only while the control is loaded and visible, its window is
 * not minimized and the system client-area animation setting is on. Load, unload, visibility,
 * window-state and system-setting changes all re-check that rule. Handlers on the owner window and
 * SystemParameters are attached on load and detached on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using RenriRio.Wpf.MepTools;

namespace RenriRio.Wpf.MepTools;

internal sealed class ToolFxAmbientLayer : Viewbox
{
    private readonly TranslateTransform _scan = new();
    private readonly TranslateTransform _flow = new();
    private Window? _owner;

    internal bool IsMotionRunning { get; private set; }
    internal double ScanPosition => _scan.X;
    internal event EventHandler? MotionStateChanged;

    internal ToolFxAmbientLayer()
    {
        IsHitTestVisible = false;
        Focusable = false;
        Stretch = Stretch.Fill;
        FlowDirection = FlowDirection.LeftToRight;
        var root = new Canvas { Width = 1400, Height = 124, ClipToBounds = true };
        Child = root;

        var grid = new GeometryGroup();
        // Vertical lines fall every 112 units, at x = 0, 112 … 1344, giving 13 lines; the
        // horizontal pass adds lines at y = 20, 60 and 100.
        for (int x = 0; x <= 1400; x += 112) grid.Children.Add(new LineGeometry(new Point(x, 0), new Point(x, 124)));
        for (int y = 20; y < 124; y += 40) grid.Children.Add(new LineGeometry(new Point(0, y), new Point(1400, y)));
        grid.Freeze();
        root.Children.Add(new System.Windows.Shapes.Path { Data = grid, Stroke = Brush(9, 92, 172, 222), StrokeThickness = .65 });

        // BitmapCache lets the swaying layer be rendered once and then moved as a bitmap.
        var flowLayer = new Canvas { RenderTransform = _flow, CacheMode = new BitmapCache() };
        var path = System.Windows.Media.Geometry.Parse("M420,105 L555,78 665,91 825,49 955,62 1240,15 M1218,15 L1240,15 1228,33");
        path.Freeze();
        flowLayer.Children.Add(new System.Windows.Shapes.Path { Data = path, Stroke = Brush(9, 68, 180, 180), StrokeThickness = 5 });
        flowLayer.Children.Add(new System.Windows.Shapes.Path { Data = path, Stroke = Brush(38, 83, 191, 180), StrokeThickness = 1.4 });
        root.Children.Add(flowLayer);

        var scan = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
        scan.GradientStops = new GradientStopCollection
        {
            new GradientStop(Colors.Transparent, 0), new GradientStop(Color.FromArgb(9, 70, 185, 252), .8),
            new GradientStop(Color.FromArgb(18, 120, 221, 255), .98), new GradientStop(Colors.Transparent, 1)
        };
        scan.Freeze();
        root.Children.Add(new Rectangle { Width = 180, Height = 124, Fill = scan, RenderTransform = _scan });

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => UpdateMotion();
    }

    /// <summary>
    /// A pure rule: for example, minimized = true yields false whatever the other inputs are.
    /// </summary>
    internal static bool AllowsMotion(bool loaded, bool visible, bool minimized, bool animationsEnabled) =>
        loaded && visible && !minimized && animationsEnabled;

    private static System.Windows.Media.SolidColorBrush Brush(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new System.Windows.Media.SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        brush.Freeze();
        return brush;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // GetWindow can return null when there is no host window; the minimized check then
        // compares null with Minimized, which counts as not minimized.
        _owner = System.Windows.Window.GetWindow(this);
        if (_owner is not null) _owner.StateChanged += OnOwnerStateChanged;
        SystemParameters.StaticPropertyChanged += OnSystemPreferenceChanged;
        UpdateMotion();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_owner is not null) _owner.StateChanged -= OnOwnerStateChanged;
        _owner = null;
        SystemParameters.StaticPropertyChanged -= OnSystemPreferenceChanged;
        SetMotion(false);
    }
    private void OnOwnerStateChanged(object? sender, EventArgs e) => UpdateMotion();

    private void OnSystemPreferenceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // StaticPropertyChanged can be raised off the UI thread, and the animated transforms
        // belong to the dispatcher thread. Any system setting change lands here, but SetMotion
        // ignores calls that do not change the state.
        if (Dispatcher.CheckAccess()) UpdateMotion();
        else Dispatcher.BeginInvoke(new Action(UpdateMotion));
    }

    private void UpdateMotion() => SetMotion(AllowsMotion(IsLoaded, IsVisible,
        _owner?.WindowState == WindowState.Minimized, SystemParameters.ClientAreaAnimation));

    private void SetMotion(bool running)
    {
        // Without this guard, a repeat call would restart the loops from their start points and
        // raise MotionStateChanged with no real change.
        if (running == IsMotionRunning) return;
        IsMotionRunning = running;
        // Passing null removes the animation, so X returns to its base value. The loop runs from
        // -180 to 1400, so the 180-wide band enters from the left and leaves past the right edge.
        _scan.BeginAnimation(TranslateTransform.XProperty, running ? Loop(-180, 1400, 9) : null);
        // AutoReverse makes each cycle 18 s: 9 s from -18 to 18, then 9 s back.
        _flow.BeginAnimation(TranslateTransform.XProperty, running ? Loop(-18, 18, 9, true) : null);
        // Setting X to -180 places the stopped band at -180..0, outside the clipped canvas.
        if (!running) _scan.X = -180;
        MotionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal static DoubleAnimation Loop(double from, double to, double seconds, bool reverse = false)
    {
        var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
        { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = reverse };
        // Requests at most 30 frames per second for each loop.
        Timeline.SetDesiredFrameRate(animation, 30);
        return animation;
    }
}
