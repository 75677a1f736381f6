namespace RenriRio.Wpf.Services;

/// <summary>
/// Provides the shell's pure measurement policy without touching WPF windows,
/// which keeps the later creation and resize arithmetic deterministic.
/// </summary>
internal static class ShellLayoutPolicy
{
    /// <summary>
    /// Produces the physical startup geometry and renderer-independent WPF lower
    /// bounds for a monitor work area. Results are capped by the work area so the
    /// intrinsic minimum never becomes a request to overflow the monitor.
    /// </summary>
    internal static StartupBounds Startup(
        int left,
        int top,
        int workWidth,
        int workHeight,
        double dpiX,
        double dpiY)
    {
        // NaN, infinity or a non-positive DPI would produce non-finite DIP sizes, so they are
        // rejected before any division.
        if (workWidth <= 0 || workHeight <= 0 || !double.IsFinite(dpiX)
            || !double.IsFinite(dpiY) || dpiX <= 0 || dpiY <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(workWidth), "Valid work-area pixels and DPI are required.");
        }

        const double requestedWidthDip = 960;
        const double requestedHeightDip = 540;
        // Takes 80% of the work area, with at least one pixel. Example: 1920 px gives 1536 px.
        var width = Math.Max(1, (int)Math.Round(workWidth * 0.8));
        var height = Math.Max(1, (int)Math.Round(workHeight * 0.8));
        // Converts physical pixels to DIP at 96 per inch. Example: 1536 px at 144 DPI gives 1024
        // DIP.
        var widthDip = width * 96d / dpiX;
        var heightDip = height * 96d / dpiY;
        // Integer division centres the window. Any odd leftover pixel goes to the right or bottom
        // margin.
        return new StartupBounds(
            left + ((workWidth - width) / 2),
            top + ((workHeight - height) / 2),
            width,
            height,
            widthDip,
            heightDip,
            Math.Min(requestedWidthDip, widthDip),
            Math.Min(requestedHeightDip, heightDip));
    }

    /// <summary>
    /// Returns the deterministic compact header metrics. The two-row layout is
    /// entered only below the one-row demand; above it the spacing and widths
    /// grow with the available width until they reach their full size.
    /// </summary>
    internal static HeaderMetrics Header(double availableDip)
    {
        const double oneRowDemandDip = 736;
        var twoRows = availableDip < oneRowDemandDip;
        // Below the one-row demand this clamps to 0, so the two-row layout uses the minimum sizes;
        // at 1036 DIP and above it reaches 1. Example: 886 DIP gives 0.5, Gap 10 and Currency 154.
        var compaction = Math.Clamp((availableDip - oneRowDemandDip) / 300, 0, 1);
        return new HeaderMetrics(
            twoRows,
            Gap: 6 + (8 * compaction),
            Currency: 116 + (76 * compaction),
            Language: 132 + (12 * compaction),
            History: 72 + (8 * compaction),
            WindowControls: 102 + (6 * compaction));
    }

    /// <summary>Immutable startup bounds.</summary>
    internal readonly record struct StartupBounds(
        int Left,
        int Top,
        int Width,
        int Height,
        double WidthDip,
        double HeightDip,
        double MinimumWidthDip,
        double MinimumHeightDip);

    /// <summary>Immutable header geometry.</summary>
    internal readonly record struct HeaderMetrics(
        bool TwoRows,
        double Gap,
        double Currency,
        double Language,
        double History,
        double WindowControls);
}
