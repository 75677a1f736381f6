/*
 * Sizes and places a combo box drop-down so it opens below its anchor when it fits, above when
 * only that fits, and is otherwise clamped inside the topmost visual ancestor. UpdatePopupLayout
 * sets the popup surface width from measured item text and caps the scroll height by the free
 * space. It reruns on load, resize, item, font and flow changes and on opening. PlacePopup
 * converts the anchor and that ancestor to screen coordinates and passes them to the static
 * PopupPosition, which does the arithmetic. Moving, deactivating or resizing the owner window
 * closes the drop-down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RenriRio.Wpf.Controls;

/// <summary>
/// A ComboBox whose popup prefers to open downward, stays inside the
/// viewport, and scrolls internally.
/// </summary>
public sealed class MailTemplateComboBox : ComboBox
{
    /// <summary>
    /// Template parts looked up by name in OnApplyTemplate; any may be null, and layout or
    /// placement then returns early.
    /// </summary>
    Popup? _popup;
    FrameworkElement? _anchor;
    FrameworkElement? _surface;
    ScrollViewer? _scroll;
    /// <summary>
    /// The window whose events are subscribed; WatchOwner and UnwatchOwner keep this field and the
    /// subscriptions in step.
    /// </summary>
    Window? _owner;
    // Shadow envelope, viewport margin and anchor gap, in DIPs.
    const double ShadowInset = 8d, EdgeInset = 8d, Gap = 3d;

    public MailTemplateComboBox()
    {
        // Loaded can fire again after re-parenting, and WatchOwner moves the subscriptions to the
        // new window instead of adding a second set.
        Loaded += (_, _) => { WatchOwner(); UpdatePopupLayout(); };
        Unloaded += (_, _) =>
        {
            // SetCurrentValue closes the drop-down without replacing a binding on IsDropDownOpen;
            // unsubscribing removes this control's handlers from the old window.
            SetCurrentValue(IsDropDownOpenProperty, false);
            UnwatchOwner();
        };
        SizeChanged += (_, _) => UpdatePopupLayout();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _popup = GetTemplateChild("PART_Popup") as Popup;
        _anchor = GetTemplateChild("PlacementAnchor") as FrameworkElement;
        _surface = GetTemplateChild("PopupSurface") as FrameworkElement;
        _scroll = GetTemplateChild("PopupScroll") as ScrollViewer;
        // WPF consults this callback only when the popup's Placement is Custom.
        if (_popup is not null) _popup.CustomPopupPlacementCallback = PlacePopup;
        UpdatePopupLayout();
    }

    protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        UpdatePopupLayout();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only opening triggers a relayout, not closing; font and flow changes alter the measured
        // text widths.
        if ((e.Property == IsDropDownOpenProperty && (bool)e.NewValue) ||
            e.Property == FlowDirectionProperty || e.Property == FontSizeProperty ||
            e.Property == FontFamilyProperty || e.Property == FontWeightProperty)
            UpdatePopupLayout();
    }

    void WatchOwner()
    {
        var window = Window.GetWindow(this);
        // The same window, or null twice, needs no change.
        if (window == _owner) return;
        UnwatchOwner();
        _owner = window;
        if (_owner is null) return;
        // A custom-placed popup does not follow its window, so close it when
        // the window moves, loses activation, or resizes.
        _owner.LocationChanged += OwnerMoved;
        _owner.SizeChanged += OwnerResized;
        _owner.Deactivated += OwnerMoved;
    }

    void UnwatchOwner()
    {
        if (_owner is null) return;
        _owner.LocationChanged -= OwnerMoved;
        _owner.SizeChanged -= OwnerResized;
        _owner.Deactivated -= OwnerMoved;
        _owner = null;
    }

    void OwnerMoved(object? sender, EventArgs e) => SetCurrentValue(IsDropDownOpenProperty, false);

    void OwnerResized(object sender, SizeChangedEventArgs e)
    {
        SetCurrentValue(IsDropDownOpenProperty, false);
        UpdatePopupLayout();
    }

    // The topmost FrameworkElement ancestor bounds the popup.
    FrameworkElement Viewport()
    {
        FrameworkElement viewport = this;
        // Keeps the last FrameworkElement met on the way up; if no ancestor is one, the control
        // itself is the viewport.
        for (var p = VisualTreeHelper.GetParent(this); p is not null; p = VisualTreeHelper.GetParent(p))
            if (p is FrameworkElement fe) viewport = fe;
        return viewport;
    }

    void UpdatePopupLayout()
    {
        // Before the template parts exist or before the first layout (ActualWidth 0) there is
        // nothing to size; a later trigger redoes it.
        if (_surface is null || _scroll is null || _anchor is null || ActualWidth <= 0) return;
        var viewport = Viewport();
        // The floor of 1 keeps the width positive when the viewport is narrower than both edge
        // insets.
        var available = Math.Max(1, viewport.ActualWidth - EdgeInset * 2);
        // FormattedText measures each item's text width without a layout pass.
        double widest = 0;
        var scale = VisualTreeHelper.GetDpi(this);
        foreach (var item in Items)
        {
            // A null item measures as empty text.
            var text = item?.ToString() ?? "";
            var formatted = new FormattedText(
                text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize,
                Foreground ?? Brushes.Black, scale.PixelsPerDip);
            widest = Math.Max(widest, formatted.WidthIncludingTrailingWhitespace);
        }
        // Width is the larger of the box width plus 16 and the widest text plus 72, capped by
        // available; e.g. box 200, widest 180, viewport 500: min(484, max(216, 252)) = 252.
        _surface.Width = Math.Min(available, Math.Max(ActualWidth + 16, widest + 72));
        // Anchor bounds in viewport coordinates, used to measure free space above and below.
        var anchorTopLeft = _anchor.TransformToAncestor(viewport).TransformBounds(new Rect(_anchor.RenderSize));
        var spaceBelow = viewport.ActualHeight - EdgeInset - anchorTopLeft.Bottom - Gap;
        var spaceAbove = anchorTopLeft.Top - EdgeInset - Gap;
        // The larger side is used because PopupPosition may open either way; e.g. below 300, above
        // 100, MaxDropDownHeight 360: min(360, 300 − 26) = 274.
        _scroll.MaxHeight = Math.Max(1, Math.Min(MaxDropDownHeight, Math.Max(spaceBelow, spaceAbove) - 16 - 10));
    }

    CustomPopupPlacement[] PlacePopup(Size popupSize, Size targetSize, Point offset)
    {
        if (_anchor is null) return [];
        var viewport = Viewport();
        var target = _anchor.PointToScreen(new Point(0, 0));
        var screenA = viewport.PointToScreen(new Point(0, 0));
        var screenB = viewport.PointToScreen(new Point(viewport.ActualWidth, viewport.ActualHeight));
        // Taking min and max of both corners keeps the rectangle valid when a right-to-left
        // transform swaps the X order of the corners.
        var boundary = new Rect(new Point(Math.Min(screenA.X, screenB.X), Math.Min(screenA.Y, screenB.Y)),
                                new Point(Math.Max(screenA.X, screenB.X), Math.Max(screenA.Y, screenB.Y)));
        // Only the horizontal DPI scale is used, for both axes.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var position = PopupPosition(boundary, new Rect(target, targetSize), popupSize, FlowDirection == FlowDirection.RightToLeft, scale);
        return [new CustomPopupPlacement(
            // The callback works in device pixels, relative to the anchor.
            new Point(position.X - target.X, position.Y - target.Y),
            PopupPrimaryAxis.None)];
    }

    /// <summary>
    /// Works in screen device pixels and scales the DIP insets by scale. Below is preferred, then
    /// above, then a clamp. Example at scale 1, viewport top 0 and bottom 1000, target top 870 and
    /// bottom 900, popup 300 high: below = 895 exceeds maxY = 692, and above = 870 − 3 + 8 − 300 =
    /// 575 ≥ 8, so y = 575.
    /// </summary>
    internal static Point PopupPosition(Rect viewport, Rect target, Size popup, bool rtl, double scale)
    {
        var inset = ShadowInset * scale;
        var minX = viewport.Left + inset;
        var minY = viewport.Top + inset;
        // Flooring at the minimum pins a popup larger than the viewport to the top-left inset.
        var maxX = Math.Max(minX, viewport.Right - inset - popup.Width);
        var maxY = Math.Max(minY, viewport.Bottom - inset - popup.Height);
        // Right-to-left aligns the popup's right edge with the anchor's right edge; left-to-right
        // aligns left edges. Each is shifted outward by the shadow inset.
        var x = rtl ? target.Right - popup.Width + ShadowInset * scale : target.Left - ShadowInset * scale;
        var below = target.Bottom + Gap * scale - ShadowInset * scale;
        var above = target.Top - Gap * scale + ShadowInset * scale - popup.Height;
        var y = below <= maxY ? below : above >= minY ? above : Math.Clamp(below, minY, maxY);
        return new Point(Math.Clamp(x, minX, maxX), Math.Clamp(y, minY, maxY));
    }
}
