/*
 * Turns a price-list cell into a decimal and refuses text whose characters may be OCR misreads or
 * that holds several numbers. Parse maps digits and separators to ASCII and strips currency
 * markers. It then picks the decimal separator from the value itself, or from a column-wide hint
 * that DetectDecimalConvention returns when one convention clearly dominates.
 */
using RenriRio.Core.Classification;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Import;

public static class PriceListNumericParser
{
    public static ParsedDocumentNumber Parse(string? value, char? documentDecimalSeparator = null)
    {
        if (string.IsNullOrWhiteSpace(value)) return new(null, string.Empty, false, false);
        var text = TextNormalizer.WesternizeDigits(value)
            .Replace('،', ',').Replace('٫', '.').Replace('٬', ',').Trim();
        // Known currency codes and two Arabic-script suffix markers are removed first, so "EGP
        // 1,250.00" still parses, while any letter left over flags the cell as confusion.
        var stripped = Regex.Replace(text, @"(?i)\b(?:EGP|LE|USD|SAR|AED|EUR|GBP)\b|ج\s*[.\s]?م|ر\s*[.\s]?س",
                string.Empty).Trim();
        if (stripped.Any(char.IsLetter))
            return new(null, text, false, true);
        text = stripped;
        // Letters such as O/I/l/S/B/Z/G next to digits or separators, and separator-OCR
        // confusions such as "12*65" (comma read as *), are ambiguous: never
        // silently salvage them as an imported price.
        if (Regex.IsMatch(text,
                @"(?:[\d.,][OoIlSBZG]|[OoIlSBZG][\d.,])|(?<=\d)[*_](?=\d)|(?<=\d)-(?=\d)",
                RegexOptions.IgnoreCase))
            return new(null, text, false, true);
        var tokens = Regex.Matches(text, @"[+\-]?\d[\d.,]*");
        // No numeric token is not counted as confusion; two or more, as in "10 20", are flagged
        // rather than picking one.
        if (tokens.Count != 1) return new(null, text, false, tokens.Count > 1);
        var raw = Regex.Replace(text, @"[^0-9.,+\- ]", string.Empty).Replace(" ", string.Empty, StringComparison.Ordinal);
        if (raw.Length == 0 || raw is "+" or "-") return new(null, raw, false, false);
        var lastDot = raw.LastIndexOf('.');
        var lastComma = raw.LastIndexOf(',');
        // When both separators appear, the later one is the decimal: in "1.234,50" the last comma
        // follows the last dot, so the dot is dropped and the result is 1234.50.
        if (lastDot >= 0 && lastComma >= 0) documentDecimalSeparator = lastDot > lastComma ? '.' : ',';
        else
        {
            char single = lastDot >= 0 ? '.' : lastComma >= 0 ? ',' : '\0';
            if (single != '\0')
            {
                var index = raw.LastIndexOf(single);
                var fraction = raw.Length - index - 1;
                // A lone separator followed by one or two digits is decimal, so "12,5" gives 12.5;
                // with three digits, as in "1,234", the caller's hint decides.
                if (fraction is 1 or 2) documentDecimalSeparator = single;
                else if (!documentDecimalSeparator.HasValue) documentDecimalSeparator = null; // ambiguous thousands marker
            }
        }
        string normalized = raw;
        if (documentDecimalSeparator is { } decimalSeparator)
        {
            var thousands = decimalSeparator == '.' ? ',' : '.';
            normalized = normalized.Replace(thousands.ToString(), string.Empty, StringComparison.Ordinal);
            if (decimalSeparator != '.') normalized = normalized.Replace(decimalSeparator, '.');
        }
        else
        {
            // With no known convention every separator is treated as a thousands mark, so "1,234"
            // becomes 1234.
            normalized = normalized.Replace(",", string.Empty, StringComparison.Ordinal).Replace(".", string.Empty, StringComparison.Ordinal);
        }
        var ok = decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var amount);
        return new(ok ? amount : null, normalized, ok, false);
    }

    /// <summary>Detects the convention used by a table column only when one convention is a strong majority.</summary>
    public static char? DetectDecimalConvention(IEnumerable<string?> values)
    {
        var local = values.Select(TextNormalizer.WesternizeDigits).ToArray();
        var comma = local.Count(value => Regex.IsMatch(value, @",\d{1,2}\s*$"));
        var dot = local.Count(value => Regex.IsMatch(value, @"\.\d{1,2}\s*$"));
        // One convention must exceed twice the other's count: 7 comma endings against 3 dot
        // endings give ','; 5 against 3 give null.
        return comma > dot * 2 ? ',' : dot > comma * 2 ? '.' : null;
    }
}
