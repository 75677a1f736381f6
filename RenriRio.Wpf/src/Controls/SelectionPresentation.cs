/*
 * Declares an attached string property named Caption with an empty-string default, which any
 * element can carry and read back through the static get and set accessors.
 */
using System.Windows;
namespace RenriRio.Wpf.Controls;
public static class SelectionPresentation
{
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.RegisterAttached("Caption", typeof(string), typeof(SelectionPresentation), new FrameworkPropertyMetadata(string.Empty));
    public static string GetCaption(DependencyObject element) => (string)element.GetValue(CaptionProperty);
    public static void SetCaption(DependencyObject element, string value) => element.SetValue(CaptionProperty, value);
}
