/*
 * Turns code-style strings into display labels for WPF bindings, in English or Arabic. Convert
 * stringifies the bound value, with null becoming an empty string, and passes it to Label with the
 * language fixed at construction. Label first produces an English label, then, for Arabic only,
 * maps that label to Arabic.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;
using RenriRio.Core.Domain;

namespace RenriRio.Wpf;

internal sealed class CommercialDisplay(AppLanguage language) : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Label(value?.ToString() ?? "", language);

    /// <summary>
    /// Returning Binding.DoNothing leaves the source value unchanged, so this converter is
    /// display-only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;

    internal static string Label(string value, AppLanguage language)
    {
        // Known codes get fixed English labels; any other value has underscores turned into spaces
        // and a space inserted at each lowercase-to-uppercase boundary, so "PurchaseOrder" becomes
        // "Purchase Order".
        var english = value switch
        {
            "CoreItem" => "Main Item",
            "MaterialPriceList" or "PriceList" => "Price List",
            "PreviousTenderBreakdown" => "Previous Tender",
            "PPR PIPE SYSTEM" or "PPR_PIPE_SYSTEM" => "PPR Pipes & Fittings",
            "NeedsReview" => "Needs Review",
            _ => Regex.Replace(value.Replace('_', ' '), "([a-z])([A-Z])", "$1 $2")
        };
        if (language != AppLanguage.Arabic) return english;
        // Keys here are the English labels produced above, not the raw codes, so a new entry must
        // use that English form; unmatched labels fall back to English.
        return english switch
        {
            "Main Item" => "بند رئيسي",
            "Equipment" => "معدات",
            "Accessory" => "ملحق",
            "Fitting" => "قطعة توصيل",
            "Fittings" => "قطع توصيل",
            "Support" => "دعامات",
            "Control" => "تحكم",
            "Service" => "خدمة",
            "Labor" => "عمالة",
            "Installation" => "تركيب",
            "Testing" => "اختبارات",
            "Price List" => "قائمة أسعار",
            "Quotation" => "عرض سعر",
            "Purchase Order" => "أمر شراء",
            "Payment Order" => "مستند صرف",
            "Invoice" => "فاتورة",
            "Previous Tender" => "مناقصة سابقة",
            "Previous Project" => "مشروع سابق",
            "Not Stated" => "غير مذكورة",
            "Included" => "شاملة",
            "Excluded" => "غير شاملة",
            "Verified" => "معتمد",
            "Imported" => "مستورد",
            "Needs Review" => "للمراجعة",
            "PPR Pipes & Fittings" => "مواسير ووصلات PPR",
            _ => english
        };
    }
}
