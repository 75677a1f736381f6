using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

/// <summary>
/// The source of one cost evidence: file, location and raw text, with the page it came from
/// cropped around the recorded region when the source can be shown as an image.
/// </summary>
internal sealed class SourceEvidenceView : Border
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp"];

    public SourceEvidenceView(CostEvidence evidence, CostEvidenceSourceMetadata? metadata)
    {
        Background = new SolidColorBrush(Color.FromRgb(248, 251, 255));
        BorderBrush = new SolidColorBrush(Color.FromRgb(212, 226, 240));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(12);
        var image = new Image { Stretch = Stretch.Uniform, MaxHeight = 360, Margin = new Thickness(0, 8, 0, 0) };
        var layout = new StackPanel();
        layout.Children.Add(new TextBlock { Text = Path.GetFileName(evidence.SourceFile), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        layout.Children.Add(new TextBlock { Text = evidence.SourceLocation, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
        if (metadata?.RawSourceText is { Length: > 0 } raw)
            layout.Children.Add(new TextBlock { Text = raw, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        layout.Children.Add(image);
        Child = layout;
        Loaded += async (_, _) =>
        {
            var values = new Dictionary<string, string>(metadata?.Fields ?? new Dictionary<string, string>());
            if (metadata?.SourceBounds is { Length: > 0 } bounds) values["__SourceBounds"] = bounds;
            using var cache = new ReadingSourceCache();
            try { image.Source = await cache.GetAsync(evidence.SourceFile, metadata?.SourcePage ?? 1, values); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException)
            {
                image.Source = null;
            }
        };
    }

    /// <summary>
    /// A page of a source document as a bitmap: the rendered page image when one was kept, the
    /// source itself when it is an image, or the page rendered from a PDF; null otherwise.
    /// </summary>
    public static async Task<BitmapSource?> LoadBitmapAsync(string sourceFile, int page, string renderedPage)
    {
        if (File.Exists(renderedPage)) return Load(File.OpenRead(renderedPage));
        if (!File.Exists(sourceFile)) return null;
        var extension = Path.GetExtension(sourceFile).ToLowerInvariant();
        if (ImageExtensions.Contains(extension)) return Load(File.OpenRead(sourceFile));
        if (extension != ".pdf") return null;
        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(sourceFile));
        var pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        if (page < 1 || page > pdf.PageCount) return null;
        using var pdfPage = pdf.GetPage((uint)(page - 1));
        using var rendered = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await pdfPage.RenderToStreamAsync(rendered);
        return Load(rendered.AsStreamForRead());
    }

    private static BitmapSource Load(Stream stream)
    {
        using (stream)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}
