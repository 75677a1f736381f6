/*
 * Two one-way converters that turn a status value into display text. The arabic delegate is called
 * on each conversion, so a language change shows up at the next binding update.
 */
using System.Windows.Data;

namespace RenriRio.Wpf;

internal sealed class QsStatusConverter(Func<bool> arabic) : IValueConverter
{
    /// <summary>
    /// In English the value passes through unchanged and unconverted. In Arabic, "No Analysis" and
    /// "Available" share one label, unknown statuses show their own text, and null gets a fallback
    /// Arabic label.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => arabic() ? value?.ToString() switch
        {
            "Linked" => "مرتبط",
            "Matched" => "مطابق",
            "Review" => "مراجعة",
            "No Analysis" or "Available" => "متاح",
            _ => value?.ToString() ?? "لم يُراجع"
        } : value;

    /// <summary>
    /// Returns Binding.DoNothing, so edits never flow back to the status source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}

internal sealed class QsStatusDetailConverter(Func<bool> arabic) : IValueConverter
{
    /// <summary>
    /// Always yields a sentence or a string: known statuses get a language-specific explanation,
    /// unknown statuses show their own text, and null gives an empty string.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value?.ToString() switch
        {
            "Linked" => arabic() ? "مرتبط بتحليل محفوظ للمشروع؛ لا يعني اكتمال الأسعار." : "Linked to a saved project analysis; this does not certify pricing completeness.",
            "Matched" => arabic() ? "تمت مطابقة قالب تحليل؛ راجع المدخلات والأسعار." : "An analysis template has been matched; review its inputs and rates.",
            "Review" => arabic() ? "مطابقة التحليل أو مدخلاته تحتاج مراجعة." : "Analysis matching or inputs require review.",
            "Available" or "No Analysis" => arabic() ? "يمكن إنشاء تحليل؛ لا يوجد ربط معتمد حاليًا." : "Analysis is available to create; no approved link is currently recorded.",
            _ => value?.ToString() ?? ""
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
