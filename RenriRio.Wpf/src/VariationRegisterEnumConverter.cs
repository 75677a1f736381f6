using System;
using System.Globalization;
using System.Windows.Data;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

/// <summary>
/// Shows the enum columns of the variation register (discipline, work stage, type, status) in the
/// language the register last switched to.
/// </summary>
public sealed class VariationRegisterEnumConverter : IValueConverter
{
    public static bool UseArabic { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        VariationStatus status => VariationOrdersControl.LocalStatus(status, UseArabic),
        VariationType type => VariationOrdersControl.LocalType(type, UseArabic),
        WorkStage stage => UseArabic ? WorkStageDisplayNames.Arabic(stage) : WorkStageDisplayNames.English(stage),
        MepDiscipline discipline when UseArabic => discipline switch
        {
            MepDiscipline.Mechanical => "ميكانيكا",
            MepDiscipline.Electrical => "كهرباء",
            _ => "مختلط"
        },
        null => "",
        _ => value.ToString()
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
