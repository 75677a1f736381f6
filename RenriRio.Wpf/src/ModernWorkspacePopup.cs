using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenriRio.Wpf;

/// <summary>
/// A modal workspace panel drawn over its owner window (in the window's adorner layer): a veil, and
/// a card with a title, a subtitle, a close button and the given content. It opens when it is
/// constructed and stays until Close.
/// </summary>
public sealed class ModernWorkspacePopup : Grid
{
    private static readonly List<ModernWorkspacePopup> OpenPopups = [];
    private readonly Window _owner;
    private readonly double _width;
    private readonly double _height;
    private AdornerLayer? _layer;
    private Host? _host;

    public Border Card { get; }

    /// <summary>Asked before a committing close; false keeps the popup open.</summary>
    public Func<bool>? CanClose { get; set; }

    public event Action? Closed;

    public ModernWorkspacePopup(Window owner, string title, string subtitle, UIElement content, bool arabic, double width, double height)
    {
        _owner = owner;
        _width = width;
        _height = height;
        FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Background = new SolidColorBrush(Color.FromArgb(110, 8, 24, 48));
        var close = new Button { Content = "×", FontSize = 20, Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Top, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
        close.Click += (_, _) => Close(true);
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(8, 43, 88)) });
        if (subtitle.Length > 0)
            heading.Children.Add(new TextBlock { Text = subtitle, FontSize = 12, Margin = new Thickness(0, 3, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(43, 93, 140)), TextWrapping = TextWrapping.Wrap });
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(heading);
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        layout.Children.Add(header);
        SetRow((UIElement)content, 1);
        layout.Children.Add(content);
        Card = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(202, 212, 223)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(22, 18, 22, 18),
            Child = layout
        };
        SetFullScreen(false);
        Children.Add(Card);
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Close(true);
            e.Handled = true;
        };
        Show();
    }

    public static bool IsOpen(Window owner) => OpenPopups.Any(popup => ReferenceEquals(popup._owner, owner));

    /// <summary>Fades the element in while it slides up 8 pixels.</summary>
    public static void AnimateIn(FrameworkElement element)
    {
        var shift = new TranslateTransform(0, 8);
        element.RenderTransform = shift;
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(210)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    public void SetFullScreen(bool full)
    {
        Card.Margin = new Thickness(full ? 8 : 20);
        Card.Width = full ? double.NaN : _width;
        Card.Height = full ? double.NaN : _height;
        Card.MaxWidth = Card.MaxHeight = double.PositiveInfinity;
        Card.HorizontalAlignment = full ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
        Card.VerticalAlignment = full ? VerticalAlignment.Stretch : VerticalAlignment.Center;
        SizeChanged -= FitCard;
        if (!full) SizeChanged += FitCard;
    }

    /// <summary>
    /// Closes the popup. A committing close first asks CanClose and stays open when it refuses.
    /// Returns whether the popup is closed.
    /// </summary>
    public bool Close(bool commitEdit = true)
    {
        if (_host is null) return true;
        if (commitEdit && CanClose?.Invoke() == false) return false;
        _layer?.Remove(_host);
        _host = null;
        OpenPopups.Remove(this);
        Closed?.Invoke();
        return true;
    }

    private void FitCard(object sender, SizeChangedEventArgs e)
    {
        Card.MaxWidth = Math.Max(1, e.NewSize.Width - 40);
        Card.MaxHeight = Math.Max(1, e.NewSize.Height - 40);
    }

    private void Show()
    {
        if (_owner.Content is not UIElement root || AdornerLayer.GetAdornerLayer(root) is not { } layer)
            throw new InvalidOperationException("The owner window has no adorner layer to host the workspace popup.");
        _layer = layer;
        _host = new Host(root, this);
        layer.Add(_host);
        OpenPopups.Add(this);
        AnimateIn(Card);
        Dispatcher.BeginInvoke(() => Card.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
    }

    /// <summary>Places the popup over the whole adorned window content.</summary>
    private sealed class Host : Adorner
    {
        private readonly ModernWorkspacePopup _popup;

        public Host(UIElement adorned, ModernWorkspacePopup popup) : base(adorned)
        {
            _popup = popup;
            AddVisualChild(popup);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _popup;

        protected override Size MeasureOverride(Size constraint)
        {
            _popup.Measure(AdornedElement.RenderSize);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _popup.Arrange(new Rect(AdornedElement.RenderSize));
            return finalSize;
        }
    }
}
