/*
 * Gives a WPF window that uses WindowChrome without transparency a desktop-composition frame.
 * Attach sets a one-unit glass frame and hooks three window events, and each hook calls Apply.
 * Apply needs a window handle and enabled composition; it then asks DWM to extend the frame one
 * pixel into the client area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;

namespace RenriRio.Wpf.MepTools;

internal static class NativeToolWindowShadow
{
    private struct Margins { public int Left, Right, Top, Bottom; }

    [DllImport("dwmapi.dll")]
    private static extern int DwmIsCompositionEnabled([MarshalAs(UnmanagedType.Bool)] out bool enabled);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr window, ref Margins margins);

    public static void Attach(Window window)
    {
        // Transparent windows and windows without a WindowChrome return unchanged; the pattern
        // binds chrome only when one is set.
        if (window.AllowsTransparency || WindowChrome.GetWindowChrome(window) is not { } chrome)
        {
            return;
        }

        chrome.GlassFrameThickness = new Thickness(1);
        // Apply needs a native handle, so the first call waits for SourceInitialized; restoring to
        // Normal and DPI changes apply the settings again.
        window.SourceInitialized += (_, _) => Apply(window);
        window.StateChanged += (_, _) => { if (window.WindowState == WindowState.Normal) Apply(window); };
        window.DpiChanged += (_, _) => Apply(window);
    }

    private static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // A nonzero result from DwmIsCompositionEnabled or disabled composition skips both DWM
        // calls; their own results are ignored.
        if (handle == IntPtr.Zero || DwmIsCompositionEnabled(out var enabled) != 0 || !enabled)
        {
            return;
        }

        var policy = 2;
        DwmSetWindowAttribute(handle, 2, ref policy, sizeof(int));
        var margins = new Margins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
        DwmExtendFrameIntoClientArea(handle, ref margins);
    }
}
