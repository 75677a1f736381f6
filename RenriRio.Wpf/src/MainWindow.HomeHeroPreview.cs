/*
 * Builds and maintains the Home page hero: a layered backdrop behind the whole application grid, a
 * scaled motion preview, blueprint drawing layers, and the hero copy moved onto an absolutely
 * positioned canvas. InitializeHomeHeroPreview builds these layers once and wires size, window and
 * DPI events to UpdateHomeHeroPreviewLayout, RefreshHomeHeroPreview and
 * UpdateStaticEngineeringCaches. The layout pass derives every position and size from the
 * backdrop's actual size and mirrors them for Arabic. ApplyHomeHeroPreviewChrome overrides shell
 * properties while Home is active and records each prior value, so leaving Home replays the
 * restorers in reverse. RefreshHomeHeroPreview decides whether the motion preview runs and then
 * re-syncs the layout.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using RenriRio.Core.Diagnostics;
using RenriRio.Wpf.Controls;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    private void InitializeHomeHeroPreview()
    {
        // Runs at most once: the native preview field doubles as the "already built" flag, and the
        // later layout and chrome methods also check it before using the layers.
        if (_nativeHomePreview is not null) return;

        // The grid's own background is moved onto a non-interactive full-span layer, and the grid
        // then goes transparent, so the Home backdrop can be stacked between that original art and
        // the page content.
        var staticEngineering = new System.Windows.Controls.Border
        {
            Background = ApplicationLayout.Background,
            IsHitTestVisible = false
        };
        _homeWorkspaceArt = staticEngineering;
        ApplicationLayout.Background = Brushes.Transparent;
        // Spans every column defined at this point, so the layer covers the whole grid rather than
        // only its first column.
        Grid.SetColumnSpan(staticEngineering, ApplicationLayout.ColumnDefinitions.Count);
        // Z-index -2 keeps this art under the media backdrop, which is inserted later at -1; both
        // go in at child index 0, but z-index, not child order, decides what is drawn on top.
        Panel.SetZIndex(staticEngineering, -2);
        ApplicationLayout.Children.Insert(0, staticEngineering);
        // Layers in this list get bitmap caches sized by UpdateStaticEngineeringCaches.
        _staticEngineeringLayers.Add(staticEngineering);

        _nativeHomePreview = new HomeHeroMotionPreview();
        InitializeNativeHomeBackgroundIntegration();
        var previewOverlay = new Canvas { ClipToBounds = false, FlowDirection = FlowDirection.LeftToRight };
        _homePreviewOverlay = previewOverlay;

        // Remove the legacy copy card chrome; the headline copy moves onto
        // the preview overlay instead.
        HomeHeroCopyCard.Child = null;
        // Margin, alignment and transform are reset because the copy's position now comes only
        // from Canvas.SetLeft/SetTop in the layout pass.
        HomeHeroCopy.Margin = new Thickness(0);
        HomeHeroCopy.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        HomeHeroTitle.Effect = null;
        HomeHeroDescription.Effect = null;
        HomeHeroCopy.RenderTransform = Transform.Identity;
        HomeStartEstimateButton.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = Color.FromRgb(15, 83, 177),
            BlurRadius = 20,
            ShadowDepth = 8,
            Opacity = 0.18
        };
        // A WPF element can have only one parent, so this add needs HomeHeroCopy to be detached
        // from any earlier container; otherwise WPF throws.
        previewOverlay.Children.Add(HomeHeroCopy);

        // The backdrop's children stack bottom to top as: blueprint paper (inserted at index 0
        // below), the media canvas, the copy veil, and the masked blueprint extension.
        var mediaBackdrop = new Grid
        {
            ClipToBounds = true,
            IsHitTestVisible = false,
            Background = PreviewBrush("#F0F9FD")
        };
        var mediaCanvas = new Canvas { ClipToBounds = true };
        // The Viewbox scales the native preview uniformly to whatever Width and Height the layout
        // pass assigns, which is always a 16:9 box.
        _homeMediaViewport = new Viewbox
        {
            Child = _nativeHomePreview,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        mediaCanvas.Children.Add(_homeMediaViewport);
        mediaBackdrop.Children.Add(mediaCanvas);
        _homeCopyVeil = new System.Windows.Controls.Border { IsHitTestVisible = false };
        mediaBackdrop.Children.Add(_homeCopyVeil);

        // The resource brush is cloned so that removing a drawing child and setting the viewport
        // change only this copy; the Count check stops RemoveAt from throwing on an empty group.
        var blueprintBrush = ((DrawingBrush)FindResource("FuturisticShopDrawingBrush")).Clone();
        if (blueprintBrush.Drawing is DrawingGroup blueprintDrawing && blueprintDrawing.Children.Count > 0)
        {
            blueprintDrawing.Children.RemoveAt(0);
        }
        blueprintBrush.Viewport = new Rect(0, 0, 960, 694);
        // Freezing lets the same brush back both the paper and the detail border; a frozen brush
        // can no longer be modified, so any later change needs a new clone.
        blueprintBrush.Freeze();
        var blueprintPaper = new System.Windows.Controls.Border
        {
            Background = blueprintBrush,
            IsHitTestVisible = false,
            Opacity = 0.26
        };
        mediaBackdrop.Children.Insert(0, blueprintPaper);
        _staticEngineeringLayers.Add(blueprintPaper);
        // The detail layer reuses the blueprint brush at higher opacity. It is wrapped in an outer
        // border so that two opacity masks combine: the outer one follows the copy veil and the
        // inner one is radial.
        _homeBlueprintDetail = new System.Windows.Controls.Border
        {
            Background = blueprintBrush,
            IsHitTestVisible = false,
            Opacity = 0.9
        };
        _homeBlueprintExtension = new System.Windows.Controls.Border
        {
            Child = _homeBlueprintDetail,
            IsHitTestVisible = false
        };
        _staticEngineeringLayers.Add(_homeBlueprintDetail);
        mediaBackdrop.Children.Add(_homeBlueprintExtension);

        Grid.SetColumnSpan(mediaBackdrop, ApplicationLayout.ColumnDefinitions.Count);
        // At -1 the backdrop sits above the static art at -2 and below content at the default
        // z-index 0.
        Panel.SetZIndex(mediaBackdrop, -1);
        ApplicationLayout.Children.Insert(0, mediaBackdrop);
        _homePreviewBackdrop = mediaBackdrop;
        // The composition is fixed to LeftToRight so canvas coordinates never mirror on their own;
        // Arabic mirroring is computed explicitly in UpdateHomeHeroPreviewLayout.
        var composition = new Grid
        {
            FlowDirection = FlowDirection.LeftToRight
        };
        composition.Children.Add(previewOverlay);
        _homePreviewComposition = composition;
        HomeTab.Content = composition;
        // Any size change of the backdrop or overlay, or the overlay's first load, triggers a full
        // layout recomputation, because every offset is derived from these actual sizes.
        _homePreviewBackdrop.SizeChanged += (_, _) => UpdateHomeHeroPreviewLayout();
        previewOverlay.SizeChanged += (_, _) => UpdateHomeHeroPreviewLayout();
        previewOverlay.Loaded += (_, _) => UpdateHomeHeroPreviewLayout();
        // Visibility changes alone do not always move the tab-content host, so
        // active-page refresh also follows native window activation/state.
        StateChanged += (_, _) => RefreshHomeHeroPreview();
        IsVisibleChanged += (_, _) => RefreshHomeHeroPreview();
        Activated += (_, _) => RefreshHomeHeroPreview();
        Deactivated += (_, _) => RefreshHomeHeroPreview();
        Closed += (_, _) =>
        {
            // On close the native background is released before the preview is disposed.
            ReleaseNativeHomeBackground();
            _nativeHomePreview.Dispose();
        };
        // Keep bitmap caches in window/device pixels. A 1920x1200 surface alone
        // is 9.2 MB per cache; at the default 125% scale that becomes 14.4 MB.
        DpiChanged += (_, _) =>
        {
            // Cache resolution depends on the DPI scale, so existing caches must be rebuilt at the
            // new scale.
            UpdateStaticEngineeringCaches();
            RefreshNativeHomeBackground(true);
        };
        foreach (var cachedLayer in _staticEngineeringLayers)
        {
            // Whether a layer may be cached depends on its pixel size, so each resize re-evaluates
            // the cache for all layers.
            cachedLayer.SizeChanged += (_, _) => UpdateStaticEngineeringCaches();
        }
        // Layers usually have zero size at this point, so they stay uncached until their first
        // SizeChanged arrives.
        UpdateStaticEngineeringCaches();
        // Home is treated as the starting page, so its chrome is applied right away.
        ApplyHomeHeroPreviewChrome(active: true);
    }

    /// <summary>
    /// Gives each static layer a bitmap cache rendered at device pixels, or none when the layer is
    /// empty or either side would exceed 2048 device pixels. Example: a 1600-wide layer at 125% is
    /// 2000 px and is cached at 1.25; at 150% it is 2400 px and its cache is removed. An existing
    /// cache at the same scale is kept, which avoids reallocating on every resize.
    /// </summary>
    private void UpdateStaticEngineeringCaches()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        // The larger axis scale is used so that neither axis is rendered below device resolution.
        var renderScale = Math.Max(dpi.DpiScaleX, dpi.DpiScaleY);
        foreach (var layer in _staticEngineeringLayers)
        {
            if (layer.ActualWidth <= 0 || layer.ActualHeight <= 0
                || Math.Ceiling(layer.ActualWidth * renderScale) > 2048
                || Math.Ceiling(layer.ActualHeight * renderScale) > 2048)
            {
                layer.CacheMode = null;
            }
            else if (layer.CacheMode is not BitmapCache cache || cache.RenderAtScale != renderScale)
            {
                layer.CacheMode = new BitmapCache(renderScale)
                {
                    SnapsToDevicePixels = true
                };
            }
        }
    }

    private void UpdateHomeHeroPreviewLayout()
    {
        // TransformToAncestor further down throws when the overlay is not a descendant of
        // ApplicationLayout, so this guard also keeps the layout pass from running while Home
        // chrome is inactive or before the layers exist.
        if (_homePreviewBackdrop is null || _homePreviewOverlay is null
            || !_homeChromeActive
            || !ApplicationLayout.IsAncestorOf(_homePreviewOverlay))
        {
            return;
        }

        var canvasWidth = _homePreviewBackdrop.ActualWidth;
        var canvasHeight = _homePreviewBackdrop.ActualHeight;
        if (canvasWidth <= 0 || canvasHeight <= 0)
        {
            return;
        }

        // Arabic is a true mirror of the English hero: it is contained by the
        // window and header instead of using the generated image as a bitmap.
        if (_homeCopyLayoutArabic != IsArabic)
        {
            // On a language switch the current pass still runs, and a second pass is queued at
            // Background priority. That second pass repeats the layout with measurements taken
            // after the new flow directions have settled, but only if the overlay is still loaded
            // and the window is visible.
            _homeCopyLayoutArabic = IsArabic;
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    if (_homePreviewOverlay?.IsLoaded == true && IsVisible)
                    {
                        UpdateHomeHeroPreviewLayout();
                    }
                }));
        }
        // The base scale compares the canvas with a 1672x940 reference, clamped to 0.78–1.35.
        // Example: 2000x900 gives min(1.196, 0.957) = 0.957.
        var copyScale = Math.Clamp(Math.Min(canvasWidth / 1672, canvasHeight / 940), 0.78, 1.35);
        // The copy may take at most 47% of the canvas width. Example: at 1280 wide, 720×0.78 =
        // 561.6 is less than 601.6, so the width is 561.6.
        var copyWidth = Math.Min(720 * copyScale, canvasWidth * 0.47);
        // When the width cap applies, the scale shrinks to match it, even below the 0.78 floor.
        // Example: at 1000 wide the width is 470 and the scale becomes 470/680 ≈ 0.691.
        copyScale = Math.Min(copyScale, copyWidth / 680);
        // The copy starts 30 units past the sidebar rail; for Arabic the same gap is measured from
        // the right edge and includes the copy's own width.
        var homeLeft = IsArabic
            ? canvasWidth - SidebarRail.ActualWidth - 30 - copyWidth
            : SidebarRail.ActualWidth + 30;
        // The media scale rises linearly from 0.65 at 1180 wide to 0.73 at 1900 wide and is then
        // multiplied by 1.15. Example: at 1540 wide, 0.69 × 1.15 = 0.7935.
        var mediaScale = 1.15 * Math.Clamp(0.65 + ((canvasWidth - 1180) / 720 * 0.08), 0.65, 0.73);
        var requestedMediaContentWidth = canvasWidth * 0.98;
        var mediaContentWidth = canvasWidth * mediaScale;
        _homeMediaViewport!.Width = mediaContentWidth;
        _homeMediaViewport.Height = mediaContentWidth * 9 / 16;
        // The media's left edge is set so that 84% of its width lies left of 98% of the canvas.
        // Example: at 1540 wide the media is ≈1222 wide and its left edge ≈482.7, so its right
        // edge ≈1704.7 overhangs the canvas and is clipped by the media canvas.
        var mediaContentLeft = requestedMediaContentWidth - mediaContentWidth * 0.84;
        // For Arabic the same box is reflected about the canvas's vertical centre line.
        Canvas.SetLeft(_homeMediaViewport,
            IsArabic ? canvasWidth - mediaContentLeft - mediaContentWidth : mediaContentLeft);
        _homeMediaViewport.RenderTransformOrigin = new Point(0.5, 0.5);
        // Flipping around the centre mirrors the preview image in place, without moving the box
        // that was just positioned.
        _homeMediaViewport.RenderTransform = IsArabic
            ? new ScaleTransform(-1, 1)
            : Transform.Identity;
        // The media is centred vertically; the offset goes negative when the 16:9 height exceeds
        // the canvas, and the clipping canvas trims the overflow.
        Canvas.SetTop(_homeMediaViewport, (canvasHeight - _homeMediaViewport.Height) / 2);
        // This mask fades the top and bottom 6% of the media to transparent.
        _homeMediaViewport.OpacityMask = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(System.Windows.Media.Colors.Transparent, 0),
                new GradientStop(System.Windows.Media.Colors.White, 0.06),
                new GradientStop(System.Windows.Media.Colors.White, 0.94),
                new GradientStop(System.Windows.Media.Colors.Transparent, 1)
            },
            new Point(0, 0), new Point(0, 1));

        // The copy clearing fades out across a fixed band of the scaled media.
        var clearingStart = (requestedMediaContentWidth - mediaContentWidth * 0.67) / canvasWidth;
        // Clearing edges are fractions of the canvas width, taken at 67% and 59% of the media
        // width back from the 98% line. Example at 1540 wide: start ≈ 690.5/1540 ≈ 0.448 and end ≈
        // 788.2/1540 ≈ 0.512.
        var clearingEnd = (requestedMediaContentWidth - mediaContentWidth * 0.59) / canvasWidth;
        // The veil paints the backdrop's own RGB solidly over the copy side and fades to
        // transparent across the clearing band; the Arabic stops use 1 − end and 1 − start to
        // mirror it.
        _homeCopyVeil!.Background = new LinearGradientBrush(
            IsArabic
                ? new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Colors.Transparent, 1 - clearingEnd),
                    new GradientStop(System.Windows.Media.Color.FromRgb(0xF0, 0xF9, 0xFD),
                        1 - clearingStart),
                    new GradientStop(System.Windows.Media.Color.FromRgb(0xF0, 0xF9, 0xFD), 1)
                }
                : new GradientStopCollection
                {
                    new GradientStop(System.Windows.Media.Color.FromRgb(0xF0, 0xF9, 0xFD), 0),
                    new GradientStop(System.Windows.Media.Color.FromRgb(0xF0, 0xF9, 0xFD),
                        clearingStart),
                    new GradientStop(System.Windows.Media.Colors.Transparent, clearingEnd)
                },
            new Point(0, 0), new Point(1, 0));
        // Reusing the veil as a mask shows the blueprint extension only where the veil is opaque,
        // which is behind the copy, and fades it out over the media.
        _homeBlueprintExtension!.OpacityMask = _homeCopyVeil.Background;

        // Keep the blueprint detail faint around its focus and full toward the edges.
        _homeBlueprintDetail!.OpacityMask = new RadialGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(System.Windows.Media.Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF), 0),
                new GradientStop(System.Windows.Media.Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF), 0.52),
                new GradientStop(System.Windows.Media.Colors.White, 1)
            })
        {
            // The faint centre (alpha 0x12, rising to 0x26 at 52% and to opaque at the edge) sits
            // at 28% of the width, on the copy side, and moves to 72% for Arabic.
            Center = new Point(IsArabic ? 0.72 : 0.28, 0.49),
            GradientOrigin = new Point(IsArabic ? 0.72 : 0.28, 0.49),
            RadiusX = 0.46,
            RadiusY = 0.45
        };

        // HomeTab is hosted directly by ApplicationLayout. Compute the canvas
        // origin inside that actual host instead of subtracting the sidebar a
        // second time from the full-window layout.
        var previewOrigin = _homePreviewOverlay.TransformToAncestor(ApplicationLayout)
            .Transform(new Point(0, 0));

        // Title, description, supported-files text and the container are all fixed to the same
        // computed width, so wrapping and the measurement below agree.
        HomeHeroCopy.Width = copyWidth;
        HomeHeroCopy.MaxWidth = copyWidth;
        // The container stays LeftToRight so canvas placement is unaffected; only the inner lines
        // take the reading direction.
        HomeHeroCopy.FlowDirection = FlowDirection.LeftToRight;
        var contentFlowDirection = IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        foreach (var line in new FrameworkElement[] { HomeHeroTitle, HomeHeroDescription,
                     HomeHeroSupportedFiles, HomeHeroActions, HomeHeroEyebrowBadge })
        {
            line.FlowDirection = contentFlowDirection;
        }
        // WPF interprets Left relative to the element's flow direction, so under RightToLeft these
        // lines align to the right edge.
        HomeHeroTitle.TextAlignment = TextAlignment.Left;
        HomeHeroTitle.Width = copyWidth;
        HomeHeroDescription.TextAlignment = TextAlignment.Left;
        HomeHeroSupportedFiles.TextAlignment = TextAlignment.Left;
        HomeHeroDescription.Width = copyWidth;
        HomeHeroSupportedFiles.Width = copyWidth;
        HomeHeroEyebrowBadge.HorizontalAlignment = IsArabic
            ? System.Windows.HorizontalAlignment.Right
            : System.Windows.HorizontalAlignment.Left;
        // The header follows the content's reading direction.
        HeaderLayout.FlowDirection = contentFlowDirection;
        HeaderPageTitle.TextAlignment = TextAlignment.Left;
        HeaderPageSubtitle.TextAlignment = TextAlignment.Left;
        // The copy must fit between the header row plus 16 and the footer row minus 12.
        var verticalClearingTop = ShellHeaderRow.ActualHeight + 16;
        var verticalClearingBottom = canvasHeight - ShellFooterRow.ActualHeight - 12;
        // Clamping to at least 1 keeps the shrink ratio below finite and positive when the band
        // collapses.
        var verticalClearingHeight = Math.Max(1, verticalClearingBottom - verticalClearingTop);
        // Up to three fit passes: each applies copyScale to every size, measures at the fixed
        // width, and stops if the copy fits. Otherwise the scale shrinks by the height ratio less
        // 2 units, clamped to 0.5–0.98. Example: band 600, height 750 gives 598/750 ≈ 0.797. After
        // a third miss the copy keeps the third pass's sizes.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The Arabic title uses a smaller base size, 62 instead of 76, before scaling.
            HomeHeroTitle.FontSize = (IsArabic ? 62 : 76) * copyScale;
            HomeHeroTitle.LineHeight = HomeHeroTitle.FontSize * 1.18;
            HomeHeroDescription.FontSize = 23 * copyScale;
            HomeHeroDescription.LineHeight = 32 * copyScale;
            HomeHeroDescription.MaxWidth = copyWidth;
            HomeHeroEyebrow.FontSize = 14 * copyScale;
            HomeHeroTitle.Margin = new Thickness(0, 26 * copyScale, 0, 17 * copyScale);
            HomeHeroActions.Margin = new Thickness(0, 28 * copyScale, 0, 0);
            HomeStartEstimateButton.Width = 300 * copyScale;
            HomeStartEstimateButton.Height = 74 * copyScale;
            HomeStartEstimateButton.FontSize = 18 * copyScale;
            HomeStartEstimateButton.Padding = new Thickness(16 * copyScale, 0, 16 * copyScale, 0);
            HomeStartEstimateButton.Margin = new Thickness(0, 8 * copyScale, 18 * copyScale, 8 * copyScale);
            HomeHeroDropTarget.Width = 340 * copyScale;
            HomeHeroDropTarget.Height = 106 * copyScale;
            HomeHeroDropTarget.Padding = new Thickness(18 * copyScale, 12 * copyScale, 18 * copyScale, 12 * copyScale);
            HomeHeroDropTitle.FontSize = 17 * copyScale;
            HomeHeroDropDescription.FontSize = 14 * copyScale;
            HomeHeroDropHelper.FontSize = 12 * copyScale;
            HomeHeroSupportedFiles.FontSize = 14 * copyScale;
            HomeHeroSupportedFiles.MaxWidth = copyWidth;
            // DesiredSize from this measure drives both the fit test and the vertical placement
            // below.
            HomeHeroCopy.Measure(new Size(copyWidth, double.PositiveInfinity));
            if (HomeHeroCopy.DesiredSize.Height <= verticalClearingHeight) break;
            copyScale *= Math.Clamp((verticalClearingHeight - 2) / HomeHeroCopy.DesiredSize.Height, 0.5, 0.98);
        }
        // homeLeft is in ApplicationLayout coordinates, so the overlay's origin is subtracted to
        // turn it into canvas coordinates.
        Canvas.SetLeft(HomeHeroCopy, homeLeft - previewOrigin.X);
        // The preferred top is 46% of the free height, never less than 126. Example: canvas 900,
        // copy 500 gives 184.
        var copyTop = Math.Max(126, (canvasHeight - HomeHeroCopy.DesiredSize.Height) * 0.46);
        // First the copy's bottom is capped at the clearing bottom, then its top is raised to the
        // clearing top, so the header always wins when the copy is taller than the band.
        Canvas.SetTop(HomeHeroCopy, Math.Max(verticalClearingTop,
                Math.Min(copyTop, verticalClearingBottom - HomeHeroCopy.DesiredSize.Height)) - previewOrigin.Y);
        RefreshNativeHomeBackground(false);
    }
    // ---------------- Home-page shell chrome -----------------------------------
    // Every borrowed value is overlaid on the existing providers and remembered,
    // so other pages fall back to their own values exactly on handoff.
    private void RememberHomeProperty(DependencyObject target, DependencyProperty property)
    {
        var value = target.ReadLocalValue(property);
        var binding = BindingOperations.GetBindingBase(target, property);
        _homeChromeRestore.Add(() =>
        {
            if (binding is not null)
            {
                BindingOperations.SetBinding(target, property, binding);
            }
            else if (value == DependencyProperty.UnsetValue)
            {
                target.ClearValue(property);
            }
            else
            {
                target.SetValue(property, value);
            }
        });
    }

    private void HomeSet(DependencyObject target, DependencyProperty property, object? value)
    {
        // Remembering must come before setting, or the restorer would capture the Home value
        // instead of the original.
        RememberHomeProperty(target, property);
        target.SetValue(property, value);
    }

    private void ApplyHomeHeroPreviewChrome(bool active)
    {
        // Backdrop visibility follows the requested state on every call, even when the chrome
        // state below is unchanged.
        if (_homePreviewBackdrop is not null)
        {
            // The backdrop is a full-window layer shown only for Home.
            _homePreviewBackdrop.Visibility = active
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Repeated calls with the same state do not capture values a second time, which would
        // record Home values as originals; these calls only refresh.
        if (!HomeHeroPreviewEnabled || _nativeHomePreview is null || active == _homeChromeActive)
        {
            RefreshHomeHeroPreview();
            return;
        }

        // The flag is updated before restoring or applying, because the layout pass that runs via
        // RefreshHomeHeroPreview checks it.
        _homeChromeActive = active;
        if (!active)
        {
            // Restorers run in reverse order, so if a property was captured twice, the earliest
            // original value is applied last.
            for (var i = _homeChromeRestore.Count - 1; i >= 0; i--)
            {
                _homeChromeRestore[i]();
            }
            _homeChromeRestore.Clear();
            // These alignments are set directly by the layout pass rather than through HomeSet, so
            // they are reset explicitly here.
            HeaderPageTitle.TextAlignment = TextAlignment.Left;
            HeaderPageSubtitle.TextAlignment = TextAlignment.Left;
            UpdateShellHeaderLayout();
            RefreshHomeHeroPreview();
            return;
        }

        // Every override from here on goes through HomeSet, so leaving Home undoes each one.
        HomeSet(ApplicationLayout, TextOptions.TextRenderingModeProperty, TextRenderingMode.Grayscale);
        HomeSet(ApplicationLayout, Panel.BackgroundProperty, PreviewBrush("#DCE7EA"));

        HomeSet(ShellHeader, Border.BackgroundProperty, Brushes.Transparent);
        HomeSet(ShellHeader, Border.BorderBrushProperty, Brushes.Transparent);
        HomeSet(ShellHeader, UIElement.EffectProperty, null);
        HomeSet(ShellHeader, Border.BorderThicknessProperty, new Thickness(0));
        HomeSet(ShellHeader, Panel.ZIndexProperty, 20);
        HomeSet(ShellFooter, Border.BackgroundProperty, Brushes.Transparent);
        HomeSet(ShellFooter, Border.BorderBrushProperty, Brushes.Transparent);
        HomeSet(ShellFooter, Border.BorderThicknessProperty, new Thickness(0));
        HomeSet(ShellFooter, UIElement.EffectProperty, null);

        HomeSet(FooterStatusText, UIElement.EffectProperty,
            new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x3E, 0x5B, 0x7B), BlurRadius = 8, ShadowDepth = 4, Direction = 270, Opacity = 0.16
            });
        HomeSet(FooterProgressText, TextBlock.ForegroundProperty, PreviewBrush("#294665"));
        HomeSet(FooterProgressText, UIElement.EffectProperty,
            new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x3E, 0x5B, 0x7B), BlurRadius = 7, ShadowDepth = 3, Direction = 270, Opacity = 0.12
            });

        // Let the workspace extend under the header row and hide the header's
        // own border slabs, so only its controls remain visible.
        HomeSet(WorkspaceTabs, Grid.RowProperty, 0);
        // With row 0 and a span of 2, the workspace extends under the header row.
        HomeSet(WorkspaceTabs, Grid.RowSpanProperty, 2);
        // Each Border directly in the header layout is collapsed and recorded on its own, so each
        // gets its own restorer.
        foreach (var child in HeaderLayout.Children.OfType<Border>())
        {
            HomeSet(child, UIElement.VisibilityProperty, Visibility.Collapsed);
        }
        HomeSet(ProjectCurrencyCombo, System.Windows.Controls.ComboBox.MaxDropDownHeightProperty, 320.0);

        HomeSet(ProjectCurrencyCombo, Control.BackgroundProperty, PreviewBrush("#F5FFFFFF"));
        HomeSet(ProjectCurrencyCombo, UIElement.EffectProperty,
            new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0x47, 0x6A, 0x8C), BlurRadius = 18, ShadowDepth = 9, Direction = 270, Opacity = 0.16
            });
        foreach (var control in new UIElement[] { ShellLanguageSelector, NavigateBackButton, NavigateForwardButton })
        {
            HomeSet(control, UIElement.EffectProperty,
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0x3E, 0x5B, 0x7B), BlurRadius = 18, ShadowDepth = 9, Direction = 270, Opacity = 0.16
                });
        }
        HomeSet(NavigateBackButton, FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
        HomeSet(NavigateForwardButton, FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
        // The template is built once and reused on every later activation.
        _homePreviewCurrencyTemplate ??= BuildHomeCurrencyTemplate();
        HomeSet(ProjectCurrencyCombo, System.Windows.Controls.ItemsControl.ItemTemplateProperty,
            _homePreviewCurrencyTemplate);
        HomeSet(RailChrome, Border.BackgroundProperty, PreviewBrush("#FFFFFF"));
        HomeSet(RailChrome, Border.BorderBrushProperty, PreviewBrush("#C9FFFFFF"));
        HomeSet(NavigationChrome, Border.BackgroundProperty, PreviewBrush("#FFFFFF"));
        HomeSet(NavigationChrome, Border.BorderBrushProperty, PreviewBrush("#E8FFFFFF"));
        foreach (var chrome in new[] { RailChrome, NavigationChrome })
        {
            HomeSet(chrome, UIElement.EffectProperty,
                new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(0x47, 0x6A, 0x8C), BlurRadius = 16, ShadowDepth = 3, Opacity = 0.14
                });
        }

        UpdateShellHeaderLayout();
        RefreshHomeHeroPreview();
    }

    /// <summary>
    /// Builds a horizontal item template holding a 20x13 flag mark and the currency code in
    /// semibold text, both bound to the item's Code property. It is static and shares no state, so
    /// one built instance can be cached and reused.
    /// </summary>
    private static DataTemplate BuildHomeCurrencyTemplate()
    {
        // Show a flag mark beside each currency code.
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var flag = new FrameworkElementFactory(typeof(CurrencyFlagMark));
        flag.SetValue(FrameworkElement.WidthProperty, 20.0);
        flag.SetValue(FrameworkElement.HeightProperty, 13.0);
        flag.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 7, 0));
        flag.SetBinding(CurrencyFlagMark.CurrencyCodeProperty, new Binding("Code"));
        panel.AppendChild(flag);
        var code = new FrameworkElementFactory(typeof(TextBlock));
        code.SetBinding(TextBlock.TextProperty, new Binding("Code"));
        code.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        code.SetValue(TextBlock.ForegroundProperty, PreviewBrush("#08244A"));
        panel.AppendChild(code);
        var template = new DataTemplate { VisualTree = panel };
        return template;
    }

    private void RefreshHomeHeroPreview()
    {
        // The using declaration keeps the timing scope open until the method returns, so the
        // measurement covers the layout and background refresh as well.
        using var _ = PipelineTiming.Measure("Home media and layout refresh");
        // The motion preview runs only when the first frame has rendered, the view model is idle,
        // no quick-drop transition or resume is pending, Home is the current page, and the window
        // is visible and not minimized.
        _nativeHomePreview?.SetRunning(
            _firstShellFrameRendered
            && !_viewModel.IsBusy
            && !quickDropTransition
            && !quickDropMediaResumePending
            && _currentPage == AppPage.Home
            && WindowState != WindowState.Minimized
            && IsVisible);
        // Geometry may settle after tab insertion, visibility and workspace resize events. Keep
        // this path synchronized for every refresh caller.
        UpdateHomeHeroPreviewLayout();
        // Layout runs before this background refresh, and it silently returns when Home chrome is
        // inactive.
        RefreshNativeHomeBackground(true);
    }
}
