/*
 * Runs a native video background behind the main window's home page. It swaps the WPF backdrop for
 * the native surface and back, and guards every asynchronous step with a revision counter.
 * RefreshNativeHomeBackground is the central sync point: it lazily creates the
 * HomeNativeBackground, rebuilds its base bitmap when the pixel size or DPI changes, places it,
 * and starts commits. CommitNativeHomePresentationAsync and CompleteNativeHomeDeactivationAsync
 * hand the visible content between WPF and native presentation, and any step that fails falls back
 * to WPF. The rest of the file handles the profile window, the operation-details window and inline
 * renaming of the project in the header.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Wpf.Controls;
using RenriRio.Wpf.Authentication;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public partial class MainWindow
{
    /// <summary>
    /// Animates the navigation width from 96 to 382 over 140 ms when expanding, and from 382 to 96
    /// over 80 ms when collapsing, only while the home preview and home chrome are active. Because
    /// FillBehavior is Stop, the width returns to its base value once the animation ends instead of
    /// holding the animated end value.
    /// </summary>
    private void AnimateHomePreviewSidebar(bool expanding)
    {
        if (!HomeHeroPreviewEnabled || !_homeChromeActive)
        {
            return;
        }

        MotionNavigation.BeginAnimation(
            WidthProperty,
            new DoubleAnimation(
                expanding ? 96d : 382d,
                expanding ? 382d : 96d,
                TimeSpan.FromMilliseconds(expanding ? 140 : 80))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
    }

    /// <summary>
    /// Parses the hex string with ColorConverter and freezes the brush so it is immutable; an
    /// unparseable string throws.
    /// </summary>
    private static SolidColorBrush PreviewBrush(string hex)
    {
        SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Wires the preview's events: a presentation change triggers a normal refresh, a health check
    /// reaches CheckDevice only when a background exists, and abandonment tears everything down. A
    /// window move refreshes with forced z-ordering so the native surface stays placed correctly.
    /// </summary>
    private void InitializeNativeHomeBackgroundIntegration()
    {
        _nativeHomePreview.PresentationChanged += OnNativeHomePresentationChanged;
        _nativeHomePreview.NativeHealthCheck += () => _homeNativeBackground?.CheckDevice();
        _nativeHomePreview.NativeBackendAbandoning += ReleaseNativeHomeBackground;
        LocationChanged += (_, _) => RefreshNativeHomeBackground(true);
    }

    private void OnNativeHomePresentationChanged()
    {
        RefreshNativeHomeBackground();
    }

    /// <summary>
    /// Central sync. The _nativeHomeSyncing flag blocks re-entry, and nothing runs until the native
    /// mode is enabled, the first shell frame has rendered and the backdrop panel exists.
    /// </summary>
    private void RefreshNativeHomeBackground(bool forceZOrder = false)
    {
        if (_nativeHomeSyncing
            || _nativeHomePreview?.NativeBackgroundEnabled != true
            || !_firstShellFrameRendered
            || _homePreviewBackdrop == null)
        {
            return;
        }

        _nativeHomeSyncing = true;
        try
        {
            // The home surface counts as hidden when another page is shown, home chrome is off, or
            // the window is minimized or not visible.
            bool hidden = _currentPage != AppPage.Home
                || !_homeChromeActive
                || WindowState == WindowState.Minimized
                || !IsVisible;

            if (hidden)
            {
                if (_nativeBackdropActive || _nativeCommitPending)
                {
                    // Incrementing the revision makes any in-flight commit see itself as stale.
                    // The WPF backdrop is restored at once, while the native surface is switched
                    // off later by the deactivation task, once replacement content has rendered.
                    int stoppedRevision = ++_nativeCommitRevision;
                    RestoreNativeHomeBackdrop();
                    RenriRio.Wpf.Controls.HomeNativeBackground? stopping = _homeNativeBackground;
                    if (stopping != null)
                    {
                        _nativeDeactivationTask = CompleteNativeHomeDeactivationAsync(stopping, stoppedRevision);
                    }
                }
                // Only a truly invisible or minimized window deactivates the surface immediately,
                // because nothing can render a replacement frame in that state.
                if (!IsVisible || WindowState == WindowState.Minimized)
                {
                    _homeNativeBackground?.SetActive(false);
                }
                PublishNativeHomeCounters();
                return;
            }

            if (PresentationSource.FromVisual(this) is not HwndSource source)
            {
                return;
            }
            // Native mode needs exactly two decoders, and each must report a positive natural
            // width and height; otherwise the refresh quietly waits for a later call.
            if (_nativeHomePreview.Decoders.Length != 2)
            {
                return;
            }
            if (_nativeHomePreview.Decoders.Any(player =>
                    player.NaturalVideoWidth <= 0 || !(player.NaturalVideoHeight > 0)))
            {
                return;
            }

            // The background is created once and reused. Its message hook is stored together with
            // its HwndSource so ReleaseNativeHomeBackground can remove that exact hook later.
            if (_homeNativeBackground == null)
            {
                _homeNativeBackground = new RenriRio.Wpf.Controls.HomeNativeBackground(
                    this,
                    _nativeHomePreview.Decoders,
                    _nativeHomePreview.PosterBitmap);
                _nativeHomePreview.NativeSurfaceCreationCount +=
                    _homeNativeBackground.MediaSurfaceCount;
                _nativeShellSource = source;
                _nativeShellHook = HandleNativeWindowMessage;
                source.AddHook(_nativeShellHook);
            }

            // Converts layout size to device pixels, rounding up: 1280.5 DIPs at scale 1.5 gives
            // 1920.75, which becomes 1921.
            DpiScale dpi = VisualTreeHelper.GetDpi(ApplicationLayout);
            (int width, int height, double dpiX, double dpiY) size = (
                (int)Math.Ceiling(ApplicationLayout.ActualWidth * dpi.DpiScaleX),
                (int)Math.Ceiling(ApplicationLayout.ActualHeight * dpi.DpiScaleY),
                dpi.DpiScaleX,
                dpi.DpiScaleY);
            if (size.width <= 0 || size.height <= 0)
            {
                return;
            }

            // The tuple comparison includes the DPI scales, so a DPI change with an unchanged
            // pixel size still rebuilds the base. A rebuild also bumps the revision and restores
            // the WPF backdrop, which invalidates pending commits.
            if (size != _nativeBackgroundSize)
            {
                _nativeCommitRevision++;
                RestoreNativeHomeBackdrop();
                // Children[0] must be a Border; if the cast fails, the exception reaches the catch
                // below and the preview falls back to WPF.
                Border backdrop = (Border)_homePreviewBackdrop.Children[0];
                DrawingVisual drawing = new();
                using (DrawingContext context = drawing.RenderOpen())
                {
                    // Drawing in DIP bounds into a bitmap created with the real pixels per inch
                    // maps the DIP coordinates onto the full pixel size. The result is an opaque
                    // fill with the backdrop's background at its own opacity on top.
                    Rect bounds = new(
                        0,
                        0,
                        ApplicationLayout.ActualWidth,
                        ApplicationLayout.ActualHeight);
                    context.DrawRectangle(PreviewBrush("#F0F9FD"), null, bounds);
                    context.PushOpacity(backdrop.Opacity);
                    context.DrawRectangle(backdrop.Background, null, bounds);
                    context.Pop();
                }

                RenderTargetBitmap bitmap = new(
                    size.width,
                    size.height,
                    dpi.PixelsPerInchX,
                    dpi.PixelsPerInchY,
                    PixelFormats.Pbgra32);
                bitmap.Render(drawing);
                bitmap.Freeze();
                _homeNativeBackground.UpdateBase(bitmap);
                _nativeBackgroundSize = size;
            }

            _homeNativeBackground.Place(
                ApplicationLayout.PointToScreen(new Point(0, 0)),
                new Size(size.width, size.height),
                forceZOrder);

            // Canvas.GetLeft and Canvas.GetTop return NaN when unset, which the finiteness checks
            // below reject before the video rectangle is passed on.
            Rect design = new(
                Canvas.GetLeft(_homeMediaViewport),
                Canvas.GetTop(_homeMediaViewport),
                _homeMediaViewport.Width,
                _homeMediaViewport.Height);
            if (design.IsEmpty
                || !double.IsFinite(design.X)
                || !double.IsFinite(design.Y)
                || !double.IsFinite(design.Width)
                || !double.IsFinite(design.Height))
            {
                return;
            }
            _homeNativeBackground.UpdateVideo(design, dpi, IsArabic, _nativeHomePreview);
            // Activation waits for a decoded frame unless native presentation is already active. A
            // first commit happens whenever the backdrop is not yet active; after that, a commit
            // happens only for a running preview with a new frame that needs committing.
            if (_nativeBackdropActive || _nativeHomePreview.NativeDecodedFrameReady)
            {
                _homeNativeBackground.SetActive(true);
                if (!_nativeCommitPending)
                {
                    bool shouldCommit = !_nativeBackdropActive || (_nativeHomePreview.Running
                        && _nativeHomePreview.NeedsNativePresentationCommit
                        && _nativeHomePreview.NativeDecodedFrameReady);
                    if (shouldCommit)
                    {
                        // This call is not awaited; _nativeCommitPending, which the commit sets
                        // right away, stops a second commit from overlapping it.
                        CommitNativeHomePresentationAsync(_homeNativeBackground, _nativeCommitRevision);
                    }
                }
            }
            PublishNativeHomeCounters();
        }
        catch (Exception ex)
        {
            // Any failure during sync switches the preview back to WPF rendering.
            _nativeHomePreview.FallbackToWpf(ex);
        }
        finally
        {
            _nativeHomeSyncing = false;
        }
    }

    /// <summary>
    /// Coalesces display-change refreshes into one Background-priority callback, and does nothing
    /// once the dispatcher is shutting down.
    /// </summary>
    private void QueueNativeHomeDisplayRefresh()
    {
        if (_nativeDisplayRefreshQueued || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        _nativeDisplayRefreshQueued = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _nativeDisplayRefreshQueued = false;
            if (_nativeHomePreview?.NativeBackgroundEnabled != true
                || _homeNativeBackground == null
                || _nativeShellSource is not { IsDisposed: false })
            {
                return;
            }
            try
            {
                // Re-applies the client-area extension and the transparent composition background,
                // since they were set up earlier and this pass restates them after the display
                // change.
                if (_nativeClientExtended)
                {
                    RenriRio.Wpf.Controls.HomeNativeBackground.ExtendClient(
                        _nativeShellSource.Handle,
                        true);
                    _nativeShellSource.CompositionTarget!.BackgroundColor =
                        System.Windows.Media.Colors.Transparent;
                }
                _homeNativeBackground.CheckDevice();
                // A monitor-scale/RDP move can recreate the RT with identical dimensions.
                // Force a retained base recomposition even when dimensions are unchanged.
                _nativeBackgroundSize = default;
                _nativeDisplayRefreshes++;
                RefreshNativeHomeBackground(true);
                // Recommits an already-active presentation so the recreated target gets a frame
                // even without a new decoded frame.
                if (_nativeBackdropActive && !_nativeCommitPending)
                {
                    CommitNativeHomePresentationAsync(
                        _homeNativeBackground,
                        _nativeCommitRevision);
                }
            }
            catch (Exception ex)
            {
                _nativeHomePreview.FallbackToWpf(ex);
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Commits a frame; on first activation it commits, hides the WPF fallback, yields, then
    /// commits again. ConfigureAwait(true) keeps every continuation on the UI thread, which the WPF
    /// property changes need.
    /// </summary>
    private async System.Threading.Tasks.Task CommitNativeHomePresentationAsync(
        RenriRio.Wpf.Controls.HomeNativeBackground background,
        int revision)
    {
        _nativeCommitPending = true;
        try
        {
            await background.CommitPresentationAsync().ConfigureAwait(true);
            // Each await can overlap a hide, resize or release, so the stored revision and
            // background identity are rechecked before acting.
            if (!IsCurrentNativeHomePresentation(background, revision))
            {
                return;
            }
            if (!_nativeBackdropActive)
            {
                ActivateNativeHomeBackdrop();
                // Give WPF one render cycle to remove the fallback media.
                await System.Windows.Threading.Dispatcher
                    .Yield(System.Windows.Threading.DispatcherPriority.Background);
                await background.CommitPresentationAsync().ConfigureAwait(true);
                if (!IsCurrentNativeHomePresentation(background, revision))
                {
                    return;
                }
            }
            _nativeHomePreview.MarkNativeFrameCommitted();
            PublishNativeHomeCounters();
        }
        catch (Exception ex)
        {
            // Failures from a stale background are swallowed; only the current one triggers
            // fallback.
            if (_nativeHomePreview?.NativeBackgroundEnabled == true && background == _homeNativeBackground)
            {
                _nativeHomePreview.FallbackToWpf(ex);
            }
        }
        finally
        {
            // If the commit ended without activating native presentation while home is still
            // showing, another refresh is queued, so a bailed-out attempt is retried.
            _nativeCommitPending = false;
            if (_nativeHomePreview?.NativeBackgroundEnabled == true
                && !_nativeBackdropActive
                && _currentPage == AppPage.Home
                && _homeChromeActive
                && IsVisible
                && WindowState != WindowState.Minimized)
            {
                Dispatcher.BeginInvoke(new Action(() => RefreshNativeHomeBackground()),
                    DispatcherPriority.Background);
            }
        }
    }

    /// <summary>
    /// A presentation is current only if it is the same background object, its revision has not
    /// been bumped by a hide, size change or release, and home is still active and visible.
    /// </summary>
    private bool IsCurrentNativeHomePresentation(
        RenriRio.Wpf.Controls.HomeNativeBackground background,
        int revision)
    {
        return ReferenceEquals(background, _homeNativeBackground)
            && revision == _nativeCommitRevision
            && _nativeHomePreview?.NativeBackgroundEnabled == true
            && _currentPage == AppPage.Home
            && _homeChromeActive
            && IsVisible
            && WindowState != WindowState.Minimized;
    }

    private async System.Threading.Tasks.Task CompleteNativeHomeDeactivationAsync(
        RenriRio.Wpf.Controls.HomeNativeBackground background,
        int revision)
    {
        // The stop is rechecked before waiting, after the wait and after the commit, since home
        // may be reactivated at any of those awaits.
        if (!IsCurrentNativeHomeStop(background, revision))
        {
            return;
        }

        try
        {
            // Wait for the replacement content's first rendered frame before committing
            // and deactivating the native surface.
            bool currentHomeVisible = IsVisible && WindowState != WindowState.Minimized;
            // When the window is hidden or minimized, no frame would render, so the wait is
            // skipped. A timed-out wait leaves the surface active and returns without deactivating
            // it.
            if (currentHomeVisible && !await WaitForHomeReplacementFrameAsync().ConfigureAwait(true))
            {
                return;
            }
            if (!IsCurrentNativeHomeStop(background, revision))
            {
                return;
            }
            await background.CommitPresentationAsync().ConfigureAwait(true);
            if (!IsCurrentNativeHomeStop(background, revision))
            {
                return;
            }
            background.SetActive(false);
            PublishNativeHomeCounters();
        }
        catch (Exception ex)
        {
            if (IsCurrentNativeHomeStop(background, revision)
                && _nativeHomePreview?.NativeBackgroundEnabled == true)
            {
                _nativeHomePreview.FallbackToWpf(ex);
            }
        }
    }

    /// <summary>
    /// Resolves true once a Rendering event reports a RenderingTime different from the first one
    /// seen. Repeated callbacks with the same time do not count, so the result means a later frame
    /// has rendered.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> WaitForHomeReplacementFrameAsync()
    {
        TaskCompletionSource<bool> rendered =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        TimeSpan? firstFrame = null;
        EventHandler handler = (_, args) =>
        {
            TimeSpan current = ((RenderingEventArgs)args).RenderingTime;
            if (firstFrame.HasValue && current != firstFrame.Value)
            {
                rendered.TrySetResult(true);
            }
            else
            {
                firstFrame ??= current;
            }
        };
        CompositionTarget.Rendering += handler;
        try
        {
            // WaitAsync throws TimeoutException after one second, which maps to false. On success,
            // the ContextIdle yield lets pending layout and input work drain before the caller
            // proceeds.
            await rendered.Task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(true);
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        finally
        {
            // The handler is always unsubscribed, whether the wait succeeds, times out or fails.
            CompositionTarget.Rendering -= handler;
        }
    }

    /// <summary>
    /// Saves every property it is about to overwrite, so RestoreNativeHomeBackdrop can put each one
    /// back. It returns early if already active or if a required object is missing.
    /// </summary>
    private void ActivateNativeHomeBackdrop()
    {
        if (_nativeBackdropActive || _nativeShellSource == null || _homePreviewBackdrop == null
            || _nativeHomePreview == null)
        {
            return;
        }
        Border backgroundImage = (Border)_homePreviewBackdrop.Children[0];
        _nativeShellBackground = Background;
        _nativeCanvasBackground = ApplicationLayout.Background;
        _nativeBackdropBackground = _homePreviewBackdrop.Background;
        _nativeWorkspaceVisibility = _homeWorkspaceArt.Visibility;
        _nativeBaseVisibility = backgroundImage.Visibility;
        _nativePreviewVisibility = _nativeHomePreview.Visibility;
        _nativeBackdropActive = true;

        // Extend the frame into the client area and clear the composition target so the
        // native surface shows behind the WPF content.
        if (!_nativeClientExtended)
        {
            // The composition target's original color is captured only on the first extension;
            // ReleaseNativeHomeBackground restores it when it undoes the extension.
            _nativeTargetBackground = _nativeShellSource.CompositionTarget!.BackgroundColor;
            _nativeClientExtended = true;
            RenriRio.Wpf.Controls.HomeNativeBackground.ExtendClient(
                _nativeShellSource.Handle,
                true);
            _nativeShellSource.CompositionTarget!.BackgroundColor =
                System.Windows.Media.Colors.Transparent;
        }

        Background = Brushes.Transparent;
        ApplicationLayout.Background = Brushes.Transparent;
        _homePreviewBackdrop.Background = Brushes.Transparent;
        _homeWorkspaceArt.Visibility = Visibility.Hidden;
        backgroundImage.Visibility = Visibility.Hidden;
        _nativeHomePreview.Visibility = Visibility.Hidden;
    }

    /// <summary>
    /// Undoes only the WPF-side changes and is a no-op when inactive. The client-area extension
    /// stays until release. The canvas background is restored only on the home page; on other pages
    /// it is left as currently set.
    /// </summary>
    private void RestoreNativeHomeBackdrop()
    {
        if (!_nativeBackdropActive)
        {
            return;
        }
        _nativeBackdropActive = false;
        Background = _nativeShellBackground;
        if (_currentPage == AppPage.Home)
        {
            ApplicationLayout.Background = _nativeCanvasBackground;
        }
        if (_homePreviewBackdrop != null)
        {
            _homePreviewBackdrop.Background = _nativeBackdropBackground;
            ((Border)_homePreviewBackdrop.Children[0]).Visibility = _nativeBaseVisibility;
        }
        if (_homeWorkspaceArt != null)
        {
            _homeWorkspaceArt.Visibility = _nativeWorkspaceVisibility;
        }
        if (_nativeHomePreview != null)
        {
            _nativeHomePreview.Visibility = _nativePreviewVisibility;
        }
    }

    /// <summary>
    /// Reports zero surfaces when no background exists and leaves the update count unchanged in
    /// that case.
    /// </summary>
    private void PublishNativeHomeCounters()
    {
        if (_nativeHomePreview == null)
        {
            return;
        }
        _nativeHomePreview.NativePresentationActive = _nativeBackdropActive;
        _nativeHomePreview.NativeSurfaceCount = _homeNativeBackground?.MediaSurfaceCount ?? 0;
        if (_homeNativeBackground != null)
        {
            _nativeHomePreview.NativePresentationUpdates = _homeNativeBackground.Updates;
        }
    }

    /// <summary>
    /// Tears down in order: invalidate pending work, restore the WPF visuals, undo the frame
    /// extension and transparency, remove the hook, then dispose the background. A COMException
    /// from un-extending is ignored so teardown finishes. Resetting the size makes a later
    /// background rebuild its base bitmap.
    /// </summary>
    private void ReleaseNativeHomeBackground()
    {
        // Invalidate any pending presentation work for the released background.
        _nativeCommitRevision++;
        RestoreNativeHomeBackdrop();
        PublishNativeHomeCounters();
        if (_nativeClientExtended && _nativeShellSource is { IsDisposed: false })
        {
            _nativeShellSource.CompositionTarget!.BackgroundColor = _nativeTargetBackground;
            try
            {
                RenriRio.Wpf.Controls.HomeNativeBackground.ExtendClient(
                    _nativeShellSource.Handle,
                    false);
            }
            catch (COMException)
            {
            }
        }
        _nativeClientExtended = false;
        if (_nativeShellSource is { IsDisposed: false } && _nativeShellHook != null)
        {
            _nativeShellSource.RemoveHook(_nativeShellHook);
        }
        _nativeShellHook = null;
        _nativeShellSource = null;
        _homeNativeBackground?.Dispose();
        _homeNativeBackground = null;
        _nativeBackgroundSize = default;
        // Publishing again after disposal reports zero surfaces.
        PublishNativeHomeCounters();
    }

    /// <summary>
    /// True only when both the tab control and the import tab exist and that exact tab is selected.
    /// </summary>
    internal bool IsImportWorkspaceActive => WorkspaceTabs != null && ImportTab != null
        && ReferenceEquals(WorkspaceTabs.SelectedItem, ImportTab);

    internal void OpenImportReviewFromRedesign()
    {
        NavigateReview_Click(this, new RoutedEventArgs());
    }

    internal void RefreshAccountProfilePresentation()
    {
        RefreshAccountPresentation();
    }

    /// <summary>
    /// Keeps a single profile window and activates the existing one instead of opening another.
    /// Without a profile service, it shows a localized message and returns.
    /// </summary>
    private void MyProfile_Click(object sender, RoutedEventArgs e)
    {
        AccountMenu.IsOpen = false;
        if (profileWindow is not null)
        {
            profileWindow.Activate();
            return;
        }
        bool arabic = _localization.Language == AppLanguage.Arabic;
        IAccountProfileService? service = (Application.Current as App)?.AccountProfile;
        if (service is null)
        {
            ModernDialogWindow.ShowMessage(this,
                arabic ? "خدمة الملف الشخصي غير متاحة في الجلسة الحالية." : "The profile service is unavailable in this session.",
                arabic ? "ملفي الشخصي" : "My Profile", MepDialogTone.Information, _localization.Language);
            return;
        }
        AccountProfileEditor editor = new(service, arabic);
        // Size is capped by the work area minus 60: on a 1366×728 work area this gives 1100×668.
        // MinWidth and MinHeight win if the work area is smaller than those minimums.
        Window window = new()
        {
            Owner = this,
            Title = arabic ? "ملفي الشخصي" : "My Profile",
            Content = AccountWindowSurface.Wrap(editor),
            Width = Math.Min(1100, SystemParameters.WorkArea.Width - 60),
            Height = Math.Min(800, SystemParameters.WorkArea.Height - 60),
            MinWidth = 724,
            MinHeight = 524,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.CanResize,
            Background = Brushes.Transparent,
            ShowInTaskbar = false
        };
        // Borderless chrome with no caption area, a 6-pixel resize border and rounded corners.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(18),
            GlassFrameThickness = new Thickness(0)
        });
        // Stored before ShowDialog so that any further click while the dialog is open activates
        // this window.
        profileWindow = window;
        editor.ConfirmDiscard = () => ModernDialogWindow.ShowConfirmation(window,
            arabic ? "هل تريد تجاهل التغييرات غير المحفوظة؟" : "Discard your unsaved profile changes?",
            arabic ? "تغييرات غير محفوظة" : "Unsaved changes", _localization.Language);
        // A close requested by the editor itself skips the check. Any other close, such as from
        // the system menu, is cancelled when editor.CanClose returns false.
        bool closeApproved = false;
        editor.CloseRequested += (_, _) =>
        {
            closeApproved = true;
            window.Close();
        };
        window.Closing += (_, args) =>
        {
            if (!closeApproved && !editor.CanClose())
            {
                args.Cancel = true;
            }
        };
        // Clears the single-instance field and refreshes the account display after the dialog
        // closes.
        window.Closed += (_, _) =>
        {
            profileWindow = null;
            RefreshAccountPresentation();
        };
        window.ShowDialog();
    }

    private void DismissOperationCard_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.IsOperationCardDismissed = true;
    }

    /// <summary>
    /// Opens a single modeless details window whose bindings read Status, ProgressDetail and
    /// progress values from the view model through its DataContext.
    /// </summary>
    private void OperationDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_operationDetails != null)
        {
            _operationDetails.Activate();
            return;
        }
        StackPanel panel = new() { Margin = new Thickness(24) };
        TextBlock status = new() { FontSize = 20, TextWrapping = TextWrapping.Wrap };
        status.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(MainViewModel.Status)));
        panel.Children.Add(status);
        TextBlock detail = new() { Margin = new Thickness(0, 18, 0, 18), TextWrapping = TextWrapping.Wrap };
        detail.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(MainViewModel.ProgressDetail)));
        panel.Children.Add(detail);
        ProgressBar progress = new() { Height = 10, Maximum = 100 };
        progress.SetBinding(RangeBase.ValueProperty, new System.Windows.Data.Binding(nameof(MainViewModel.ProgressValue)) { Mode = System.Windows.Data.BindingMode.OneWay });
        progress.SetBinding(ProgressBar.IsIndeterminateProperty, new System.Windows.Data.Binding(nameof(MainViewModel.IsProgressIndeterminate)));
        panel.Children.Add(progress);
        panel.Children.Add(new TextBlock { Text = _localization.TranslateVisible("Closing this window does not stop the operation."), Margin = new Thickness(0, 18, 0, 0), TextWrapping = TextWrapping.Wrap });
        _operationDetails = new Window
        {
            Owner = this,
            Title = _localization.TranslateVisible("MEP RalviNo — Operation details"),
            FlowDirection = _localization.FlowDirection,
            Width = 620,
            Height = 330,
            MinWidth = 400,
            MinHeight = 240,
            ResizeMode = ResizeMode.CanResize,
            DataContext = _viewModel,
            Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Clearing the field on close lets the next click build a fresh window.
        _operationDetails.Closed += (_, _) => _operationDetails = null;
        _operationDetails.Show();
    }

    /// <summary>
    /// Ignored while a save is running. It records the current project id so a later save can
    /// detect that a different project was loaded meanwhile.
    /// </summary>
    private void EditProjectName_Click(object sender, RoutedEventArgs e)
    {
        if (_savingProjectName)
        {
            return;
        }

        _editingProjectId = _viewModel.State.ProjectId;
        HeaderProjectEditor.Text = _viewModel.ProjectName;
        HeaderProjectEditError.Visibility = Visibility.Collapsed;
        HeaderProjectNameDisplay.Visibility = Visibility.Collapsed;
        HeaderProjectEditRow.Visibility = Visibility.Visible;
        HeaderProjectEditor.Focus();
        HeaderProjectEditor.SelectAll();
        e.Handled = true;
    }

    private void CancelProjectName_Click(object sender, RoutedEventArgs e)
    {
        CancelProjectNameEdit();
    }

    /// <summary>
    /// Refuses to close the editor while a save is in progress.
    /// </summary>
    private void CancelProjectNameEdit()
    {
        if (_savingProjectName)
        {
            return;
        }

        _editingProjectId = null;
        HeaderProjectEditRow.Visibility = Visibility.Collapsed;
        HeaderProjectEditError.Visibility = Visibility.Collapsed;
        HeaderProjectNameDisplay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Escape cancels and returns focus to the name display; Enter saves. Both mark the key
    /// handled.
    /// </summary>
    private async void ProjectNameEditor_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelProjectNameEdit();
            HeaderProjectNameDisplay.Focus();
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SaveProjectNameEditAsync();
        }
    }

    private async void SaveProjectName_Click(object sender, RoutedEventArgs e)
    {
        await SaveProjectNameEditAsync();
    }

    /// <summary>
    /// Saves only if an edit is open and no save is running. If the project changed since editing
    /// began, the edit is discarded instead of renaming the wrong project.
    /// </summary>
    private async Task SaveProjectNameEditAsync()
    {
        if (_savingProjectName || _editingProjectId is not Guid projectId)
        {
            return;
        }
        if (projectId != _viewModel.State.ProjectId)
        {
            CancelProjectNameEdit();
            return;
        }

        string proposed = HeaderProjectEditor.Text.Trim();
        // A name that is empty after trimming shows an error and keeps the editor open.
        if (proposed.Length == 0)
        {
            ShowProjectNameError(IsArabic ? "أدخل اسم المشروع" : "Enter a project name");
            HeaderProjectEditor.Focus();
            return;
        }

        _savingProjectName = true;
        HeaderProjectEditRow.IsEnabled = false;
        try
        {
            await RenameCurrentProjectAsync(proposed);
            // The flag must be cleared before CancelProjectNameEdit, which returns early while a
            // save is flagged and would otherwise leave the editor open.
            _savingProjectName = false;
            CancelProjectNameEdit();
            UpdateHeaderProjectStatus();
            HeaderProjectNameDisplay.Focus();
        }
        catch (Exception ex)
        {
            // On failure, the exception message is shown and the edit row stays open with the
            // typed text. The finally block re-enables the row.
            ShowProjectNameError(ex.Message);
        }
        finally
        {
            _savingProjectName = false;
            HeaderProjectEditRow.IsEnabled = true;
        }
    }
}
