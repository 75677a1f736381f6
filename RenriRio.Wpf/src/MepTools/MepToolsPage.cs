/*
 * Builds an exchange-rate panel that shows up to four USD reference rates as clickable tiles next
 * to a spinning 3D dollar-sign emblem. ToolFxBoard lays out a fixed brand column and the tile
 * columns. Render creates each tile the first time its position is used, then refreshes its text,
 * flag, status and tooltip on every call, and a click passes the tile's currency code to the open
 * callback. The emblem spins and the online dots pulse only while the ambient layer reports
 * motion; this is rechecked when that layer raises MotionStateChanged and after each Render.
 * ToolFxDollarEmblem builds its meshes once, by sampling Bezier curves into a path and pushing an
 * eight-sided cross-section along it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using RenriRio.Infrastructure.Tools;

namespace RenriRio.Wpf.MepTools;

internal sealed class ToolFxBoard : Border
{
    private readonly Grid _layout = new();
    private readonly ToolFxAmbientLayer _ambient = new();
    private readonly ToolFxDollarEmblem _emblem = new();
    /// <summary>
    /// Keyed by the same position strings as _tiles, so a tile and its dot are always added
    /// together.
    /// </summary>
    private readonly Dictionary<string, Ellipse> _statusDots = new();
    /// <summary>
    /// Keyed by tile position ("0" to "3"), not by currency, so a tile's widgets are reused when a
    /// different currency lands in that slot.
    /// </summary>
    private readonly Dictionary<string, (Button Button, TextBlock Value, TextBlock Label, TextBlock Status, CurrencyFlagMark Flag)> _tiles = new();
    /// <summary>
    /// Last RetrievedUtc shown for each currency code, used to fade a value in only when newer data
    /// arrives.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _displayed = new();
    internal ToolFxBoard(bool ar, Action<string> open, bool staticPresentation = false)
    {
        _ar = ar;
        _staticPresentation = staticPresentation;
        _open = open;
        CornerRadius = new(9);
        Padding = new(12);
        Margin = new(0, 2, 12, 8);
        Background = new LinearGradientBrush(Color.FromRgb(13, 57, 102), Color.FromRgb(4, 31, 60), 15);
        BorderBrush = new SolidColorBrush(Color.FromRgb(34, 105, 166));
        BorderThickness = new(1);
        // Column 0 holds the brand, column 1 gets twice the share of the primary tile, and the
        // three star columns hold the secondary tiles; a tile at index i goes in column i + 1.
        _layout.ColumnDefinitions.Add(new() { Width = new(154) });
        _layout.ColumnDefinitions.Add(new() { Width = new(2, GridUnitType.Star) });
        for (int offsetIndex = 0; offsetIndex < 3; offsetIndex++)
            _layout.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var brand = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _emblem.Margin = new(0, 0, 0, 2);
        // In static mode a plain icon replaces the 3D emblem, so _emblem never joins the visual
        // tree and UpdateStatusMotion returns early.
        if (staticPresentation) brand.Children.Add(PremiumToolArt.Icon("currency", 46));
        else brand.Children.Add(_emblem);
        var brandTitle = ToolVisuals.Label(T("EXCHANGE RATES|أسعار الصرف"), 13, Brushes.White);
        brandTitle.FontWeight = FontWeights.SemiBold;
        brand.Children.Add(brandTitle);
        brand.Children.Add(ToolVisuals.Label(T("Daily reference · 1 USD|مرجع يومي · 1 USD"), 10, new SolidColorBrush(Color.FromRgb(166, 194, 223))));
        _layout.Children.Add(brand);
        // The ambient layer sits under the layout in the same cell, and clipping keeps its drawing
        // inside the board.
        var layers = new Grid { ClipToBounds = true };
        if (!staticPresentation) layers.Children.Add(_ambient);
        layers.Children.Add(_layout);
        Child = layers;
        _ambient.MotionStateChanged += (_, _) => UpdateStatusMotion();
        ToolTip = T("Daily reference rates, not a bank quote. Click a rate to convert.|أسعار مرجعية يومية وليست عرض بنك. اضغط على السعر للتحويل.");
    }
    internal void Render(ToolFxReference primary, IReadOnlyList<ToolFxReference> secondary)
    {
        // The primary comes first, then secondaries whose Target differs from it, capped at four;
        // primary EGP with secondaries EGP, SAR, AED, KWD, USD gives EGP, SAR, AED, KWD.
        var displayRows = new[] { primary }.Concat(secondary.Where(s => s.Target != primary.Target)).Take(4).ToArray();
        for (int index = 0; index < displayRows.Length; index++)
        {
            string key = index.ToString(); var item = displayRows[index];
            if (!_tiles.TryGetValue(key, out var tile))
            {
                // Keeps left-to-right order inside the tile whatever flow direction the parent
                // passes down.
                var grid = new Grid { FlowDirection = FlowDirection.LeftToRight };
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                var label = new TextBlock { FontSize = index == 0 ? 15 : 12, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
                var flag = new CurrencyFlagMark { Width = 22, Height = 14, Margin = new(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
                var labelPanel = new DockPanel();
                labelPanel.Children.Add(flag);
                labelPanel.Children.Add(label);
                grid.Children.Add(labelPanel);
                var value = new TextBlock { FontSize = index == 0 ? 29 : 23, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 2, 0, 2) };
                Grid.SetRow(value, 1); grid.Children.Add(value);
                var status = new TextBlock { FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(173, 200, 227)), TextTrimming = TextTrimming.CharacterEllipsis };
                var statusDot = new Ellipse { Width = 5, Height = 5, Margin = new(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Fill = new SolidColorBrush(Color.FromRgb(52, 220, 168)), Visibility = Visibility.Collapsed };
                _statusDots.Add(key, statusDot);
                var statusPanel = new DockPanel();
                statusPanel.Children.Add(statusDot);
                statusPanel.Children.Add(status);
                Grid.SetRow(statusPanel, 2); grid.Children.Add(statusPanel);
                // The button's own action does nothing; the Click handler below reads Tag, which
                // each Render resets, so a click opens whichever currency the tile shows at that
                // moment.
                var button = ToolVisuals.Button("", () => { });
                button.Content = grid;
                button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                button.Padding = new(12, 8, 12, 8);
                button.Margin = new(8, 0, 0, 0);
                button.Background = new SolidColorBrush(Color.FromArgb(80, 3, 22, 46));
                button.BorderBrush = new SolidColorBrush(Color.FromRgb(30, 108, 164));
                button.Foreground = Brushes.White;
                button.SetResourceReference(FrameworkElement.StyleProperty, "ToolAction");
                button.Click += (_, _) => { if (button.Tag is string code) _open(code); };
                Grid.SetColumn(button, index + 1); _layout.Children.Add(button);
                tile = (button, value, label, status, flag); _tiles.Add(key, tile);
            }
            var rate = item.Rate; string targetCode = item.Target; tile.Button.Tag = targetCode;
            tile.Flag.CurrencyCode = targetCode;
            // A flag is shown only for these five codes; any other code hides it.
            tile.Flag.Visibility = targetCode is "EGP" or "SAR" or "AED" or "KWD" or "USD" ? Visibility.Visible : Visibility.Collapsed;
            tile.Label.Text = targetCode == "USD" ? T("USD · local currency|USD · العملة المحلية") : $"USD / {targetCode}";
            // USD shows its code, a missing rate shows a dash, and only the primary tile adds the
            // code; a primary SAR rate reads as the Display text plus " SAR", while a secondary
            // shows just the number.
            tile.Value.Text = targetCode == "USD" ? "USD" : rate is null ? "—" : ToolCurrencyContext.Display(rate.Rate) + (index == 0 ? $" {targetCode}" : "");
            if (rate is not null && targetCode != "USD")
            {
                // True on the first display of a code and whenever its fetch time changes, so
                // repeated renders of the same data do not flash.
                if (!_displayed.TryGetValue(targetCode, out var shown) || shown != rate.RetrievedUtc)
                {
                    _displayed[targetCode] = rate.RetrievedUtc;
                    // Follows the system animation setting, fading from 0.55 to full opacity over
                    // 160 ms.
                    if (SystemParameters.ClientAreaAnimation) tile.Value.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(.55, 1, TimeSpan.FromMilliseconds(160)));
                }
            }
            // Any state other than the four listed, null included, shows as Unavailable.
            string statusText = item.State switch { "Online" => "ONLINE|متصل", "Updating" => "Updating|جارٍ التحديث", "Cached" => "CACHED|محفوظ", "Local" => "Local currency|العملة المحلية", _ => "Unavailable|غير متاح" };
            // UpdateStatusMotion reads this visibility to decide whether a dot pulses, so it has
            // to be set before the call at the end of Render.
            _statusDots[key].Visibility = item.State == "Online" ? Visibility.Visible : Visibility.Collapsed;
            tile.Status.Text = T(statusText) + (rate is not null && targetCode != "USD" ? $" · {rate.Date:yyyy-MM-dd}" : "");
            tile.Status.Foreground = item.State == "Online" ? new SolidColorBrush(Color.FromRgb(52, 220, 168)) : new SolidColorBrush(Color.FromRgb(173, 200, 227));
            // Only three-character codes make a tile clickable.
            tile.Button.IsEnabled = targetCode.Length == 3;
            tile.Button.ToolTip = T("Frankfurter daily reference · click to convert|سعر Frankfurter المرجعي اليومي · اضغط للتحويل") + (rate is null ? "" : $"\n1 USD = {rate.Rate} {targetCode}\nData: {rate.Date:yyyy-MM-dd}\nFetched: {rate.RetrievedUtc.ToLocalTime():yyyy-MM-dd HH:mm}");
            AutomationProperties.SetName(tile.Button, rate is null ? $"USD / {targetCode}" : $"1 USD = {rate.Rate} {targetCode}");
        }
        UpdateStatusMotion();
    }
    private string T(string value) => ToolCatalog.Text(value, _ar);
    private readonly bool _ar;
    private readonly bool _staticPresentation;
    private readonly Action<string> _open;
    /// <summary>
    /// Makes the emblem spin and each visible dot pulse only while ambient motion runs. A dot's Tag
    /// stores the last state applied so the loop is not restarted; a new dot's Tag is null, which
    /// never equals a bool, so it always gets its first update. Passing null to BeginAnimation
    /// removes the pulse.
    /// </summary>
    private void UpdateStatusMotion()
    {
        if (_staticPresentation) return;
        _emblem.SetMotion(_ambient.IsMotionRunning);
        foreach (var kvp in _statusDots)
        {
            bool desired = _ambient.IsMotionRunning && kvp.Value.Visibility == Visibility.Visible;
            if (object.Equals(kvp.Value.Tag, desired)) continue;
            kvp.Value.Tag = desired;
            kvp.Value.BeginAnimation(OpacityProperty, desired ? ToolFxAmbientLayer.Loop(.35, 1, 1.4, true) : null);
        }
    }
    /// <summary>
    /// Draws a faint grid of dots every 8 px in the rightmost 180 px, kept 8 px from the edges; at
    /// width 400, x runs from 220 to 384.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var faint = new SolidColorBrush(Color.FromArgb(18, 102, 180, 255)); faint.Freeze();
        for (double x = Math.Max(0, ActualWidth - 180); x < ActualWidth - 8; x += 8)
            for (double y = 8; y < ActualHeight - 8; y += 8) dc.DrawEllipse(faint, null, new(x, y), .7, .7);
    }
}

internal sealed class ToolFxDollarEmblem : Viewport3D
{
    internal double RotationAngle => _rotation.Angle;
    internal bool IsRotating { get; private set; }
    /// <summary>
    /// Worked out once from both meshes, three indices per triangle.
    /// </summary>
    internal int TriangleCount { get; }
    /// <summary>
    /// Turns about the vertical Y axis; SetMotion animates its angle.
    /// </summary>
    private readonly AxisAngleRotation3D _rotation = new(new Vector3D(0, 1, 0), 0);
    internal ToolFxDollarEmblem()
    {
        Width = 58; Height = 34;
        // Leaves clicks to the board beneath it.
        IsHitTestVisible = false;
        Focusable = false;
        // Orthographic camera at z = 5 looking toward the origin, showing 4.9 units across.
        Camera = new OrthographicCamera(new Point3D(0, 0, 5), new Vector3D(0, 0, -5),
            new Vector3D(0, 1, 0), 4.9);
        var scene = new Model3DGroup();
        scene.Children.Add(new AmbientLight(Color.FromRgb(128, 140, 133)));
        scene.Children.Add(new DirectionalLight(Color.FromRgb(222, 255, 233), new(-2, -3, -4)));
        scene.Children.Add(new DirectionalLight(Color.FromRgb(112, 175, 145), new(3, 0, 2)));

        var faceMesh = new MeshGeometry3D();
        var edgeMesh = new MeshGeometry3D();
        var points = new List<Point>();
        // Three cubic segments, each starting where the last ended, are sampled into a single
        // polyline for the S stroke.
        AddCurve(points, new(.53, .69), new(.15, 1.03), new(-.54, .97), new(-.54, .5));
        AddCurve(points, new(-.54, .5), new(-.54, .07), new(.54, .19), new(.54, -.39));
        AddCurve(points, new(.54, -.39), new(.54, -.93), new(-.17, -1.02), new(-.59, -.65));
        ExtrudeRibbon(points, .29, .2, .045, faceMesh, edgeMesh);
        // The upright bar is a straight two-point path, added to the same meshes as the S.
        ExtrudeRibbon(new[] { new Point(0, -1.18), new Point(0, 1.18) }, .105, .165, .025, faceMesh, edgeMesh);
        // Frozen only after both strokes have been added to the shared meshes.
        faceMesh.Freeze(); edgeMesh.Freeze();

        var emblem = new Model3DGroup();
        emblem.Children.Add(new GeometryModel3D(faceMesh,
            Material(Color.FromRgb(39, 192, 120), 48)));
        emblem.Children.Add(new GeometryModel3D(edgeMesh,
            Material(Color.FromRgb(15, 116, 73), 64)));
        emblem.Transform = new RotateTransform3D(_rotation, new Point3D(0, 0, 0));
        scene.Children.Add(emblem);
        Children.Add(new ModelVisual3D { Content = scene });
        TriangleCount = (faceMesh.TriangleIndices.Count + edgeMesh.TriangleIndices.Count) / 3;
        // Stops the rotation loop once the control leaves the tree.
        Unloaded += (_, _) => SetMotion(false);
    }
    internal void SetMotion(bool enabled)
    {
        // Repeating the current state does nothing, so a running loop is not restarted.
        if (enabled == IsRotating) return;
        IsRotating = enabled;
        _rotation.BeginAnimation(AxisAngleRotation3D.AngleProperty,
            enabled ? ToolFxAmbientLayer.Loop(0, 360, 6) : null);
    }
    /// <summary>
    /// A diffuse colour with a fixed specular highlight; a higher power gives a tighter highlight.
    /// </summary>
    private static MaterialGroup Material(Color color, double power)
    {
        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
        group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(136, 190, 163)), power));
        group.Freeze(); return group;
    }
    /// <summary>
    /// Samples 16 segments per curve. Every curve after the first skips t = 0 because that point
    /// equals the previous curve's end, so the three curves give 17 + 16 + 16 = 49 points.
    /// </summary>
    private static void AddCurve(List<Point> points, Point a, Point b, Point c, Point d)
    {
        for (int step = points.Count == 0 ? 0 : 1; step <= 16; step++)
        {
            double t = step / 16.0, mt = 1 - t;
            points.Add(new(mt * mt * mt * a.X + 3 * mt * mt * t * b.X + 3 * mt * t * t * c.X + t * t * t * d.X,
                mt * mt * mt * a.Y + 3 * mt * mt * t * b.Y + 3 * mt * t * t * c.Y + t * t * t * d.Y));
        }
    }
    private static void ExtrudeRibbon(IReadOnlyList<Point> points, double width, double depth, double bevel,
        MeshGeometry3D face, MeshGeometry3D edge)
    {
        var rings = new List<Point3D[]>();
        // Cross-section: a rectangle of width by twice depth with its corners cut by bevel. X lies
        // across the stroke and Y becomes the Z depth.
        Point[] units =
        [
            new((-width / 2) + bevel, depth), new(width / 2 - bevel, depth), new(width / 2, depth - bevel),
            new(width / 2, -depth + bevel), new(width / 2 - bevel, -depth), new((-width / 2) + bevel, -depth),
            new(-width / 2, -depth + bevel), new(-width / 2, depth - bevel)
        ];
        for (int i = 0; i < points.Count; i++)
        {
            // Central difference between neighbours, one-sided at each end; a two-point path uses
            // the same direction at both ends.
            var tangent = points[Math.Min(i + 1, points.Count - 1)] - points[Math.Max(0, i - 1)];
            tangent.Normalize();
            // Ring vertices are pushed sideways along this in-plane normal by each unit's X and
            // set at Z equal to its Y.
            var normal = new Vector(-tangent.Y, tangent.X);
            rings.Add(units.Select(p => new Point3D(points[i].X + normal.X * p.X,
                points[i].Y + normal.Y * p.X, p.Y)).ToArray());
        }
        // Joins each pair of neighbouring rings with eight quads. Sides 0 and 4 (front at +depth,
        // back at -depth) go to the face mesh, and the sides and bevels go to the edge mesh.
        for (int i = 0; i < rings.Count - 1; i++)
            for (int vertexIndex = 0; vertexIndex < 8; vertexIndex++)
            {
                int next = (vertexIndex + 1) % 8;
                bool broad = vertexIndex is 0 or 4;
                AddQuad(broad ? face : edge, rings[i][vertexIndex], rings[i + 1][vertexIndex],
                    rings[i + 1][next], rings[i][next]);
            }
        // Closes each end with a fan of six triangles from vertex 0; the end cap uses reversed
        // winding so its normal points outward.
        for (int vertexIndex = 1; vertexIndex < 7; vertexIndex++)
        {
            AddTriangle(edge, rings[0][0], rings[0][vertexIndex], rings[0][vertexIndex + 1]);
            AddTriangle(edge, rings[^1][0], rings[^1][vertexIndex + 1], rings[^1][vertexIndex]);
        }
    }
    private static void AddQuad(MeshGeometry3D mesh, Point3D a, Point3D b, Point3D c, Point3D d)
    {
        AddTriangle(mesh, a, b, c); AddTriangle(mesh, a, c, d);
    }
    /// <summary>
    /// Every triangle gets its own three vertices sharing one cross-product normal, so shading is
    /// flat and no vertices are shared between triangles.
    /// </summary>
    private static void AddTriangle(MeshGeometry3D mesh, Point3D a, Point3D b, Point3D c)
    {
        var normal = Vector3D.CrossProduct(b - a, c - a); normal.Normalize();
        int start = mesh.Positions.Count;
        mesh.Positions.Add(a); mesh.Positions.Add(b); mesh.Positions.Add(c);
        mesh.Normals.Add(normal); mesh.Normals.Add(normal); mesh.Normals.Add(normal);
        mesh.TriangleIndices.Add(start); mesh.TriangleIndices.Add(start + 1); mesh.TriangleIndices.Add(start + 2);
    }
}
