// Stand-in for the native home backdrop: in the product a DirectComposition surface behind the window that presents
// Media Foundation video frames over a retained base bitmap. That renderer is not part of this code. MainWindow creates
// one only when the hero preview has two decoders, which HomeHeroMotionPreview never has, so the constructor refuses
// and every other member does nothing: the window keeps its WPF fallback content.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenriRio.Wpf.Controls;

public sealed class HomeNativeBackground : IDisposable
{
    public HomeNativeBackground(Window owner, MediaPlayer[] decoders, BitmapSource? poster) =>
        throw new PlatformNotSupportedException("The native home video backdrop is not included in this build.");

    public int MediaSurfaceCount => 0;
    public long Updates => 0;

    /// <summary>Extends (or restores) the window frame into the client area; nothing to do without the native surface.</summary>
    public static void ExtendClient(nint hwnd, bool extend) { }

    public void CheckDevice() { }
    public void SetActive(bool active) { }
    public void UpdateBase(BitmapSource bitmap) { }
    public void Place(Point screenOrigin, Size pixelSize, bool forceZOrder) { }
    public void UpdateVideo(Rect design, DpiScale dpi, bool rightToLeft, HomeHeroMotionPreview preview) { }
    public Task CommitPresentationAsync() => Task.CompletedTask;
    public void Dispose() { }
}
