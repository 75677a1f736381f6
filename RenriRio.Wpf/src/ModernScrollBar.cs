using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RenriRio.Wpf;

/// <summary>
/// Enabled="True" on a ScrollViewer gives its scroll bars the slim look of the app.
/// </summary>
public static class ModernScrollBar
{
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled", typeof(bool), typeof(ModernScrollBar), new PropertyMetadata(false, EnabledChanged));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    private static void EnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not FrameworkElement viewer) return;
        if ((bool)e.NewValue)
            viewer.Resources[typeof(ScrollBar)] = SlimStyle;
        else
            viewer.Resources.Remove(typeof(ScrollBar));
    }

    private static readonly Style SlimStyle = CreateSlimStyle();

    private static Style CreateSlimStyle()
    {
        var style = new Style(typeof(ScrollBar));
        style.Setters.Add(new Setter(UIElement.OpacityProperty, 0.8));
        var vertical = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Vertical };
        vertical.Setters.Add(new Setter(FrameworkElement.WidthProperty, 10.0));
        vertical.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 10.0));
        var horizontal = new Trigger { Property = ScrollBar.OrientationProperty, Value = Orientation.Horizontal };
        horizontal.Setters.Add(new Setter(FrameworkElement.HeightProperty, 10.0));
        horizontal.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 10.0));
        style.Triggers.Add(vertical);
        style.Triggers.Add(horizontal);
        style.Seal();
        return style;
    }
}
