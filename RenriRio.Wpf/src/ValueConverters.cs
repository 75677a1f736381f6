/*
 * Two one-way WPF binding converters turn bound values into display text, using Arabic strings
 * when their Language is Arabic. Otherwise they fall back to the incoming text. Language is a
 * per-instance setting read on every conversion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf;

public sealed class LocalizedCurrencyNameConverter : IValueConverter
{
    /// <summary>
    /// Lookup ignores case, so code "egp" still finds its Arabic name; unlisted codes keep the
    /// currency's own Name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ArabicNames =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EGP"] = "الجنيه المصري",
            ["SAR"] = "الريال السعودي",
            ["AED"] = "الدرهم الإماراتي",
            ["KWD"] = "الدينار الكويتي",
            ["USD"] = "الدولار الأمريكي",
        };
    public AppLanguage Language { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or any other type yields empty text instead of an exception.
        if (value is not ProjectCurrencyInfo currency)
        {
            return string.Empty;
        }

        var name = Language == AppLanguage.Arabic && ArabicNames.TryGetValue(currency.Code, out var arabicName)
            ? arabicName
            : currency.Name;
        return $"{currency.Code} — {name}";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
public sealed class LocalizedUiTextConverter : IValueConverter
{
    /// <summary>
    /// Keys must match exactly, including case; unlisted text passes through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> Arabic = new(StringComparer.Ordinal)
    {
        ["All Items"] = "كل البنود",
        ["All Stages"] = "كل المراحل",
        ["First Fix"] = "المرحلة الأولى",
        ["Second Fix"] = "المرحلة الثانية",
        ["Final Fix"] = "المرحلة النهائية",
        ["Equipment"] = "المعدات",
        ["Testing & Commissioning"] = "الاختبار والتشغيل",
        ["Mixed"] = "مختلط",
        ["Unclassified"] = "غير مصنف",
    };
    public AppLanguage Language { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null becomes an empty string, which has no entry, so empty text is returned.
        var key = value?.ToString() ?? string.Empty;
        return Language == AppLanguage.Arabic && Arabic.TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>
    /// Returning Binding.DoNothing leaves the source unchanged when a target edits the text.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
