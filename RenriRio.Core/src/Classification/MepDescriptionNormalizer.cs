using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriRio.Core.Classification;

/// <summary>
/// Normalises MEP item text for technical parsing. Unlike TextNormalizer it keeps the characters
/// that carry engineering meaning (decimal points, fractions, "x" dimensions, inch marks, hyphens),
/// so sizes such as 2.5 mm2, 1/2" or 600x600 survive. The result is lower case, single-spaced and
/// trimmed.
/// </summary>
public static partial class MepDescriptionNormalizer
{
    /// <summary>Scope and commercial wording that says nothing about what the item is.</summary>
    private static readonly string[] NonTechnicalPhrases =
    [
        "supply and install", "supply & install", "supply, install", "supply install", "supply of", "installation of",
        "supply", "install", "furnish", "provide", "provision of",
        "including all accessories", "including all", "including", "complete with", "complete", "all necessary",
        "as required", "as specified", "as per specifications", "as per specification", "as per drawings", "as per drawing",
        "as shown on drawings", "testing and commissioning", "testing & commissioning", "and commissioning", "and testing",
        "توريد وتركيب", "توريد و تركيب", "توريد", "تركيب", "حسب المواصفات", "شاملا", "شامل"
    ];

    public static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var text = TextNormalizer.WesternizeDigits(value.Normalize(NormalizationForm.FormKC)).ToLowerInvariant()
            .Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ٱ', 'ا').Replace('ى', 'ي')
            .Replace("ـ", string.Empty, StringComparison.Ordinal)
            .Replace('×', 'x').Replace('″', '"').Replace('”', '"').Replace('“', '"').Replace('’', '\'').Replace('′', '\'')
            .Replace('٫', '.').Replace('–', '-').Replace('—', '-').Replace('ø', ' ').Replace('⌀', ' ')
            .Replace("sq.mm", "mm2", StringComparison.Ordinal).Replace("sq mm", "mm2", StringComparison.Ordinal)
            .Replace("mm^2", "mm2", StringComparison.Ordinal).Replace("mm²", "mm2", StringComparison.Ordinal);
        var builder = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            // Diacritics are dropped; control characters become spaces.
            if (char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.IsControl(character) ? ' ' : character);
        }
        // Thousands separators inside numbers ("24,000") are removed; other commas and
        // semicolons separate words.
        var result = ThousandsSeparator().Replace(builder.ToString(), "$1");
        result = Separators().Replace(result, " ");
        return Whitespace().Replace(result, " ").Trim();
    }

    public static bool ContainsArabic(string? value) => !string.IsNullOrEmpty(value) && ArabicLetters().IsMatch(value);

    /// <summary>
    /// The part of a normalised description that says what the item is: scope and commercial
    /// wording is removed, and so is any trailing "as per ..." or "according to ..." clause.
    /// </summary>
    public static string TechnicalCore(string normalized)
    {
        if (string.IsNullOrWhiteSpace(normalized)) return string.Empty;
        var text = TrailingReference().Replace($" {normalized} ", " ");
        foreach (var phrase in NonTechnicalPhrases)
            text = text.Replace($" {phrase} ", " ", StringComparison.Ordinal);
        var core = Whitespace().Replace(text, " ").Trim(' ', ',', '.', '-', ':');
        // Text made only of scope wording keeps its normalised form rather than becoming empty.
        return core.Length > 0 ? core : normalized.Trim();
    }

    /// <summary>
    /// Folds Arabic presentation forms, which PDF text layers emit, back into the ordinary letters
    /// that normalisation and matching use. Text without Arabic is returned as it is.
    /// </summary>
    public static string RestoreArabicPresentationOrder(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        if (!ArabicPresentationForms().IsMatch(value)) return value.Trim();
        return Whitespace().Replace(value.Normalize(NormalizationForm.FormKC), " ").Trim();
    }

    [GeneratedRegex(@"(\d),(?=\d{3}\b)")]
    private static partial Regex ThousandsSeparator();
    [GeneratedRegex(@"[,;،؛|()\[\]{}]+")]
    private static partial Regex Separators();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
    [GeneratedRegex(@"[\u0600-\u06FF\u0750-\u077F\u08A0-\u08FF\uFB50-\uFDFF\uFE70-\uFEFF]")]
    private static partial Regex ArabicLetters();
    [GeneratedRegex(@"[\uFB50-\uFDFF\uFE70-\uFEFF]")]
    private static partial Regex ArabicPresentationForms();
    [GeneratedRegex(@"\s(as per|according to|in accordance with|refer to)\s.*$")]
    private static partial Regex TrailingReference();
}
