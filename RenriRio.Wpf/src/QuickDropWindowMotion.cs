using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenriRio.Wpf;

/// <summary>
/// The shell's hand-over to the Quick Drop box: the window content shrinks and fades toward the
/// box's screen point and the window hides; a restore grows it back from that point. RestoreLive
/// drops any running motion and leaves the window at full size and opacity.
/// </summary>
internal sealed class QuickDropWindowMotion(Window window)
{
    private static readonly Duration Span = TimeSpan.FromMilliseconds(220);
    private const double Collapsed = 0.18;
    private ScaleTransform? _scale;

    /// <summary>Prepares the transform before the first hand-over, so the first motion starts at once.</summary>
    public Task WarmAsync()
    {
        EnsureTransform();
        return Task.CompletedTask;
    }

    public async Task EnterAsync(Point screenPoint, Action settled, CancellationToken token)
    {
        var scale = EnsureTransform();
        Aim(screenPoint);
        await AnimateAsync(scale, 1, Collapsed, 1, 0, token);
        window.Hide();
        settled();
    }

    public async Task RestoreAsync(Point screenPoint, CancellationToken token)
    {
        var scale = EnsureTransform();
        Aim(screenPoint);
        scale.ScaleX = scale.ScaleY = Collapsed;
        window.Opacity = 0;
        window.Show();
        await AnimateAsync(scale, Collapsed, 1, 0, 1, token);
        RestoreLive();
    }

    public void RestoreLive()
    {
        if (_scale is { } scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = scale.ScaleY = 1;
        }
        window.BeginAnimation(UIElement.OpacityProperty, null);
        window.Opacity = 1;
    }

    private ScaleTransform EnsureTransform()
    {
        if (_scale is not null) return _scale;
        _scale = new ScaleTransform(1, 1);
        if (window.Content is UIElement content) content.RenderTransform = _scale;
        return _scale;
    }

    /// <summary>The motion is centred on the box: its screen point as a fraction of the window.</summary>
    private void Aim(Point screenPoint)
    {
        if (window.Content is not UIElement content || window.ActualWidth <= 0 || window.ActualHeight <= 0) return;
        content.RenderTransformOrigin = new Point(
            Math.Clamp((screenPoint.X - window.Left) / window.ActualWidth, 0, 1),
            Math.Clamp((screenPoint.Y - window.Top) / window.ActualHeight, 0, 1));
    }

    private Task AnimateAsync(ScaleTransform scale, double fromScale, double toScale, double fromOpacity, double toOpacity, CancellationToken token)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var size = new DoubleAnimation(fromScale, toScale, Span) { EasingFunction = ease };
        var fade = new DoubleAnimation(fromOpacity, toOpacity, Span) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
        fade.Completed += (_, _) => { window.Opacity = toOpacity; done.TrySetResult(); };
        var registration = token.Register(() => window.Dispatcher.BeginInvoke(() =>
        {
            RestoreLive();
            done.TrySetCanceled(token);
        }));
        _ = done.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, size);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, size);
        window.BeginAnimation(UIElement.OpacityProperty, fade);
        return done.Task;
    }
}
