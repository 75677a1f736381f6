/*
 * Reduces free text, paths, file names, sheet names, sections and descriptions to lower-case
 * tokens made only of letters and digits, suitable for ordinal comparison. Normalize trims the
 * input, strips a recognised extension from file names, and runs NormalizeCore. NormalizeCore
 * applies NFKC and ASCII digits, lower-cases the text, folds Arabic letter variants, and collapses
 * each run of other characters into one space. The source-specific helpers differ only in the kind
 * they record. Tokenize and ContainsPhrase reuse Normalize with the default kind, so phrases are
 * tokenized exactly as text is.
 */
using System.Globalization;
using System.Text;

namespace RenriRio.Core.Intelligence;

/// <summary>Culture-stable Unicode normalization and tokenization.</summary>
public sealed class MepTextNormalization : IMepTextNormalization
{
    /// <summary>
    /// Shared across threads, keyed by the raw phrase string.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<
        string,
        IReadOnlyList<MepToken>> phraseTokens =
        new(StringComparer.Ordinal);

    public MepNormalizedText Normalize(
        string? value,
        MepTextSourceKind sourceKind = MepTextSourceKind.Text)
    {
        // Null becomes empty, which ends up as no tokens.
        var original = value?.Trim() ?? string.Empty;
        // Only file names lose an extension; a path such as "a/b.xlsx" keeps "xlsx" as a token.
        var subject = sourceKind == MepTextSourceKind.FileName
            ? FileNameSubject(original)
            : original;
        var normalized = NormalizeCore(subject);
        // Example: "E-01_Lighting" becomes "e 01 lighting", giving the tokens e, 01 and lighting
        // at indices 0 to 2.
        var tokens = normalized.Length == 0
            ? []
            : normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select((token, index) => new MepToken(token, index))
                .ToArray();
        return new MepNormalizedText(sourceKind, original, normalized, tokens);
    }

    public MepNormalizedText NormalizePath(string? value) =>
        Normalize(value, MepTextSourceKind.Path);

    public MepNormalizedText NormalizeFileName(string? value) =>
        Normalize(value, MepTextSourceKind.FileName);

    public MepNormalizedText NormalizeSheetName(string? value) =>
        Normalize(value, MepTextSourceKind.SheetName);

    public MepNormalizedText NormalizeSection(string? value) =>
        Normalize(value, MepTextSourceKind.Section);

    public MepNormalizedText NormalizeDescription(string? value) =>
        Normalize(value, MepTextSourceKind.Description);

    public IReadOnlyList<MepToken> Tokenize(string? value) =>
        Normalize(value).Tokens;

    public bool ContainsPhrase(MepNormalizedText text, string phrase)
    {
        ArgumentNullException.ThrowIfNull(text);
        var wanted = CatalogTokens(phrase);
        // An empty phrase never matches, even against empty text.
        if (wanted.Count == 0 || wanted.Count > text.Tokens.Count) return false;
        for (var start = 0; start <= text.Tokens.Count - wanted.Count; start++)
        {
            var matched = true;
            for (var offset = 0; offset < wanted.Count; offset++)
            {
                if (!string.Equals(
                    wanted[offset].Value,
                    text.Tokens[start + offset].Value,
                    StringComparison.Ordinal))
                {
                    matched = false;
                    break;
                }
            }
            if (matched) return true;
        }
        return false;
    }

    /// <summary>
    /// Tokenizes a phrase through a small in-memory phrase cache whose size
    /// is capped, so it cannot grow without bound.
    /// </summary>
    internal IReadOnlyList<MepToken> CatalogTokens(string? phrase)
    {
        phrase ??= string.Empty;
        if (phraseTokens.TryGetValue(phrase, out var cached)) return cached;
        // The tokens are copied and wrapped read-only, so a cached list cannot be changed by a
        // caller.
        var tokens = Array.AsReadOnly(Tokenize(phrase).ToArray());
        // Once 4096 phrases are stored, new phrases are still tokenized correctly but are not
        // cached.
        if (phraseTokens.Count < 4_096) phraseTokens.TryAdd(phrase, tokens);
        return tokens;
    }

    private static readonly HashSet<string> KnownExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xlsm", ".xls", ".xlsb", ".csv", ".pdf",
        ".doc", ".docx", ".dwg", ".dxf", ".zip"
    };

    private static string FileNameSubject(string value)
    {
        var extension = Path.GetExtension(value);
        // The match ignores case, so ".XLSX" is also removed. An unknown or missing extension
        // gives a value that is not in the set, and the name is left whole.
        return KnownExtensions.Contains(extension)
            ? value[..^extension.Length]
            : value;
    }

    private static string NormalizeCore(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // NFKC folds compatibility forms, such as full-width letters, before the digits are mapped
        // and the text is lower-cased.
        var composed = WesternizeDigits(value.Normalize(NormalizationForm.FormKC))
            .ToLowerInvariant();
        var builder = new StringBuilder(composed.Length);
        var pendingSeparator = false;
        foreach (var character in composed)
        {
            var category = char.GetUnicodeCategory(character);
            // Diacritics and invisible format characters are removed without splitting a word.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.Format)
            {
                continue;
            }
            // Letter variants fold to one base form, so differently spelled aliases and text
            // compare equal; tatweel maps to '\0' and is then skipped.
            var mapped = character switch
            {
                'آ' or 'أ' or 'إ' or 'ٱ' => 'ا',
                'ى' => 'ي',
                'ة' => 'ه',
                'ؤ' => 'و',
                'ئ' => 'ي',
                'ـ' => '\0',
                _ => character
            };
            if (mapped == '\0') continue;
            if (char.IsLetterOrDigit(mapped))
            {
                // A space is written only between two kept characters, so separators at either end
                // and repeated separators never create empty tokens.
                if (pendingSeparator && builder.Length > 0) builder.Append(' ');
                builder.Append(mapped);
                pendingSeparator = false;
            }
            else
            {
                // Separators seen before the first letter or digit are ignored.
                pendingSeparator = builder.Length > 0;
            }
        }
        return builder.ToString().Trim();
    }

    private static string WesternizeDigits(string value)
    {
        var characters = value.ToCharArray();
        for (var index = 0; index < characters.Length; index++)
        {
            // Arabic-Indic and Extended Arabic-Indic digits map by offset; for example, U+0663
            // minus U+0660 is 3, which gives '3'.
            characters[index] = characters[index] switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + characters[index] - '\u0660'),
                >= '\u06f0' and <= '\u06f9' => (char)('0' + characters[index] - '\u06f0'),
                var digit => digit
            };
        }
        return new string(characters);
    }
}
