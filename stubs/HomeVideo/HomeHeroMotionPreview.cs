// Stand-in for the home page's hero motion preview: the product plays two decoded hero videos here and hands their
// frames to a native DirectComposition / Media Foundation backdrop (HomeNativeBackground). Neither the videos nor that
// renderer ship with this code, so this preview has no decoders: it stays an empty 16:9 surface, reports the native
// backdrop as off, and MainWindow keeps its WPF home content (blueprint paper, copy card) as the fallback.
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenriRio.Wpf;

public sealed class HomeHeroMotionPreview : Border, IDisposable
{
    public HomeHeroMotionPreview()
    {
        // The home layout sizes the viewport 16:9 and scales this surface into it.
        Width = 1920;
        Height = 1080;
        IsHitTestVisible = false;
    }

    public event Action? PresentationChanged;
    public event Action? NativeHealthCheck;
    public event Action? NativeBackendAbandoning;

    /// <summary>No decoders: the native backdrop is never created.</summary>
    public MediaPlayer[] Decoders { get; } = [];
    public BitmapSource? PosterBitmap => null;
    public bool NativeBackgroundEnabled { get; private set; }
    public bool NativeDecodedFrameReady => false;
    public bool NeedsNativePresentationCommit => false;
    public bool Running { get; private set; }
    public bool NativePresentationActive { get; set; }
    public int NativeSurfaceCount { get; set; }
    public int NativeSurfaceCreationCount { get; set; }
    public long NativePresentationUpdates { get; set; }

    public void SetRunning(bool running) => Running = running;

    public void HoldMotionPoster() { }

    public Task ReleaseMotionPosterAsync() => Task.CompletedTask;

    public void MarkNativeFrameCommitted() { }

    /// <summary>Turns the native backdrop off for good; the window shows its WPF content.</summary>
    public void FallbackToWpf(Exception reason)
    {
        if (!NativeBackgroundEnabled) return;
        NativeBackgroundEnabled = false;
        NativeBackendAbandoning?.Invoke();
        PresentationChanged?.Invoke();
    }

    public void Dispose() => Running = false;
}
