/*
 * A XAML markup extension that hands every use the same FontFamily instance, created once per
 * application run.
 */
using System.Windows.Markup;
using System.Windows.Media;

namespace RenriRio.Wpf;

/// <summary>{wpf:UiFont}: the interface font of the app.</summary>
[MarkupExtensionReturnType(typeof(FontFamily))]
public sealed class UiFont : MarkupExtension
{
    private static readonly FontFamily Family = new("Segoe UI");

    public override object ProvideValue(System.IServiceProvider serviceProvider) => Family;
}
