/*
 * Loads page bitmaps for a source file and returns either the whole page or a cropped region with
 * the source bounds outlined in blue. A single-slot semaphore lets only one GetAsync run at a
 * time, guarding the page dictionary and the disposed flag. The `__RenderedPage`,
 * `__SourceBounds`, `__SourceWidth` and `__SourceHeight` entries of the values dictionary drive
 * loading and cropping.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Text.Json;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

internal sealed class ReadingSourceCache : IDisposable
{
    /// <summary>
    /// Bitmaps keyed by file and page joined with '|', capped at five entries by GetAsync.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> pages = [];
    private readonly SemaphoreSlim gate = new(1, 1);

    private bool disposed;

    public async Task<BitmapSource?> GetAsync(string file, int page, IReadOnlyDictionary<string, string> values)
    {
        await gate.WaitAsync();
        try
        {
            if (disposed) return null;
            var key = file + "|" + page;
            if (!pages.TryGetValue(key, out var bitmap))
            {
                bitmap = await SourceEvidenceView.LoadBitmapAsync(file, page, values.GetValueOrDefault("__RenderedPage", ""));
                // At five entries the first key in dictionary enumeration order is dropped before
                // adding, so the cache never exceeds five.
                if (pages.Count >= 5) pages.Remove(pages.Keys.First());
                pages[key] = bitmap;
            }
            if (bitmap is null) return null;
            var rawBounds = values.GetValueOrDefault("__SourceBounds", "");
            DocumentBoundingBox? bounds = null;
            if (rawBounds.StartsWith('{'))
            {
                try { bounds = JsonSerializer.Deserialize<DocumentBoundingBox>(rawBounds, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } catch (JsonException) { }
            }
            else
            {
                // Otherwise bounds must be exactly four comma-separated invariant-culture numbers,
                // passed in order to the DocumentBoundingBox constructor; anything else leaves
                // bounds null and the full page is returned.
                var parts = rawBounds.Split(',');
                if (parts.Length == 4 && parts.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                {
                    var n = parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                    bounds = new(n[0], n[1], n[2], n[3]);
                }
            }
            if (bounds is null) return bitmap;
            // Without explicit sizes, width falls back to the bounds width when Left is 0, else
            // the bitmap width, and height keeps the bitmap's aspect: a 1200x1600 bitmap with
            // width 600 gives height 800 and scale 2.
            var sourceWidth = double.TryParse(values.GetValueOrDefault("__SourceWidth", ""), CultureInfo.InvariantCulture, out var w) ? w : bounds.Left == 0 ? bounds.Width : bitmap.PixelWidth;
            var sourceHeight = double.TryParse(values.GetValueOrDefault("__SourceHeight", ""), CultureInfo.InvariantCulture, out var h) ? h : sourceWidth * bitmap.PixelHeight / bitmap.PixelWidth;
            if (sourceWidth <= 0 || sourceHeight <= 0) return bitmap;
            var scaleX = bitmap.PixelWidth / sourceWidth; var scaleY = bitmap.PixelHeight / sourceHeight;
            // Pads the crop by 12 px sideways and 28 px vertically, clamped to the bitmap; Left
            // 100 at scale 2 gives x 188.
            var x = Math.Clamp((int)(bounds.Left * scaleX) - 12, 0, bitmap.PixelWidth - 1);
            var y = Math.Clamp((int)(bounds.Top * scaleY) - 28, 0, bitmap.PixelHeight - 1);
            // Right and bottom are at least one past x and y, so the crop is never empty.
            var right = Math.Clamp((int)(bounds.Right * scaleX) + 12, x + 1, bitmap.PixelWidth);
            var bottom = Math.Clamp((int)(bounds.Bottom * scaleY) + 28, y + 1, bitmap.PixelHeight);
            var crop = new CroppedBitmap(bitmap, new(x, y, right - x, bottom - y)); crop.Freeze();
            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(crop, new(0, 0, crop.PixelWidth, crop.PixelHeight));
                // The outline is placed relative to the crop, at least 1 px in, with each side at
                // most the crop size minus 2.
                dc.DrawRectangle(null, new(System.Windows.Media.Brushes.DodgerBlue, 2), new(Math.Max(1, bounds.Left * scaleX - x), Math.Max(1, bounds.Top * scaleY - y), Math.Min(bounds.Width * scaleX, crop.PixelWidth - 2), Math.Min(bounds.Height * scaleY, crop.PixelHeight - 2)));
            }
            var target = new RenderTargetBitmap(crop.PixelWidth, crop.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(visual); target.Freeze(); return target;
        }
        finally { gate.Release(); }
    }

    public void Dispose()
    {
        disposed = true;
        pages.Clear();
    }
}
