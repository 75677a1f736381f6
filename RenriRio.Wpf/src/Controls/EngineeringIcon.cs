/*
 * Draws a vector icon picked by Kind. Each kind maps to stroke-only path geometry in a 24-unit
 * square, and some kinds also have a filled accent shape drawn underneath. Both lookup tables are
 * parsed once, frozen and shared by every instance. MeasureOverride asks for the 24-unit square
 * unless the layout offers less. OnRender scales that square uniformly to the arranged size,
 * centres it, fills the accent at reduced opacity and then strokes the outline with Foreground.
 * Every dependency property is registered with AffectsRender, so changing any of them redraws the
 * icon without a new layout pass.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenriRio.Wpf.Controls;

public sealed class EngineeringIcon : Control
{
    /// <summary>
    /// Side length of the coordinate space that every path in both tables is written in. Measure
    /// uses it as the natural size, and render divides the actual size by it to get the scale.
    /// </summary>
    private const double CanvasSize = 24;

    /// <summary>
    /// Outline table built once for the type. A Kind with no entry here renders nothing at all, and
    /// that includes its accent.
    /// </summary>
    private static readonly IReadOnlyDictionary<EngineeringIconKind, Geometry> Geometries = BuildGeometries();
    /// <summary>
    /// Fill table that covers only some kinds. A kind that is missing here simply skips the accent
    /// layer.
    /// </summary>
    private static readonly IReadOnlyDictionary<EngineeringIconKind, Geometry> Accents = BuildAccents();

    /// <summary>
    /// Defaults to Info. The option is AffectsRender rather than AffectsMeasure because the desired
    /// size never depends on the kind.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(
            nameof(Kind),
            typeof(EngineeringIconKind),
            typeof(EngineeringIcon),
            new FrameworkPropertyMetadata(EngineeringIconKind.Info,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Given in design units and multiplied by the render scale. For example, the default 1.75 at a
    /// 48-pixel icon (scale 2) gives a 3.5-pixel pen.
    /// </summary>
    public static readonly DependencyProperty IconStrokeThicknessProperty =
        DependencyProperty.Register(
            nameof(IconStrokeThickness),
            typeof(double),
            typeof(EngineeringIcon),
            new FrameworkPropertyMetadata(1.75,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The default brush is created once in the metadata, so every icon that leaves AccentBrush
    /// unset shares this one instance.
    /// </summary>
    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(
            nameof(AccentBrush),
            typeof(Brush),
            typeof(EngineeringIcon),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(8, 108, 255)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Applies only to the accent fill, never to the outline. OnRender clamps it to 0..1, so
    /// out-of-range values act as fully hidden or fully opaque.
    /// </summary>
    public static readonly DependencyProperty AccentOpacityProperty =
        DependencyProperty.Register(
            nameof(AccentOpacity),
            typeof(double),
            typeof(EngineeringIcon),
            new FrameworkPropertyMetadata(0.16,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public EngineeringIconKind Kind
    {
        get => (EngineeringIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double IconStrokeThickness
    {
        get => (double)GetValue(IconStrokeThicknessProperty);
        set => SetValue(IconStrokeThicknessProperty, value);
    }

    public Brush AccentBrush
    {
        get => (Brush)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    public double AccentOpacity
    {
        get => (double)GetValue(AccentOpacityProperty);
        set => SetValue(AccentOpacityProperty, value);
    }

    /// <summary>
    /// The icon is decorative. Turning off hit testing lets clicks reach whatever lies beneath it,
    /// it never takes keyboard focus, and pixel snapping keeps thin strokes sharp.
    /// </summary>
    public EngineeringIcon()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        Focusable = false;
    }

    /// <summary>
    /// Reports 24×24 when the constraint is unbounded, and shrinks to a smaller finite constraint.
    /// For example, 16×∞ gives 16×24. The Math.Max floor keeps a zero constraint from reporting an
    /// empty size. The arranged size can still end up larger, and OnRender scales to the actual
    /// size, not this desired one.
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        var width = double.IsInfinity(constraint.Width)
            ? CanvasSize
            : Math.Min(CanvasSize, constraint.Width);
        var height = double.IsInfinity(constraint.Height)
            ? CanvasSize
            : Math.Min(CanvasSize, constraint.Height);

        return new Size(Math.Max(1, width), Math.Max(1, height));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Skips drawing when the kind has no outline or the element has no area, for example when
        // it is collapsed or not yet arranged. A zero scale would have nothing to draw.
        if (!Geometries.TryGetValue(Kind, out var geometry) ||
            ActualWidth <= 0 ||
            ActualHeight <= 0)
        {
            return;
        }

        // Takes the scale from the shorter side so the icon keeps its aspect, then centres the
        // scaled square along the longer side. For example, 48×32 gives scale 32/24 ≈ 1.333, a
        // 32-unit square, left = (48 − 32) / 2 = 8 and top = 0.
        var scale = Math.Min(ActualWidth, ActualHeight) / CanvasSize;
        var left = (ActualWidth - CanvasSize * scale) / 2;
        var top = (ActualHeight - CanvasSize * scale) / 2;

        // Children apply in order: scale first, then translate. That keeps the centring offsets in
        // device units; reversing the order would scale the offsets as well.
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(scale, scale));
        transform.Children.Add(new TranslateTransform(left, top));

        // The accent is drawn before the outline so that the stroke sits on top of the fill.
        if (Accents.TryGetValue(Kind, out var accentGeometry))
        {
            // The shared geometries are frozen, and setting Transform on a frozen object throws.
            // Clone returns an unfrozen copy that this render pass can modify.
            var transformedAccent = accentGeometry.Clone();
            transformedAccent.Transform = transform;

            // The pushed opacity affects only drawing calls until the matching Pop, so the outline
            // below stays at full strength.
            drawingContext.PushOpacity(Math.Clamp(AccentOpacity, 0, 1));
            drawingContext.DrawGeometry(AccentBrush, null, transformedAccent);
            drawingContext.Pop();
        }

        // Same clone-then-transform step as for the accent, for the same reason.
        var iconGeometry = geometry.Clone();
        iconGeometry.Transform = transform;

        // Falls back to navy only when Foreground resolves to null.
        var strokeBrush = Foreground ?? Brushes.Navy;
        // Pen width grows with the scale so stroke proportions hold at any size. The 0.8 floor
        // keeps tiny icons visible. For example, 1.75 at 8 pixels (scale 1/3) is about 0.58, which
        // is raised to 0.8. Round caps and joins soften segment ends and corners.
        var pen = new Pen(
            strokeBrush,
            Math.Max(0.8, IconStrokeThickness * scale))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        // Passing a null fill means closed figures stay hollow, so any filled look comes only from
        // the accent layer.
        drawingContext.DrawGeometry(null, pen, iconGeometry);
    }

    /// <summary>
    /// Path markup coordinates are in the 24-unit space. A malformed string makes G throw inside
    /// the static initializer, which surfaces as a TypeInitializationException the first time the
    /// type is used. Several kinds share identical data, such as Expand and ChevronDown, Collapse
    /// and ChevronUp, and Confirm and Success.
    /// </summary>
    private static IReadOnlyDictionary<EngineeringIconKind, Geometry> BuildGeometries()
    {
        return new Dictionary<EngineeringIconKind, Geometry>
        {
            [EngineeringIconKind.SettingsCog] = G("M 12,9.25 A 2.75,2.75 0 1, 0 12,14.75 A 2.75,2.75 0 1, 0 12,9.25 Z M 10.1,3.2 L 10.55,5.4 A 6.9,6.9 0 0 1 12.1,5.9 L 14.15,5 15.75,6.6 14.85,8.65 A 6.9,6.9 0 0 1 15.35,10.2 L 17.5,10.65 17.5,12.95 15.35,13.4 A 6.9,6.9 0 0 1 14.85,15 L 15.75,17.05 14.15,18.65 12.1,17.75 A 6.9,6.9 0 0 1 10.55,18.25 L 10.1,20.45 7.8,20.45 7.35,18.25 A 6.9,6.9 0 0 1 5.8,17.75 L 3.75,18.65 2.15,17.05 3.05,15 A 6.9,6.9 0 0 1 2.55,13.4 L 0.4,12.95 0.4,10.65 2.55,10.2 A 6.9,6.9 0 0 1 3.05,8.65 L 2.15,6.6 3.75,5 5.8,5.9 A 6.9,6.9 0 0 1 7.35,5.4 L 7.8,3.2 Z"),
            [EngineeringIconKind.NotificationBell] = G("M 12,2.7 A 7,7 0 0 0 5,9.7 L 5,14.2 3.5,16.3 20.5,16.3 19,14.2 19,9.7 A 7,7 0 0 0 12,2.7 Z M 10.1,19.2 A 2.05,2.05 0 0 0 13.9,19.2"),
            [EngineeringIconKind.RibbonSend] = G("M 3.2,11.6 L 21.2,3.2 13.1,21.2 11.7,14.4 5.2,13.1 Z M 10.65,15.85 L 21.75,2.25 M 3.2,11.6 L 11.35,12.9"),
            [EngineeringIconKind.RibbonLink] = G("M 7.6,15.9 A 4.1,4.1 0 0 1 7.6,9.7 L 10.1,7.2 A 4.1,4.1 0 0 1 16.3,7.2 L 12.9,10.6 M 16.4,8.1 A 4.1,4.1 0 0 1 16.4,14.3 L 13.9,16.8 A 4.1,4.1 0 0 1 7.7,16.8 L 11.1,13.4 M 9.1,14.9 L 14.9,9.1"),
            [EngineeringIconKind.RibbonTransfer] = G("M 2.7,8 L 15.1,8 12.1,4.8 M 21.3,16 L 8.9,16 11.9,19.2 M 12,8 L 12,16"),
            [EngineeringIconKind.RibbonExcel] = G("M 3.6,5.6 L 11.35,4.4 11.35,20.6 3.6,19.4 Z M 11.35,4.4 L 20.4,4.4 20.4,20.6 11.35,20.6 M 6.8,9 L 9.75,15.8 M 9.75,9 L 6.8,15.8 M 13.65,12 L 20.4,12"),
            [EngineeringIconKind.RibbonLayers] = G("M 12,3.5 L 21.5,8.35 12,13.2 2.5,8.35 Z M 2.5,12 L 12,16.85 21.5,12 M 2.5,15.65 L 12,20.5 21.5,15.65"),
            [EngineeringIconKind.FitColumns] = G("M 4.4,4.4 L 4.4,19.6 M 11.5,9 L 6.9,12 11.5,15 M 12.5,9 L 17.1,12 12.5,15 M 19.6,4.4 L 19.6,19.6"),
            [EngineeringIconKind.Home] = G("M 4.4,10.9 L 12,4.3 19.6,10.9 19.6,19.6 4.4,19.6 Z M 8.6,19.6 L 8.6,13.1 L 15.4,13.1 L 15.4,19.6"),
            [EngineeringIconKind.Projects] = G("M 3.6,7.4 L 3.6,19.6 L 20.4,19.6 L 20.4,8.6 L 13,8.6 L 10.9,6.4 L 3.6,6.4 Z M 3.6,7.4 L 20.4,7.4"),
            [EngineeringIconKind.ImportBoq] = G("M 4.7,3.7 L 14.3,3.7 19.3,8.7 19.3,20.3 4.7,20.3 Z M 14.3,3.7 L 14.3,8.7 L 19.3,8.7 M 9.2,13.2 L 14.8,13.2 M 12,10.4 L 12,16.6 M 12,16.6 L 9.3,13.9 M 12,16.6 L 14.7,13.9"),
            [EngineeringIconKind.Mechanical] = G("M 6.2,5.2 L 11.8,5.2 11.8,19.5 L 6.2,19.5 Z M 12.2,8.5 L 17.8,8.5 17.8,19.5 L 12.2,19.5 Z M 8.7,1.8 L 15.3,1.8 M 4.3,19.5 L 19.7,19.5 M 9 8.2 L 9.4 9 M 9.4 11.6 L 9 12.4 M 15.5 11.4 L 15.1 12.2"),
            [EngineeringIconKind.Electrical] = G("M 13.9,2.4 L 5.3,13.2 L 11.05,13.2 L 9.4,21.7 L 19.2,9.9 L 12.9,9.9 Z"),
            [EngineeringIconKind.Breakdown] = G("M 5.7,6.1 L 19.3,6.1 21.6,9.2 17.8,19.7 3.4,19.7 1.9,9.8 Z M 5.7,6.1 L 7.1,9.2 M 12.5,6.1 L 9.2,9.2 21.6,9.2 M 12.5,6.1 L 15.8,9.2 M 7.1,9.2 L 9.4,19.7 M 17.8,19.7 L 15.8,9.2"),
            [EngineeringIconKind.QuantitySurvey] = G("M 4.4,19.8 L 19.5,19.8 M 7.8,18.5 L 7.8,11.6 L 11.6,11.6 L 11.6,18.5 M 13.7,18.5 L 13.7,6.8 L 17.5,6.8 L 17.5,18.5"),
            [EngineeringIconKind.Pricing] = G("M 12,3.4 A 8.6,8.6 0 1 0 12,20.6 A 8.6,8.6 0 1 0 12,3.4 Z M 8.5,7.2 L 15.7,7.2 M 7.7,10.4 L 16.4,10.4 M 8.5,13.6 L 12.3,13.6 A 3.15,3.15 0 0 0 12.3,7.2 L 8.5,7.2 L 8.5,19 M 8.1,13.6 L 15.5,13.6"),
            [EngineeringIconKind.Rfq] = G("M 8.0,10.0 A 4.25,4.25 0 1 0 16.5,10.0 A 4.25,4.25 0 1 0 8.0,10.0 Z M 13.1,5.4 L 21.4,5.4 M 13.1,9.6 L 21.4,9.6 M 4.0,14.5 L 20.0,14.5 L 17.7,18.9 L 6.3,18.9 Z"),
            [EngineeringIconKind.Vendor] = G("M 6.7,11.6 A 3.2,3.2 0 1 0 13.1,11.6 A 3.2,3.2 0 1 0 6.7,11.6 Z M 14,9.8 A 2.4,2.4 0 1 0 18.8,9.8 A 2.4,2.4 0 1 0 14,9.8 Z M 2.8,20.3 A 4.7,4.7 0 0 1 13.4,19.9 M 13.8,19.9 A 4.1,4.1 0 0 1 21.2,20.3"),
            [EngineeringIconKind.VariationOrder] = G("M 3.8,12 A 8.2,8.2 0 0 1 12,3.8 A 8.2,8.2 0 0 1 19.4,8.2 M 20.2,12 A 8.2,8.2 0 0 1 12,20.2 A 8.2,8.2 0 0 1 4.6,15.8 M 16.8,4.9 L 19.6,8.5 16 9.7 M 7.2,19.1 L 4.4,15.5 8 14.4"),
            [EngineeringIconKind.Report] = G("M 5,3.4 L 15.2,3.4 19,7.2 19,20.6 5,20.6 Z M 15.2,3.4 L 15.2,7.2 L 19,7.2 M 7.8,10.1 L 16.2,10.1 M 7.8,13.6 L 16.2,13.6 M 7.8,17.1 L 13.4,17.1"),
            [EngineeringIconKind.ExportPackage] = G("M 4,8.6 L 20,8.6 L 20,20.4 L 4,20.4 Z M 7.3,8.6 L 9.5,4.8 L 14.5,4.8 L 16.7,8.6 M 12,17.7 L 12,11.5 M 12,11.5 L 9.1,14.4 M 12,11.5 L 14.9,14.4"),
            [EngineeringIconKind.Drawings] = G("M 5,3.4 L 15.2,3.4 19,7.2 19,20.6 5,20.6 Z M 15.2,3.4 L 15.2,7.2 L 19,7.2 M 20.8,12 L 23.1,12 23.1,23.1 12,23.1 12,20.8 M 7.8,10.1 L 16.2,10.1 M 7.8,13.6 L 16.2,13.6 M 7.8,17.1 L 13.4,17.1"),
            [EngineeringIconKind.Specification] = G("M 4.2,5 A 2.2,2.2 0 0 1 6.4,2.8 L 17.8,2.8 L 19.8,4.8 L 19.8,21.2 L 6.4,21.2 A 2.2,2.2 0 0 0 4.2,23.4 Z M 6.4,2.8 L 6.4,23.4 M 8.8,8.2 L 16.8,8.2 M 8.8,11.4 L 16.8,11.4 M 8.8,14.6 L 16.8,14.6"),
            [EngineeringIconKind.CostDatabase] = G("M 4.5,7 A 7.5,2.7 0 0 1 19.5,7 L 19.5,17 A 7.5,2.7 0 0 1 4.5,17 Z M 4.5,7 L 4.5,17 M 19.5,7 L 19.5,17 M 4.5,11.9 A 7.5,2.7 0 0 0 19.5,11.9 M 4.5,16.8 A 7.5,2.7 0 0 0 19.5,16.8"),
            [EngineeringIconKind.PriceList] = G("M 3.9,17.3 L 14.4,6.8 19.4,11.8 10.3,21 3.9,21 Z M 13,8.2 L 18,13.2 M 7,17.8 L 6.1,18.7"),
            [EngineeringIconKind.PaymentOrder] = G("M 7,3.7 A 2.2,2.2 0 0 1 9.2,1.5 L 19.1,1.5 A 2.2,2.2 0 0 1 21.3,3.7 L 21.3,16.1 A 2.2,2.2 0 0 1 19.1,18.3 L 9.2,18.3 M 7,5.9 L 7,20.5 A 2.2,2.2 0 0 0 9.2,22.7 L 17.9,22.7 A 2.2,2.2 0 0 0 20.1,20.5 L 20.1,6.1 L 6.9,6.1 Z M 17.2,9.6 L 9.9,9.6 M 13.4,5.8 L 9.6,9.6 L 13.4,13.4"),
            [EngineeringIconKind.Review] = G("M 2.8,12 C 5.1,7.1 8.2,4.6 12,4.6 C 15.8,4.6 18.9,7.1 21.2,12 C 18.9,16.9 15.8,19.4 12,19.4 C 8.2,19.4 5.1,16.9 2.8,12 Z M 12,8.4 A 3.6,3.6 0 1 0 12,15.6 A 3.6,3.6 0 1 0 12,8.4 Z M 10,12 A 2,2 0 0 1 13.2,9.7"),
            [EngineeringIconKind.Warning] = G("M 10.5,3.9 C 11.1,2.8 12.9,2.8 13.5,3.9 L 21.6,18.1 C 22.2,19.2 21.4,20.6 20.1,20.6 L 3.9,20.6 C 2.6,20.6 1.8,19.2 2.4,18.1 Z M 12,8.1 L 12,13.7 M 12,16.8 L 12,17.8"),
            [EngineeringIconKind.Success] = G("M 12,3.5 A 8.5,8.5 0 1 0 12,20.5 A 8.5,8.5 0 1 0 12,3.5 Z M 8.5,12.1 L 10.8,14.3 L 15.8,9.3"),
            [EngineeringIconKind.Error] = G("M 12,3.5 A 8.5,8.5 0 1 0 12,20.5 A 8.5,8.5 0 1 0 12,3.5 Z M 8.8,8.8 L 15.2,15.2 M 15.2,8.8 L 8.8,15.2"),
            [EngineeringIconKind.Search] = G("M 10.5,17 A 6.5,6.5 0 1 0 10.5,3 A 6.5,6.5 0 1 0 10.5,17 M 15.5,15.5 L 21,21"),
            [EngineeringIconKind.Filter] = G("M 3,5 L 21,5 L 14.5,13 L 14.5,20 L 9.5,17 L 9.5,13 Z"),
            [EngineeringIconKind.Sort] = G("M 7,19 L 7,5 M 3.8,8.2 L 7,5 10.2,8.2 M 16,5 L 16,19 M 12.8,15.8 L 16,19 19.2,15.8"),
            [EngineeringIconKind.Undo] = G("M 8.2,7.5 L 4.8,10.9 8.2,14.3 M 5.4,10.9 L 13.7,10.9 A 4.2,4.2 0 0 1 13.7,19.3 L 9.8,19.3"),
            [EngineeringIconKind.Redo] = G("M 15.8,7.5 L 19.2,10.9 15.8,14.3 M 18.6,10.9 L 10.3,10.9 A 4.2,4.2 0 0 0 10.3,19.3 L 14.2,19.3"),
            [EngineeringIconKind.Back] = G("M 15.5,5.5 L 9.5,12 L 15.5,18.5"),
            [EngineeringIconKind.Forward] = G("M 8.5,5.5 L 14.5,12 L 8.5,18.5"),
            [EngineeringIconKind.Settings] = G("M 12,8.1 A 3.9,3.9 0 1 0 12,15.9 A 3.9,3.9 0 1 0 12,8.1 Z M 18.3,8.4 A 5.9,5.9 0 0 0 15.8,4.7 M 8.2,19.3 A 5.9,5.9 0 0 0 5.7,15.6"),
            [EngineeringIconKind.Language] = G("M 12,3.4 A 8.6,8.6 0 1 0 12,20.6 A 8.6,8.6 0 1 0 12,3.4 Z M 3.8,12 L 20.2,12 M 12,3.4 A 13.2,13.2 0 0 0 12,20.6 M 12,3.4 A 13.2,13.2 0 0 1 12,20.6"),
            [EngineeringIconKind.Currency] = G("M 12,3.4 A 8.6,8.6 0 1 0 12,20.6 A 8.6,8.6 0 1 0 12,3.4 Z M 7.2,7.8 L 16.8,7.8 M 7.2,11.6 L 16.8,11.6 M 7.2,15.4 L 13.9,15.4 A 3.1,3.1 0 0 0 13.9,7.8 L 9.2,7.8 L 9.2,20.4 M 8.7,13.6 L 16.8,13.6"),
            [EngineeringIconKind.Close] = G("M 6.4,6.4 L 17.6,17.6 M 17.6,6.4 L 6.4,17.6"),
            [EngineeringIconKind.Minimize] = G("M 5.4,17.6 L 18.6,17.6"),
            [EngineeringIconKind.Maximize] = G("M 5.2,5.2 L 18.8,5.2 L 18.8,18.8 L 5.2,18.8 Z"),
            [EngineeringIconKind.RestoreWorkspace] = G("M 8,3.9 L 8,7 L 5,7 L 5,20 L 18,20 L 18,17 M 8,3.9 A 12,12 0 0 1 20.1,8.2 M 8,3.9 L 10.9,6"),
            [EngineeringIconKind.ChevronDown] = G("M 6,9.3 L 12,15.7 L 18,9.3"),
            [EngineeringIconKind.ChevronUp] = G("M 6,14.7 L 12,8.3 L 18,14.7"),
            [EngineeringIconKind.ChevronLeft] = G("M 14.7,6 L 8.3,12 L 14.7,18"),
            [EngineeringIconKind.ChevronRight] = G("M 9.3,6 L 15.7,12 L 9.3,18"),
            [EngineeringIconKind.Edit] = G("M 4.2,17.9 L 4.9,14.3 L 14.7,4.5 L 19.5,9.3 L 9.7,19.1 Z M 13,6.2 L 17.8,11"),
            [EngineeringIconKind.Delete] = G("M 5.5,7.1 L 18.5,7.1 M 9.1,7.1 L 9.1,4.3 L 14.9,4.3 L 14.9,7.1 M 6.4,7.8 L 7.6,20.5 L 16.4,20.5 L 17.6,7.8"),
            [EngineeringIconKind.Refresh] = G("M 17.8,8.2 A 7,7 0 1 0 19.3,12.2 M 17.8,4.9 L 17.8,8.2 L 14.5,8.2"),
            [EngineeringIconKind.Add] = G("M 12,5 L 12,19 M 5,12 L 19,12"),
            [EngineeringIconKind.FullScreen] = G("M 4.5,9 L 4.5,4.5 L 9,4.5 M 15,4.5 L 19.5,4.5 L 19.5,9 M 19.5,15 L 19.5,19.5 L 15,19.5 M 9,19.5 L 4.5,19.5 L 4.5,15"),
            [EngineeringIconKind.ExitFullScreen] = G("M 9,4.5 L 9,9 L 4.5,9 M 19.5,9 L 15,9 L 15,4.5 M 15,19.5 L 15,15 L 19.5,15 M 4.5,15 L 9,15 L 9,19.5"),
            [EngineeringIconKind.Save] = G("M 4.3,3.7 L 17.8,3.7 L 20.3,6.2 L 20.3,20.3 L 4.3,20.3 Z M 7.7,3.7 L 7.7,9.2 L 15.8,9.2 L 15.8,3.7 M 7.8,20.3 L 7.8,13.4 L 16.2,13.4 L 16.2,20.3"),
            [EngineeringIconKind.More] = G("M 6.8,12 L 6.8,12 M 12,12 L 12,12 M 17.2,12 L 17.2,12"),
            [EngineeringIconKind.PrivacyShield] = G("M 12,2.6 L 20.2,6 L 20.2,11.6 C 20.2,16.8 16.9,20.2 12,21.8 C 7.1,20.2 3.8,16.8 3.8,11.6 L 3.8,6 Z M 9.3,12.1 L 11.2,14 L 15,10.2"),
            [EngineeringIconKind.PrivacyLock] = G("M 6.8,10.6 L 17.2,10.6 L 17.2,20.3 L 6.8,20.3 Z M 9.2,10.6 L 9.2,7.8 A 2.8,2.8 0 0 1 14.8,7.8 L 14.8,10.6 M 12,14 L 12,16.9"),
            [EngineeringIconKind.FileCheck] = G("M 4.6,3.6 L 14.9,3.6 19.2,7.9 19.2,20.4 4.6,20.4 Z M 14.9,3.6 L 14.9,7.9 L 19.2,7.9 M 7.4,9.1 L 10.2,11.8 L 16.3,5.8"),
            [EngineeringIconKind.Expand] = G("M 6,9.3 L 12,15.7 L 18,9.3"),
            [EngineeringIconKind.Collapse] = G("M 6,14.7 L 12,8.3 L 18,14.7"),
            [EngineeringIconKind.Confirm] = G("M 12,3.5 A 8.5,8.5 0 1 0 12,20.5 A 8.5,8.5 0 1 0 12,3.5 Z M 8.5,12.1 L 10.8,14.3 L 15.8,9.3"),
            [EngineeringIconKind.Download] = G("M 12,4 L 12,15 M 7.5,10.5 L 12,15 L 16.5,10.5 M 5,19.5 L 19,19.5"),
            [EngineeringIconKind.Info] = G("M 12,3.4 A 8.6,8.6 0 1 0 12,20.6 A 8.6,8.6 0 1 0 12,3.4 Z M 12,10.4 L 12,17.1 M 12,6.9 L 12,7.9"),
            [EngineeringIconKind.History] = G("M 3.4,12 A 8.6,8.6 0 1 0 6.2,5.5 L 3.4,8.3 M 3.4,3.7 L 3.4,8.3 L 8,8.3 M 12,7.3 L 12,12 L 15.4,13.7"),
            [EngineeringIconKind.Freight] = G("M 3.5,8 L 16.5,8 L 16.5,17 L 3.5,17 Z M 16.5,10.4 L 20.4,10.4 L 21.8,12.5 L 21.8,17 L 16.5,17 M 7.1,18.1 C 7.9,18.1 8.5,18.7 8.5,19.5 C 8.5,20.3 7.9,20.9 7.1,20.9 C 6.3,20.9 5.7,20.3 5.7,19.5 C 5.7,18.7 6.3,18.1 7.1,18.1 Z M 18.3,18.1 C 19.1,18.1 19.7,18.7 19.7,19.5 C 19.7,20.3 19.1,20.9 18.3,20.9 C 17.5,20.9 16.9,20.3 16.9,19.5 C 16.9,18.7 17.5,18.1 18.3,18.1 Z"),
            [EngineeringIconKind.Storage] = G("M 4.2,5.3 L 19.8,5.3 L 21.2,8.1 L 2.8,8.1 Z M 4.2,5.3 L 4.2,20.1 L 19.8,20.1 L 19.8,5.3 M 2.8,8.1 L 21.2,8.1 M 12,8.1 L 12,20.1 M 8.1,11.1 L 15.9,11.1"),
            [EngineeringIconKind.Tools] = G("M 7,18.3 C 5.3,18.3 3.9,16.9 3.9,15.2 C 3.9,13.5 5.3,12.1 7,12.1 C 7.8,12.1 8.5,12.4 9,12.9 L 19.2,2.7 C 19.8,2.1 20.7,2.1 21.3,2.7 C 21.9,3.3 21.9,4.2 21.3,4.8 L 11.1,15 C 11.6,15.5 11.9,16.2 11.9,17 C 11.9,18.7 10.5,20.1 8.8,20.1 C 8.1,20.1 7.4,19.8 7,19.3 Z M 6.5,15.2 A 0.75,0.75 0 1 0 7.5,15.2 A 0.75,0.75 0 1 0 6.5,15.2"),
            [EngineeringIconKind.Plant] = G("M 12,7.1 C 8.1,7.1 4.9,9.6 4.9,13.2 C 4.9,16.7 8.1,19.2 12,19.2 C 15.9,19.2 19.1,16.7 19.1,13.2 C 19.1,9.6 15.9,7.1 12,7.1 Z M 5.2,14.4 A 0.85,0.85 0 1 0 6.4,13.2 A 0.85,0.85 0 1 0 5.2,14.4 M 10.7,14.4 A 0.85,0.85 0 1 0 11.9,13.2 A 0.85,0.85 0 1 0 10.7,14.4 M 15.3,14.4 A 0.85,0.85 0 1 0 16.5,13.2 A 0.85,0.85 0 1 0 15.3,14.4 M 7.8,18.1 A 0.7,0.7 0 1 0 9.2,18.1 A 0.7,0.7 0 1 0 7.8,18.1 M 14.8,18.1 A 0.7,0.7 0 1 0 16.2,18.1 A 0.7,0.7 0 1 0 14.8,18.1 M 8.5,11.2 L 8.5,5.6 L 15.5,5.6 L 15.5,11.2"),
            [EngineeringIconKind.Testing] = G("M 9.3,3.6 L 14.8,3.6 M 11.9,3.6 L 11.9,9.4 L 19.7,18.8 A 1.35,1.35 0 0 1 18.6,21 L 5.4,21 A 1.35,1.35 0 0 1 4.3,18.8 L 12.1,9.4 L 12.1,3.6 M 7.3,18.2 A 0.85,0.85 0 1 0 9.1,18.2 A 0.85,0.85 0 1 0 7.3,18.2 M 13.3,17.3 A 0.65,0.65 0 1 0 14.6,17.3 A 0.65,0.65 0 1 0 13.3,17.3"),
            [EngineeringIconKind.Risk] = G("M 12,3.2 C 13.4,3.2 14.4,4.1 15.7,5.9 L 21.5,14.4 C 22.5,15.9 21.5,17.9 19.8,18.1 L 4.2,18.1 C 2.5,17.9 1.5,15.9 2.5,14.4 L 8.3,5.9 C 9.6,4.1 10.6,3.2 12,3.2 Z M 12,8.4 L 12,14.2 M 12,16.4 L 12,16.9"),
            [EngineeringIconKind.Overhead] = G("M 4.1,16 L 12,3.1 L 19.9,16 L 19.9,20.9 L 4.1,20.9 Z M 8.3,11.5 L 15.7,11.5 M 7.4,14.2 L 16.6,14.2 M 8.3,16.9 L 12.8,16.9"),
            [EngineeringIconKind.Profit] = G("M 4.2,3.9 L 4.2,20.2 L 20.9,20.2 M 6.6,17.7 L 9.9,13.7 L 13.1,16.2 L 19.3,7.7 M 13.8,7.7 L 19.3,7.7 L 19.3,13.2")
        };
    }

    /// <summary>
    /// Accent shapes use the same 24-unit space as the outlines. Some repeat an outline's own
    /// closed figure so the fill lines up exactly under the stroke; Electrical is identical to its
    /// outline, and CostDatabase matches the outline's first figure.
    /// </summary>
    private static IReadOnlyDictionary<EngineeringIconKind, Geometry> BuildAccents()
    {
        return new Dictionary<EngineeringIconKind, Geometry>
        {
            [EngineeringIconKind.Home] = G("M 4.4,10.9 L 12,4.3 19.6,10.9 19.6,19.6 L 4.4,19.6 Z"),
            [EngineeringIconKind.ImportBoq] = G("M 14.3,3.7 L 19.3,8.7 L 14.3,8.7 Z"),
            [EngineeringIconKind.Mechanical] = G("M 6.9,7.8 L 11.1,7.8 L 11.1,10.1 L 6.9,10.1 Z M 12.9,11.1 L 17.1,11.1 L 17.1,13.4 L 12.9,13.4 Z"),
            [EngineeringIconKind.Electrical] = G("M 13.9,2.4 L 5.3,13.2 L 11.05,13.2 L 9.4,21.7 L 19.2,9.9 L 12.9,9.9 Z"),
            [EngineeringIconKind.Breakdown] = G("M 5.7,6.1 L 12.5,6.1 L 9.2,9.2 L 1.9,9.8 Z"),
            [EngineeringIconKind.Pricing] = G("M 12,6.1 L 15.9,13.1 L 12,20.1 L 8.1,13.1 Z"),
            [EngineeringIconKind.Rfq] = G("M 3.7,14.5 L 20.3,14.5 L 18.45,18.85 L 5.55,18.85 Z"),
            [EngineeringIconKind.ExportPackage] = G("M 16.7,8.6 L 20,8.6 L 20,20.4 L 4,20.4 L 4,8.6 L 7.3,8.6 L 9.5,4.8 L 14.5,4.8 Z"),
            [EngineeringIconKind.CostDatabase] = G("M 4.5,7 A 7.5,2.7 0 0 1 19.5,7 L 19.5,17 A 7.5,2.7 0 0 1 4.5,17 Z"),
            [EngineeringIconKind.Review] = G("M 9.2,11.9 L 10.9,13.6 L 14.8,9.8 C 13.8,8.9 12.95,8.4 12.0,8.4 C 11.1,8.4 10.3,8.9 9.2,10.0 Z"),
            [EngineeringIconKind.Warning] = G("M 10.95,6.1 L 13.05,6.1 L 13.35,13.0 L 10.65,13.0 Z M 10.65,15.4 L 13.35,15.4 L 13.35,18.1 L 10.65,18.1 Z")
        };
    }

    /// <summary>
    /// Parses path markup and freezes the result when possible. A frozen geometry is immutable and
    /// can be shared by every icon instance, which is why OnRender clones it before setting a
    /// transform.
    /// </summary>
    private static Geometry G(string data)
    {
        var geometry = Geometry.Parse(data);

        if (geometry.CanFreeze)
        {
            geometry.Freeze();
        }

        return geometry;
    }
}
