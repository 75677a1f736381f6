using System.Globalization;
using System.Windows.Data;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

/// <summary>Colours a tender status with the shared status palette; non-state values convert to nothing.</summary>
internal sealed class TenderStatusBrushConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TenderPricingState state ? EngineeringWorkspaceUi.Brush(TenderWorkspaceUi.StatusColor(state)) : null;

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>Shows the count of pending add-ons as a "+n" badge.</summary>
internal sealed class TenderAddOnCountConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int count ? "+" + count.ToString(culture) : "";

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
