using RenriRio.Core.Classification;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Language handling of the dynamic analysis: bilingual item text normalised for family and
/// attribute matching, units reduced to one key, and the output language of a run.
/// </summary>
public sealed class DynamicLanguageNormalizer
{
    /// <summary>
    /// Lower case, Western digits, unified Arabic letters, single spaces, with the punctuation that
    /// carries sizes (decimal points, fractions, "x", inch marks) kept.
    /// </summary>
    public string Normalize(string? text) => MepDescriptionNormalizer.Normalize(text);

    /// <summary>
    /// The unit key families are declared in: "m", "m2", "m3", "each", "set", "ls" and the other
    /// engineering symbols in lower case. An unknown unit keeps its own lower-case text.
    /// </summary>
    public static string Unit(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit)) return string.Empty;
        var normalized = EngineeringUnitNormalizer.Normalize(unit);
        if (!normalized.IsKnown) return MepDescriptionNormalizer.Normalize(unit).TrimEnd('.');
        return normalized.Symbol switch
        {
            "m²" => "m2",
            "m³" => "m3",
            "no" => "each",
            "L.S." => "ls",
            var symbol => symbol.ToLowerInvariant()
        };
    }

    /// <summary>
    /// "ar" or "en" when the profile names one; otherwise Arabic only when most non-empty texts
    /// contain Arabic.
    /// </summary>
    public static string OutputLanguage(string? language, IEnumerable<string> texts)
    {
        var requested = (language ?? "").Trim().ToLowerInvariant();
        if (requested is "ar" or "arabic" or "عربي") return "ar";
        if (requested is "en" or "english") return "en";
        int arabic = 0, other = 0;
        foreach (var text in texts.Where(static t => !string.IsNullOrWhiteSpace(t)))
        {
            if (MepDescriptionNormalizer.ContainsArabic(text)) arabic++;
            else other++;
        }
        return arabic > other ? "ar" : "en";
    }
}
