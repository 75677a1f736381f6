/*
 * Loads PNG icons by id from the Assets/Utilities resources of the application assembly and wraps
 * them in fixed-size Image elements that ignore hit testing. Each decoded bitmap is cached per id.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenriRio.Wpf.MepTools;

internal static class PremiumToolArt
{
    /// <summary>
    /// Ordinal, case-sensitive cache shared by every call, with no locking; a second lookup of the
    /// same id reuses the frozen bitmap.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> Images = new(StringComparer.Ordinal);
    internal static Image Icon(string id, double size)
    {
        if (!Images.TryGetValue(id, out var source))
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri($"pack://application:,,,/{typeof(App).Assembly.GetName().Name};component/Assets/Utilities/{id}.png");
            // OnLoad decodes the whole image during EndInit, so Freeze can follow, and 256 pixels
            // of decode width bounds memory per icon.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 256;
            bitmap.EndInit();
            bitmap.Freeze();
            source = bitmap;
            Images.Add(id, bitmap);
        }
        // A new Image is made on each call, because one element can have only one parent;
        // LeftToRight keeps icons unmirrored in right-to-left layouts.
        var image = new Image
        {
            Source = source,
            Width = size, Height = size, Stretch = Stretch.Uniform,
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            IsHitTestVisible = false
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }
}
