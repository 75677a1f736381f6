using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// Groups RFQ lines that ask suppliers for the same product in different sizes: the commercial
/// base description and the semantic key leave out sizes, ratings and other stated numbers, while
/// the material stays part of the key.
/// </summary>
public static partial class RfqDescriptionGrouping
{
    /// <summary>The engineer's working description, else the item description, else the first source text.</summary>
    public static string PreferredSourceDescription(BoqItem row)
    {
        if (!string.IsNullOrWhiteSpace(row.WorkingDescription)) return row.WorkingDescription.Trim();
        if (!string.IsNullOrWhiteSpace(row.Description)) return row.Description.Trim();
        return row.SourceOccurrences.Select(static s => s.ItemDescription).FirstOrDefault(static d => !string.IsNullOrWhiteSpace(d))?.Trim() ?? "";
    }

    /// <summary>The preferred description without its sizes and stated values; the whole text when nothing else remains.</summary>
    public static string CommercialBaseDescription(BoqItem row, IReadOnlyDictionary<string, string> attributes)
    {
        var title = PreferredSourceDescription(row);
        var stripped = Tidy(StatedValues().Replace(title, " "));
        return stripped.Length > 0 ? stripped : title;
    }

    /// <summary>
    /// Size-free words of the normalised title plus the stated material, so "ppr pipe 20 mm" and
    /// "ppr pipe 25 mm" share a key while a copper pipe does not.
    /// </summary>
    public static string SemanticKey(string normalizedTitle, BoqItem row, IReadOnlyDictionary<string, string> attributes)
    {
        var words = Tidy(StatedValues().Replace(normalizedTitle.ToLowerInvariant(), " ")).ToLowerInvariant();
        var material = attributes.GetValueOrDefault("material") ?? "";
        return material.Length > 0 ? words + "|" + material : words;
    }

    /// <summary>
    /// The general description every line shares; otherwise the words all commercial base
    /// descriptions begin with; otherwise the first line's base description.
    /// </summary>
    public static string CommonSourceDescription(IReadOnlyList<ProcurementLine> lines)
    {
        if (lines.Count == 0) return "";
        var general = lines[0].SourceGeneralDescription.Trim();
        if (general.Length > 0 && lines.All(l => l.SourceGeneralDescription.Trim().Equals(general, StringComparison.OrdinalIgnoreCase))) return general;
        var first = lines[0].CommercialBaseDescription.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var common = first.Length;
        foreach (var line in lines.Skip(1))
        {
            var words = line.CommercialBaseDescription.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var same = 0;
            while (same < Math.Min(common, words.Length) && words[same].Equals(first[same], StringComparison.OrdinalIgnoreCase)) same++;
            common = same;
        }
        var prefix = Tidy(string.Join(' ', first.Take(common)));
        return prefix.Length > 0 ? prefix : lines[0].CommercialBaseDescription;
    }

    private static string Tidy(string value) => Whitespace().Replace(value, " ").Trim(' ', ',', ';', '-', '/', ':', '.', '(', ')', '@');

    /// <summary>Numbers with their units, sizes such as 4x16, DN/PN classes, fractions and inch marks.</summary>
    [GeneratedRegex(@"(?:\b(?:dn|pn|sdr|sch(?:edule)?|ip)\s*\d+[a-z]?\b|[øØ]?\d+(?:[.,]\d+)?(?:\s*/\s*\d+)?(?:\s*[x×]\s*\d+(?:[.,]\d+)?)*\s*(?:mm2|mm²|mm|cm|m3|m2|m|in(?:ch(?:es)?)?\b|""|''|kw|kva|hp|w|v|kv|a|ka|bar|psi|kpa|pa|l/s|lps|m3/h|cfm|gpm|tr|l|ltr|kg|t|hz|lm|k|°c|c)?\b(?:"")?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StatedValues();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
