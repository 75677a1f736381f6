/*
 * Shows imported file rows as up to five fanned, paper-like cards on a canvas, with hint text when
 * empty and a count of rows left out. Binding a collection to SourceFiles subscribes to its change
 * events, and every change, the Loaded event and a language switch all lead to RefreshDocuments,
 * with queued refreshes coalesced into one background dispatcher pass. A refresh rebuilds the
 * cards only when the key of the visible set has changed: it drops stale cards, reuses matching
 * ones found by their Tag and lays all of them out again. Hover and drag state work apart from the
 * cards, lifting LiftTransform vertically.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class ProjectSourceTray : UserControl
{
    /// <summary>
    /// Defaults to null; the change callback moves the collection subscription from the old value
    /// to the new one.
    /// </summary>
    public static readonly DependencyProperty SourceFilesProperty =
        DependencyProperty.Register(nameof(SourceFiles), typeof(IEnumerable), typeof(ProjectSourceTray),
            new PropertyMetadata(null, SourceFilesChanged));

    private bool _arabic;
    private bool _hover;
    private bool _dragActive;
    /// <summary>
    /// Set while a refresh is waiting on the dispatcher, so further requests add nothing.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Joined keys of the cards last laid out; a refresh that produces the same string skips the
    /// card rebuild.
    /// </summary>
    private string _compositionKey = "";
    private const int MaxDocuments = 5;

    public ProjectSourceTray()
    {
        InitializeComponent();
        // Named elements exist by now, so the first refresh can fill the tray even if SourceFiles
        // was set earlier.
        Loaded += (_, _) => RefreshDocuments();
    }

    public IEnumerable? SourceFiles
    {
        get => (IEnumerable?)GetValue(SourceFilesProperty);
        set => SetValue(SourceFilesProperty, value);
    }

    private static void SourceFilesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var tray = (ProjectSourceTray)sender;
        // The old collection is unhooked first so a replaced collection stops triggering
        // refreshes; the event manager holds handlers weakly.
        if (args.OldValue is INotifyCollectionChanged oldCollection)
            CollectionChangedEventManager.RemoveHandler(oldCollection, tray.CollectionChanged);
        if (args.NewValue is INotifyCollectionChanged newCollection)
            CollectionChangedEventManager.AddHandler(newCollection, tray.CollectionChanged);
        tray.QueueRefresh();
    }

    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        QueueRefresh();
    }

    private void QueueRefresh()
    {
        // Many collection changes in one dispatcher turn yield a single refresh; the flag is
        // cleared before refreshing so changes raised during the refresh queue another.
        if (_refreshQueued) return;
        _refreshQueued = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            _refreshQueued = false;
            RefreshDocuments();
        });
    }

    public void ApplyLanguage(bool arabic)
    {
        _arabic = arabic;
        // The language flag is also part of each card key, so switching language rebuilds every
        // card, whose labels and flow direction are fixed at creation.
        HintTitle.Text = arabic ? "ضع ملفات المشروع هنا" : "Drop project package here";
        HintSubtitle.Text = arabic ? "مجلد أو ملف Excel" : "Folder or Excel workbook";
        RefreshDocuments();
    }

    private void RefreshDocuments()
    {
        if (DocumentsCanvas is null) return;
        var rows = SourceFiles?.OfType<ImportedFileRow>().ToArray() ?? [];
        // Puts the first row of each discipline ahead of the rest, then removes repeats;
        // disciplines E,E,E,M,M,X give E1,M1,X1,E2,E3, so every discipline shows before a second
        // file of any one.
        var visibleRows = rows
            .GroupBy(row => row.Discipline)
            .Select(group => group.First())
            .Concat(rows)
            .Distinct()
            .Take(MaxDocuments)
            .ToArray();

        string Key(ImportedFileRow row)
            => row.SessionKey + "|" + row.RelativePath + "|" + row.Discipline + "|" + _arabic;

        var compositionKey = string.Join("|", visibleRows.Select(Key));
        // These texts depend on the total row count, not just the visible cards, so they update
        // even when the card set is unchanged; eight rows with five shown give "+3 more files in
        // the table".
        EmptyHint.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        MoreFilesText.Text = rows.Length > visibleRows.Length
            ? _arabic
                ? $"+{(rows.Length - visibleRows.Length):N0} ملف آخر في الجدول"
                : $"+{(rows.Length - visibleRows.Length):N0} more files in the table"
            : "";
        MoreFilesText.FlowDirection = _arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // In English with exactly two rows both "Mixed MEP", a single image replaces the canvas;
        // the cards are still built underneath, only hidden.
        var bothDefaultMepOutputs = !_arabic && rows.Length == 2 && rows.All(row => row.Discipline == "Mixed MEP");
        MixedPairImage.Visibility = bothDefaultMepOutputs ? Visibility.Visible : Visibility.Collapsed;
        EmptyTrayImage.Visibility = bothDefaultMepOutputs ? Visibility.Collapsed : Visibility.Visible;
        DocumentsCanvas.Visibility = bothDefaultMepOutputs ? Visibility.Collapsed : Visibility.Visible;

        // Leaving here keeps existing cards untouched, so entrance animations do not replay.
        if (compositionKey == _compositionKey)
        {
            return;
        }

        _compositionKey = compositionKey;
        // Each card's Tag holds the key it was built for, which is how cards are matched for
        // reuse.
        var existingCards = DocumentsCanvas.Children.OfType<Grid>()
            .ToDictionary(card => (string)card.Tag);
        var desired = visibleRows.Select(Key).ToHashSet(StringComparer.Ordinal);

        // Snapshotted with ToArray before removing, since the loop source is not the Children
        // collection itself.
        foreach (var stale in existingCards.Where(pair => !desired.Contains(pair.Key)).ToArray())
            DocumentsCanvas.Children.Remove(stale.Value);

        var step = 134;
        // Centres the fan around x = 355: for five cards startX is (710 - 4*134)/2 = 87, giving
        // lefts 87, 221, 355, 489 and 623.
        var startX = (710 - (visibleRows.Length - 1) * step) / 2.0;
        for (var index = 0; index < visibleRows.Length; index++)
        {
            // Offsets run symmetric about zero, e.g. -2..2 for five cards, so outer cards sit 18
            // px lower and tilt up to 5.2 degrees.
            var offset = index - (visibleRows.Length - 1) / 2.0;
            var row = visibleRows[index];
            var key = Key(row);
            var isNew = !existingCards.TryGetValue(key, out var card);
            card ??= CreateDocument(row);
            card.Tag = key;
            Canvas.SetLeft(card, startX + index * step);
            Canvas.SetTop(card, 12 + Math.Abs(offset) * 9);
            card.RenderTransformOrigin = new Point(0.5, 1);
            // Reused cards keep their group; the code below relies on the rotation at index 0 and
            // the translation at index 1.
            if (card.RenderTransform is not TransformGroup transformGroup)
            {
                transformGroup = new TransformGroup();
                transformGroup.Children.Add(new RotateTransform());
                transformGroup.Children.Add(new TranslateTransform());
                card.RenderTransform = transformGroup;
            }

            ((RotateTransform)transformGroup.Children[0]).Angle = offset * 2.6;
            var cardTransform = (TranslateTransform)transformGroup.Children[1];
            if (isNew) DocumentsCanvas.Children.Add(card);
            // Higher index draws on top, so each card overlaps the one to its left.
            Panel.SetZIndex(card, index);
            // New cards slide up 12 px and fade in over 220 ms, staggered 50 ms per position; with
            // system animation off they appear at once at full opacity.
            if (isNew && MotionEnabled)
            {
                card.Opacity = 0;
                var delay = TimeSpan.FromMilliseconds(index * 50);
                cardTransform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(220))
                    {
                        BeginTime = delay,
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    });
                card.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { BeginTime = delay });
            }
        }
    }

    /// <summary>
    /// Builds a card: a tilted back sheet, then a shadowed paper holding an icon, a "BOQ" tag, the
    /// discipline label and four ruled lines.
    /// </summary>
    private Grid CreateDocument(ImportedFileRow row)
    {
        var grid = new Grid { Width = 150, Height = 166, ToolTip = row.RelativePath };
        grid.Children.Add(new Border
        {
            Margin = new Thickness(5, -5, -4, 5),
            CornerRadius = new CornerRadius(4),
            Background = Brushes.White,
            BorderBrush = ColorBrush("#D9E4F0"),
            BorderThickness = new Thickness(1),
            RenderTransform = new RotateTransform(1.8, 75, 160)
        });
        var paper = new Border
        {
            CornerRadius = new CornerRadius(5),
            Background = (Brush)FindResource("PaperMaterial"),
            BorderBrush = ColorBrush("#C3D3E6"),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(43, 72, 110),
                BlurRadius = 14,
                ShadowDepth = 5,
                Opacity = .18
            }
        };
        grid.Children.Add(paper);
        var inner = new Grid
        {
            Margin = new Thickness(13, 13, 13, 12),
            FlowDirection = _arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight
        };
        paper.Child = inner;
        var icon = new Border
        {
            Width = 27,
            Height = 30,
            CornerRadius = new CornerRadius(3),
            Background = ColorBrush(row.Discipline.Contains("Electrical", StringComparison.OrdinalIgnoreCase) ? "#246FE1" : "#218368"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = "X",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        inner.Children.Add(icon);
        inner.Children.Add(new TextBlock
        {
            Text = "BOQ",
            FontSize = 9,
            Foreground = ColorBrush("#7D92AD"),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 0, 0)
        });
        // Exact, case-sensitive matches; any other discipline gets the generic workbook label.
        var label = row.Discipline switch
        {
            "Mechanical" => _arabic ? "مقايسة\nميكانيكية" : "Mechanical\nBOQ",
            "Electrical" => _arabic ? "مقايسة\nكهربائية" : "Electrical\nBOQ",
            "Mixed MEP" => _arabic ? "مقايسة\nأعمال MEP" : "MEP\nWorkbook",
            _ => _arabic ? "ملف مقايسة\nالمشروع" : "Project\nWorkbook"
        };
        inner.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 14,
            LineHeight = 19,
            FontWeight = FontWeights.SemiBold,
            Foreground = ColorBrush("#193A65"),
            Margin = new Thickness(0, 40, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        });
        var rows = new Grid
        {
            Height = 37,
            VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = .75
        };
        for (var index = 0; index < 4; index++)
        {
            rows.Children.Add(new Rectangle
            {
                Height = 2,
                Fill = ColorBrush(index == 0 ? "#C3D6EE" : "#E0E8F1"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, index * 9, index == 3 ? 25 : 0, 0),
                RadiusX = 1,
                RadiusY = 1
            });
        }
        inner.Children.Add(rows);
        return grid;
    }

    private static SolidColorBrush ColorBrush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Read on every use, so a change to the system setting applies to the next animation.
    /// </summary>
    private static bool MotionEnabled => SystemParameters.ClientAreaAnimation;

    private static DoubleAnimation MotionAnimation(double value, TimeSpan duration)
        => new(value, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

    public void SetHover(bool hover)
    {
        if (_hover == hover) return;
        _hover = hover;
        AnimateState();
    }

    public void SetDragActive(bool active)
    {
        if (_dragActive == active) return;
        _dragActive = active;
        AnimateState();
    }

    /// <summary>
    /// Unlike SetDragActive, always re-runs the animation, settling to the hover lift or rest even
    /// when drag was already off.
    /// </summary>
    public void Settle()
    {
        _dragActive = false;
        AnimateState();
    }

    private void AnimateState()
    {
        // Drag lift (-7) wins over hover (-2) over rest (0); with motion off the duration is zero,
        // so the offset jumps straight to its target.
        var duration = TimeSpan.FromMilliseconds(MotionEnabled ? _dragActive ? 190 : 160 : 0);
        LiftTransform.BeginAnimation(TranslateTransform.YProperty,
            MotionAnimation(_dragActive ? -7 : _hover ? -2 : 0, duration));
    }
}
