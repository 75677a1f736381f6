/*
 * Declares two attached properties, Icon and IconBrush, that any element can carry without
 * subclassing. Elements that never set them read Info and DodgerBlue. The static Set/Get pairs are
 * the accessor methods WPF and XAML expect for attached properties, and each simply writes or
 * reads the registered value on the target.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenriRio.Wpf.Controls;

public static class BreakdownRibbon {
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached("Icon", typeof(EngineeringIconKind), typeof(BreakdownRibbon), new PropertyMetadata(EngineeringIconKind.Info));
    public static readonly DependencyProperty IconBrushProperty = DependencyProperty.RegisterAttached("IconBrush", typeof(Brush), typeof(BreakdownRibbon), new PropertyMetadata(Brushes.DodgerBlue));
    /// <summary>
    /// GetIcon and GetIconBrush cast the stored value back to its registered type; reading an
    /// element that never set a value returns the metadata default.
    /// </summary>
    public static void SetIcon(DependencyObject target, EngineeringIconKind value)=>target.SetValue(IconProperty,value); public static EngineeringIconKind GetIcon(DependencyObject target)=>(EngineeringIconKind)target.GetValue(IconProperty);
    public static void SetIconBrush(DependencyObject target, Brush value)=>target.SetValue(IconBrushProperty,value); public static Brush GetIconBrush(DependencyObject target)=>(Brush)target.GetValue(IconBrushProperty);
}
