/*
 * Pulls sizes, conductor areas, dimensions and capacity, flow, voltage or power ratings out of
 * free description text. The text is first westernized and common typographic signs are mapped to
 * ASCII, then six patterns run in a fixed order. Each accepted match claims its character span,
 * and later matches that overlap a claimed span are skipped, so earlier patterns win: in "300x200
 * mm" the dimensions pattern takes the whole text, and the metric "200 mm" is dropped. Results
 * come out in pattern order, then match order.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

public static partial class EngineeringSizeNormalizer
{
    public static IReadOnlyList<EngineeringMeasure> Parse(string description)
    {
        // Text longer than 64000 characters yields an empty list without running any pattern.
        if (description.Length > 64000)
            return [];
        // Mapping × to x and the double-prime and fraction slash to ASCII lets the ASCII-only
        // patterns match them.
        var text = TextNormalizer.WesternizeDigits(description)
            .Replace('×', 'x').Replace('″', '"').Replace('⁄', '/');
        var result = new List<EngineeringMeasure>();
        var occupied = new List<(int Start, int End)>();

        // A match whose conversion returns null claims no span, so a later pattern may still use
        // that text. A timeout drops only the rest of the current pattern's matches.
        void Collect(Regex pattern, Func<Match, EngineeringMeasure?> convert, bool exclusive = true)
        {
            try
            {
                foreach (Match match in pattern.Matches(text))
                {
                    // Spans are half-open, from Start up to but not including End, so matches that
                    // merely touch do not overlap.
                    if (exclusive && occupied.Any(span => match.Index < span.End && match.Index + match.Length > span.Start))
                        continue;
                    if (convert(match) is not { } measure)
                        continue;
                    result.Add(measure);
                    occupied.Add((match.Index, match.Index + match.Length));
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // Pathological catalogue text must not stall ingestion; remaining patterns still run.
            }
        }

        Collect(AreaPattern(), match => Numeric(match, EngineeringMeasureKind.ConductorArea, "mm²"));
        Collect(DimensionsPattern(), match =>
        {
            var measure = Numeric(match, EngineeringMeasureKind.Dimensions, "mm");
            // The first number becomes Value and the second becomes SecondValue; if the second
            // fails to parse, the whole match is rejected.
            return measure is not null && decimal.TryParse(match.Groups["b"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var width)
                ? measure with { SecondValue = width } : null;
        });
        Collect(NominalPattern(), match =>
        {
            // Anything other than DN or NB, which in this pattern means OD, maps to
            // OutsideDiameter.
            var kind = match.Groups["kind"].Value.ToUpperInvariant() switch
            { "DN" => EngineeringMeasureKind.NominalDN, "NB" => EngineeringMeasureKind.NominalNB, _ => EngineeringMeasureKind.OutsideDiameter };
            return Numeric(match, kind, "mm");
        });
        Collect(InchPattern(), match =>
        {
            var total = 0m;
            // Mixed fractions are summed part by part: "1-1/2" splits into "1" and "1/2", giving 1
            // + 0.5 = 1.5. A part with more than one slash, a zero denominator or a sum that would
            // overflow rejects the match.
            foreach (var part in match.Groups["value"].Value.Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var bits = part.Split('/');
                if (!decimal.TryParse(bits[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var fraction)) return null;
                if (bits.Length > 1)
                {
                    if (bits.Length != 2 || !decimal.TryParse(bits[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var denominator) || denominator == 0) return null;
                    fraction /= denominator;
                }
                if (fraction > decimal.MaxValue - total) return null;
                total += fraction;
            }
            return new EngineeringMeasure(match.Value, EngineeringMeasureKind.InchSize, "in", total);
        });
        Collect(MetricPattern(), match => Numeric(match, EngineeringMeasureKind.MetricSize, "mm"));
        Collect(CapacityPattern(), match =>
        {
            // Removes spaces and maps ³ to 3, so "m³ / h" becomes "M3/H"; kW, kVA and HP fall to
            // Power and keep the normalized unit text.
            var unit = match.Groups["unit"].Value.ToUpperInvariant().Replace(" ", "", StringComparison.Ordinal)
                .Replace("³", "3", StringComparison.Ordinal);
            var kind = unit switch
            {
                "TR" or "BTU/H" => EngineeringMeasureKind.CoolingCapacity,
                "CFM" => EngineeringMeasureKind.Airflow,
                "L/S" or "LPS" or "M3/H" => EngineeringMeasureKind.Flow,
                "KV" or "V" => EngineeringMeasureKind.Voltage,
                _ => EngineeringMeasureKind.Power,
            };
            return Numeric(match, kind, unit);
        });
        return result;
    }

    /// <summary>
    /// Parses the "value" group with invariant culture and returns null when parsing fails, for
    /// example on overflow.
    /// </summary>
    private static EngineeringMeasure? Numeric(Match match, EngineeringMeasureKind kind, string unit)
        => decimal.TryParse(match.Groups["value"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? new EngineeringMeasure(match.Value, kind, unit, value) : null;

    /// <summary>
    /// Accepts mm2, mm², sq mm and sq.mm, but not when a letter or digit follows directly.
    /// </summary>
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*(?:mm\s*(?:2|²)|sq\.?\s*mm)(?![\p{L}\d])", RegexOptions.IgnoreCase, 100)]
    private static partial Regex AreaPattern();
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*x\s*(?<b>\d+(?:\.\d+)?)\s*mm\b", RegexOptions.IgnoreCase, 100)]
    private static partial Regex DimensionsPattern();
    [GeneratedRegex(@"\b(?<kind>DN|NB|OD)\s*[-:]?\s*(?<value>\d+(?:\.\d+)?)(?:\s*mm)?\b", RegexOptions.IgnoreCase, 100)]
    private static partial Regex NominalPattern();
    /// <summary>
    /// The lookbehind stops a match from starting inside a number or just after a slash, so "3/4
    /// in" is not read as "4 in".
    /// </summary>
    [GeneratedRegex(@"(?<![\d/])(?<value>\d+[- ]\d+/\d+|\d+/\d+|\d+(?:\.\d+)?)\s*(?:inch(?:es)?|in\b|"")", RegexOptions.IgnoreCase, 100)]
    private static partial Regex InchPattern();
    /// <summary>
    /// Excludes mm followed by 2 or ², so conductor areas are not also read as lengths.
    /// </summary>
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*(?:mm\b(?!\s*[2²])|مم(?!\s*[2²]))", RegexOptions.IgnoreCase, 100)]
    private static partial Regex MetricPattern();
    [GeneratedRegex(@"(?<value>\d+(?:\.\d+)?)\s*(?<unit>BTU\s*/\s*h|m[3³]\s*/\s*h|l\s*/\s*s|lps|CFM|TR|kVA|kW|HP|kV|V)\b", RegexOptions.IgnoreCase, 100)]
    private static partial Regex CapacityPattern();
}
