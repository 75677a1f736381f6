/*
 * Two WPF value converters translate English procurement text into Arabic for display. One fixes
 * its language when constructed and maps whole labels, while the other asks a callback on every
 * conversion and rewrites phrases inside longer text.
 */
using System.Globalization; using System.Windows.Data; namespace RenriRio.Wpf;
public sealed class ProcurementLabelConverter(bool arabic):IValueConverter
{
 /// <summary>
 /// Lookup is exact and case-sensitive, so "mechanical" or "Mechanical systems" passes through
 /// unchanged, as do non-string values.
 /// </summary>
 static readonly Dictionary<string,string> Labels=new(StringComparer.Ordinal){["All disciplines"]="كل التخصصات",["All packages"]="كل الحزم",["All families"]="كل العائلات",["Mechanical"]="ميكانيكا",["Electrical"]="كهرباء"};
 public object Convert(object? value,Type targetType,object? parameter,CultureInfo culture)=>arabic&&value is string text&&Labels.TryGetValue(text,out var ar)?ar:value!;
 /// <summary>
 /// Binding.DoNothing leaves the bound source unchanged on two-way bindings.
 /// </summary>
 public object ConvertBack(object? value,Type targetType,object? parameter,CultureInfo culture)=>Binding.DoNothing;
}
public sealed class ProcurementReasonConverter(Func<bool> isArabic):IValueConverter
{
 public object Convert(object? value,Type targetType,object? parameter,CultureInfo culture)
 {var text=value as string??"";if(!isArabic())return text;
  var map=new[]{("PROJECT APPROVED VENDOR","مورد معتمد للمشروع"),("PROJECT APPROVED MANUFACTURER","مصنع معتمد للمشروع"),("SPECIFIED IN PROJECT SPECS","محدد بمواصفات المشروع"),("PREVIOUSLY USED ON THIS PROJECT","سبق اعتماده بهذا المشروع"),("PREVIOUS VERIFIED QUOTATION","عرض أسعار سابق موثّق"),("VERIFIED FAMILY MATCH","تطابق موثّق للعائلة"),("MANUFACTURER DIRECTORY","دليل المصنعين"),("CONFIRM PRODUCT / LOCAL AVAILABILITY","تحقق من المنتج والتوافر المحلي"),("NEEDS VERIFICATION","يحتاج إلى التحقق"),("NO VERIFIED SALES CONTACT","لا توجد جهة مبيعات موثّقة"),("INTERNATIONAL / CROSS-BORDER","مورد دولي / عبر الحدود"),("Project Sales contact available","جهة مبيعات مشروعات متاحة"),("Sales contact available","جهة مبيعات متاحة"),("Authorized distributor","موزع معتمد"),("Engineer-confirmed supplier","مورد أكده المهندس")};
  // Replacements ignore case and run in array order, so "Project Sales contact available" is
  // translated before "Sales contact available" can rewrite part of it.
  foreach(var (from,to) in map)text=text.Replace(from,to,StringComparison.OrdinalIgnoreCase);return text;}
 public object ConvertBack(object? value,Type targetType,object? parameter,CultureInfo culture)=>Binding.DoNothing;
}
