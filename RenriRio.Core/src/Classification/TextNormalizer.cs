/*
 * Turns free text into a canonical form for matching. It applies NFKC, Western digits, lowercase,
 * merged Arabic letter variants and common unit spellings, and reduces it to space-separated
 * letter and digit runs with a space at each end. That padding lets phrase checks and the typo
 * table match whole words by plain substring search. A cache scoped to the async flow can memoise
 * Normalize while a scope from BeginImportEvaluation is open.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace RenriRio.Core.Classification;

public static class TextNormalizer
{
    /// <summary>
    /// Holds the cache for the current async flow. It is null outside an import scope, and
    /// Normalize then computes directly.
    /// </summary>
    private static readonly AsyncLocal<Dictionary<string, string>?> ImportText = new();

    /// <summary>
    /// Memoize Normalize for the duration of a workbook import. The cache is
    /// call-chain scoped, so background/concurrent imports never share it, and the
    /// previous cache is restored when the returned scope is disposed.
    /// </summary>
    internal static IDisposable BeginImportEvaluation() => new ImportTextScope();

    public static string Normalize(string? value)
    {
        var cache = ImportText.Value;
        // Skips the cache for null and for strings over 1024 characters, which keeps large cells
        // out of the dictionary.
        if (cache is null || value is null || value.Length > 1024)
        {
            return NormalizeCore(value);
        }

        // Tasks started inside one scope inherit the same dictionary, so every access is locked.
        // NormalizeCore runs outside the lock, so two threads may compute the same value; TryAdd
        // keeps the first.
        lock (cache)
        {
            if (cache.TryGetValue(value, out var cached))
            {
                return cached;
            }
        }

        var normalized = NormalizeCore(value);
        lock (cache)
        {
            // Once 4096 entries exist, new values are still returned but no longer cached.
            if (cache.Count < 4096)
            {
                cache.TryAdd(value, normalized);
            }
        }

        return normalized;
    }

    private static string NormalizeCore(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // NFKC does not map Arabic-Indic digits, hence the separate digit pass. For example,
        // "Cable 4x16 Sq.mm" becomes "cable 4x16 mm2" here.
        var normalized = WesternizeDigits(value.Normalize(NormalizationForm.FormKC))
            .ToLowerInvariant()
            // Unify Arabic alef / yeh / tatweel variants.
            .Replace('أ', 'ا').Replace('إ', 'ا')
            .Replace('آ', 'ا').Replace('ٱ', 'ا')
            .Replace('ى', 'ي')
            .Replace("ـ", string.Empty, StringComparison.Ordinal)
            // Unify unit-symbol spellings: "0.5 sq.mm" / "sq mm" / "mm^2" all become "mm2".
            .Replace("sq.mm", "mm2", StringComparison.OrdinalIgnoreCase)
            .Replace("sq mm", "mm2", StringComparison.OrdinalIgnoreCase)
            .Replace("mm^2", "mm2", StringComparison.OrdinalIgnoreCase)
            .Replace("dn-", "dn", StringComparison.OrdinalIgnoreCase);
        // The leading space and the trailing one added below pad the result, giving " cable 4x16
        // mm2 " for that example.
        var builder = new StringBuilder(normalized.Length + 2);
        builder.Append(' ');
        var previousWasSeparator = true;

        foreach (var character in normalized)
        {
            // Drops combining marks such as Arabic diacritics without adding a separator, so
            // marked and unmarked spellings normalise the same.
            if (char.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                previousWasSeparator = false;
            }
            else if (!previousWasSeparator)
            {
                builder.Append(' ');
                previousWasSeparator = true;
            }
        }

        if (!previousWasSeparator)
        {
            builder.Append(' ');
        }

        return builder.ToString();
    }

    public static bool ContainsPhrase(string normalizedText, string phrase)
    {
        var normalizedPhrase = Normalize(phrase);
        // Rejects phrases that normalise to empty, since any non-empty result is at least three
        // characters long.
        return normalizedPhrase.Length > 1 && normalizedText.Contains(normalizedPhrase, StringComparison.Ordinal);
    }

    public static int CountPhraseHits(string normalizedText, IEnumerable<string> phrases) =>
        phrases.Count(phrase => ContainsPhrase(normalizedText, phrase));

    public static string NormalizeForDiscipline(string? value)
    {
        var normalized = Normalize(EngineeringRecognitionText.Prepare(value));
        if (normalized.Length == 0)
        {
            return normalized;
        }

        // Each pattern is padded with spaces so only whole words are replaced, which depends on
        // the padding Normalize adds.
        foreach (var (from, to) in DisciplineTypos)
        {
            normalized = normalized.Replace(from, to, StringComparison.Ordinal);
        }

        return normalized;
    }

    public static string CompactKey(string? value) =>
        Normalize(value).Replace(" ", string.Empty, StringComparison.Ordinal);

    public static string WesternizeDigits(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Returns the input unchanged when it has no Arabic-Indic or Extended Arabic-Indic digits.
        if (!value.AsSpan().ContainsAnyInRange('٠', '٩') &&
            !value.AsSpan().ContainsAnyInRange('۰', '۹'))
        {
            return value;
        }

        return string.Create(value.Length, value, static (destination, source) =>
        {
            for (var index = 0; index < source.Length; index++)
            {
                destination[index] = ToWesternDigit(source[index]);
            }
        });
    }

    /// <summary>
    /// Each range maps by its offset from its zero, so U+0663 becomes '3'. Other characters pass
    /// through.
    /// </summary>
    private static char ToWesternDigit(char value) => value switch
    {
        >= '\u0660' and <= '\u0669' => (char)('0' + (value - '\u0660')),
        >= '\u06f0' and <= '\u06f9' => (char)('0' + (value - '\u06f0')),
        _ => value,
    };

    private static readonly (string From, string To)[] DisciplineTypos =
    [
        (" electrcial ", " electrical "),
        (" electrial ", " electrical "),
        (" electricl ", " electrical "),
        (" mechnical ", " mechanical "),
        (" mechanicl ", " mechanical "),
        (" plumbng ", " plumbing "),
        (" drainag ", " drainage "),
        (" firefighting ", " fire fighting "),
        (" f f ", " fire fighting "),
    ];

    // Installs a per-async-flow cache if none exists and restores the previous one when disposed.
    private sealed class ImportTextScope : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures the outer cache
        /// before any new one is installed.
        /// </summary>
        private readonly Dictionary<string, string>? previous = ImportText.Value;

        /// <summary>
        /// Nested scopes reuse an existing cache instead of replacing it.
        /// </summary>
        public ImportTextScope() =>
            ImportText.Value ??= new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Restores null for the outermost scope, which turns caching off again on this flow.
        /// </summary>
        public void Dispose() => ImportText.Value = previous;
    }
}
