/*
 * Turns free-text cost line data into canonical forms. Parse runs the shared MEP extractor over
 * the description and lets any non-blank supplied attribute override what was detected, then
 * normalizes size, unit and currency. The helpers also work on their own; for example,
 * CostReadingRow uses ParseDecimal for quantity and rate. Unit, currency and size inputs that
 * match no known form come back in their normalized text rather than being rejected. Number and
 * date parsing try invariant culture before current culture and return null when nothing parses.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// KC normalization and deterministic extraction owned by the Cost core. It deliberately aliases
/// the established MEP taxonomy rather than adding another material/size vocabulary.
/// </summary>
public static class CostTechnicalNormalizer
{
    /// <summary>
    /// A single extractor instance is shared by every call.
    /// </summary>
    private static readonly MepStructuredEntityExtractor Extractor = new();

    public static CostTechnicalAttributes Parse(string description, string material = "", string size = "",
        string capacity = "", string rating = "", string voltage = "", string power = "", string unit = "",
        string currency = "")
    {
        MepCostIdentity id = Extractor.Parse(description, unit, "", null);
        return new CostTechnicalAttributes(
            id.NormalizedDescriptionEn.Length > 0 ? id.NormalizedDescriptionEn : MepDescriptionNormalizer.Normalize(description),
            First(material, id.Material), NormalizeSize(First(size, id.NormalizedSize)),
            First(capacity, id.CapacityValue is null ? "" : $"{id.CapacityValue:0.###} {id.CapacityUnit}"),
            First(rating, id.Rating), First(voltage, id.VoltageValue is null ? "" : $"{id.VoltageValue:0.###} V"),
            First(power, id.PowerKw is null ? "" : $"{id.PowerKw:0.###} kW"), NormalizeUnit(unit), NormalizeCurrency(currency));
    }

    /// <summary>
    /// Matches on normalized, trimmed text; unmatched input returns that normalized text, not the
    /// raw value. For example, "عدد" and "nos" both become "ea".
    /// </summary>
    public static string NormalizeUnit(string value)=>TextNormalizer.Normalize(value).Trim() switch
    {
        "lm" or "meter" or "metre" or "meters" or "metres" or "متر" or "m" or "م" => "m",
        "no" or "ea" or "number" or "nos" or "عدد" or "each" or "قطعة" => "ea",
        "m2" or "م2" or "sqm" or "square meter" or "متر مربع" => "m²",
        "m3" or "م3" or "cum" or "متر مكعب" or "cubic meter" => "m³",
        "kg" or "كجم" or "kilogram" or "كيلوجرام" => "kg",
        "ton" or "tonne" or "طن" => "t",
        "ls" or "lot" or "l s" or "lump sum" or "مقطوعية" => "LS",
        var unit => unit
    };

    public static string NormalizeCurrency(string value)
    {
        string raw=(value ?? "").Trim();
        // Symbols are checked on the raw trimmed text, before normalization and space removal.
        if (raw is "$" or "US$") return "USD"; if (raw=="€") return "EUR"; if (raw=="£") return "GBP";
        // Spaces are removed and the text is upper-cased, so "ريال سعودي" becomes "ريالسعودي" and
        // maps to SAR. An unmatched value is returned as this compacted upper-case key.
        string key=TextNormalizer.Normalize(value).Trim().Replace(" ","",StringComparison.Ordinal).ToUpperInvariant();
        return key switch {"جم" or "LE" or "ج.م" or "L.E" or "EGP" or "جنيه" or "جنيهمصري"=>"EGP",
            "USD" or "دولار"=>"USD","رس" or "ر.س" or "SAR" or "ريالسعودي"=>"SAR",
            "AED" or "درهم" or "درهماماراتي"=>"AED","EUR" or "يورو"=>"EUR","GBP"=>"GBP",_=>key};
    }

    /// <summary>Accepts 150 mm, ملم, مم, DN150 and 6 inch/6 بوصة.</summary>
    public static string NormalizeSize(string value)
    {
        // Digits are westernized, KC-normalized and lowercased so the patterns below see one
        // spelling.
        string text=TextNormalizer.WesternizeDigits(value ?? "").Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();
        text=Regex.Replace(text,"(?:ملم|مم|millimeters?|millimetres?)","mm");
        // Arabic and spelled-out units become "mm" or "in", and a double quote becomes " in ".
        // "inch" stays as it is and is matched later.
        text=Regex.Replace(text,"(?:بوصة|بوصه|inches)","in").Replace("\"", " in ",StringComparison.Ordinal).Trim();
        // Fractions are tried first so a whole part survives. For example, 1-1/2" becomes "1-1/2
        // in", with groups "1" and "1/2", giving "1 1/2 in".
        Match fraction=Regex.Match(text,@"(?<!\d)(?:(\d+)(?:\s+|\s*-\s*))?(\d+\s*/\s*\d+)\s*(?:inch|in)\b");
        if(fraction.Success) return (fraction.Groups[1].Success?fraction.Groups[1].Value+" ":"")+fraction.Groups[2].Value.Replace(" ","",StringComparison.Ordinal)+" in";
        // The first match wins in this order: mm, then DN, then plain inches. For example, "150.0
        // mm" gives "150 mm". Text matching none of these is returned normalized.
        Match mm=Regex.Match(text,@"(?<!\d)(\d+(?:\.\d+)?)\s*mm\b",RegexOptions.IgnoreCase);
        if(mm.Success)return CanonicalNumber(mm.Groups[1].Value)+" mm";
        Match dn=Regex.Match(text,@"\bdn\s*(\d+(?:\.\d+)?)\b",RegexOptions.IgnoreCase);
        if(dn.Success)return "DN"+CanonicalNumber(dn.Groups[1].Value);
        Match inch=Regex.Match(text,@"(?<!\d)(\d+(?:\.\d+)?)\s*(?:inch|in)\b",RegexOptions.IgnoreCase);
        return inch.Success ? CanonicalNumber(inch.Groups[1].Value)+" in" : text;
    }

    /// <summary>Accepts Arabic-Indic digits and both engineering decimal conventions.</summary>
    public static decimal? ParseDecimal(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return null;
        // The Arabic decimal separator becomes '.', the Arabic thousands separator is dropped, and
        // all spaces are removed.
        string v=TextNormalizer.WesternizeDigits(value).Replace('٫','.').Replace("٬",string.Empty,StringComparison.Ordinal).Trim().Replace(" ",string.Empty,StringComparison.Ordinal);
        // An Arabic comma followed by one or two final digits is read as a decimal point, as in
        // "12،5" becoming 12.5. Otherwise it is read as a thousands comma.
        if(v.Contains('،', StringComparison.Ordinal))v=v.Replace('،',Regex.IsMatch(v,"،\\d{1,2}$")?'.':',');
        // Two or more dotted groups of three mean dotted thousands, as in "1.234.567" becoming
        // 1234567. A single group such as "1.234" stays a decimal.
        if(Regex.IsMatch(v,@"^[+-]?\d{1,3}(?:\.\d{3}){2,}$"))v=v.Replace(".","",StringComparison.Ordinal);
        // One comma with one or two digits after it is a decimal comma, as in "12,50" becoming
        // 12.50. "1,234" is left for thousands parsing.
        if(Regex.IsMatch(v,@"^[+-]?\d+,\d{1,2}$"))v=v.Replace(',','.');
        else if(v.Contains(',', StringComparison.Ordinal) && v.Contains('.',StringComparison.Ordinal) && v.LastIndexOf(',')>v.LastIndexOf('.'))v=v.Replace(".","",StringComparison.Ordinal).Replace(',','.');
        const NumberStyles flags=NumberStyles.AllowLeadingWhite|NumberStyles.AllowTrailingWhite|NumberStyles.AllowLeadingSign|NumberStyles.AllowTrailingSign|NumberStyles.AllowDecimalPoint|NumberStyles.AllowThousands|NumberStyles.AllowCurrencySymbol;
        if(decimal.TryParse(v,flags,CultureInfo.InvariantCulture,out var n))return n;
        if(decimal.TryParse(v,flags,CultureInfo.CurrentCulture,out n))return n;
        // As a last resort, commas are stripped and the text is parsed with NumberStyles.Number.
        v=v.Replace(",",string.Empty,StringComparison.Ordinal);
        return decimal.TryParse(v,NumberStyles.Number,CultureInfo.InvariantCulture,out n)?n:null;
    }
    public static DateTimeOffset? ParseDate(string value)
    {
        if(string.IsNullOrWhiteSpace(value))return null;
        // Tries invariant culture, then current culture. A value without an offset is taken as
        // local time.
        if(DateTimeOffset.TryParse(TextNormalizer.WesternizeDigits(value),CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out var invariant))return invariant;
        return DateTimeOffset.TryParse(TextNormalizer.WesternizeDigits(value),CultureInfo.CurrentCulture,DateTimeStyles.AssumeLocal,out var local)?local:null;
    }

    static string FindSize(string normalized)=>Find(normalized,@"(?:\bDN\s*\d+(?:\.\d+)?\b|\b\d+(?:\.\d+)?\s*(?:mm|in|inch)\b)");
    /// <summary>
    /// Returns an empty string when the pattern does not match.
    /// </summary>
    static string Find(string value,string pattern)=>Regex.Match(value,pattern,RegexOptions.IgnoreCase).Value;
    /// <summary>
    /// A non-blank supplied value wins and is trimmed; the detected value is returned untouched.
    /// </summary>
    static string First(string supplied,string detected)=>string.IsNullOrWhiteSpace(supplied)?detected:supplied.Trim();
    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros, so "06.50" becomes "6.5". Unparseable
    /// text is returned as it is.
    /// </summary>
    static string CanonicalNumber(string value)=>decimal.TryParse(value,NumberStyles.Number,CultureInfo.InvariantCulture,out var n)?n.ToString("0.###",CultureInfo.InvariantCulture):value;
}
