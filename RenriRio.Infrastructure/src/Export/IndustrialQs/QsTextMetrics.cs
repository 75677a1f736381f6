/*
 * Measures text in pixels for print layout through Windows GDI and user32 calls on one memory
 * device context created with the instance. Height selects a cached font into that context and has
 * DrawTextW compute a bounding rectangle without drawing, caching results. Width returns a
 * single-line extent from GetTextExtentPoint32W. Both restore the previously selected object
 * afterward, and Dispose deletes every cached font and then the context.
 */
using System.Runtime.InteropServices;
namespace RenriRio.Infrastructure.Export.IndustrialQs;

internal sealed class QsTextMetrics : IDisposable
{
    private readonly nint dc = CreateCompatibleDC(nint.Zero);
    private readonly Dictionary<(string Family, double Points, bool Bold), nint> fonts = new();
    private readonly Dictionary<(string Text, string Family, double Points, bool Bold, int Width, bool Wrap, bool Rtl), double> heights = new();

    public double Height(string text, string family, double points, bool bold, double width, bool wrap, bool rtl)
    {
        // Width is truncated to int in the key, so widths 120.4 and 120.9 share one cached height.
        var key = (text, family, points, bold, (int)width, wrap, rtl);
        if (heights.TryGetValue(key, out var cached)) return cached;
        var previous = SelectObject(dc, Font(family, points, bold));
        try
        {
            const uint calcRect = 0x00000400, noPrefix = 0x00000800;
            // Only Right is set; with the calculate flag, DrawTextW grows Bottom to fit the text.
            // A width of zero or less becomes 1.
            var rect = new Rect { Right = Math.Max(1, (int)width) };
            // 0x10 is word break, 0x20 is single line and 0x20000 is right-to-left reading order.
            var alignAndWrap = noPrefix | (wrap ? 0x00000010u : 0x00000020u) | (rtl ? 0x00020000u : 0u);
            var measured = DrawTextW(dc, text, text.Length, ref rect, calcRect | alignAndWrap);
            // A zero result is accepted for blank or whitespace text.
            if (measured == 0 && !string.IsNullOrWhiteSpace(text)) throw new IOException("Windows could not measure workbook text for the print layout.");
            // Height is at least one line of the font size at 96 DPI: 12 pt gives 16 px.
            var value = Math.Max(rect.Bottom - rect.Top, points * 96.0 / 72.0);
            // Entries are never evicted. Text over 512 characters, or anything after 4096 entries,
            // is measured but not stored.
            if (text.Length <= 512 && heights.Count < 4096) heights.Add(key, value);
            return value;
        }
        finally { SelectObject(dc, previous); }
    }

    public double Width(string text, string family, double points, bool bold)
    {
        var previous = SelectObject(dc, Font(family, points, bold));
        try { GetTextExtentPoint32W(dc, text, text.Length, out var size); return size.X; }
        finally { SelectObject(dc, previous); }
    }

    private nint Font(string family, double points, bool bold)
    {
        var key = (family, points, bold);
        // A negative height asks for character height in pixels: 10.5 pt gives ceil(14) = 14.
        // Weight is 700 for bold and 400 otherwise.
        return fonts.TryGetValue(key, out var value) ? value : fonts[key] = CreateFontW(-(int)Math.Ceiling(points * 96.0 / 72.0), 0, 0, 0, bold ? 700 : 400, 0, 0, 0, 1, 0, 0, 0, 0, family);
    }
    public void Dispose() { foreach (var f in fonts.Values) DeleteObject(f); DeleteDC(dc); }

    [StructLayout(LayoutKind.Sequential)] private struct Size { public int X, Y; }
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateFontW(int height,int width,int escapement,int orientation,int weight,uint italic,uint underline,uint strike,uint charset,uint precision,uint clip,uint quality,uint pitch,string face);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc,nint obj);[DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);[DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll", CharSet=CharSet.Unicode)] private static extern bool GetTextExtentPoint32W(nint dc,string text,int count,out Size size);
    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] private static extern int DrawTextW(nint dc,string text,int count,ref Rect rect,uint format);
}
