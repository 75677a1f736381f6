/*
 * Builds internal recognition keys from engineering text. Prepare first rewrites fraction and inch
 * marks and Arabic-Indic digits as ASCII, applies compatibility normalization, lowercases, and
 * drops marks. For text containing Arabic letters, it then rewrites each Arabic word using a
 * lexicon that is built once from an embedded JSON resource and fixed phrase lists. After that it
 * spaces Arabic/ASCII boundaries, expands "c/w", and turns punctuation runs between letters into
 * spaces. Results for short inputs are cached by their exact source string, and cache entries are
 * never removed.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenriRio.Core.Classification;

/// <summary>Arabic/Latin recognition keys that repair compiler-level Arabic orthography without touching value-bearing regions.</summary>
public static class EngineeringRecognitionText
{
    public const string Version = "arabic-recognition-1";
    /// <summary>
    /// Keys are the untouched input strings. Entries are added only for inputs of at most 1024
    /// characters, and only while the cache holds fewer than 2048 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// The same set decides whether SeparateWords runs at all and which characters it collapses.
    /// </summary>
    private static readonly SearchValues<char> WordSeparators = SearchValues.Create(".,;:،_/\\-()");
    /// <summary>
    /// Lazy with default thread safety, so the resource is parsed once, on the first input that
    /// contains Arabic. A failure while reading is cached and rethrown on later calls to Value.
    /// </summary>
    private static readonly Lazy<Vocabulary> Lexicon = new(ReadVocabulary);

    /// <summary>
    /// Folds the hamza and madda alef forms and alef wasla to bare alef, and alef maksura to yeh,
    /// so the lexicon and the input compare on the same letters.
    /// </summary>
    private static string Letters(string text)
        => text.Replace('\u0623', '\u0627').Replace('\u0625', '\u0627').Replace('\u0622', '\u0627').Replace('\u0671', '\u0627').Replace('\u0649', '\u064a');

    /// <summary>
    /// Only a final ta marbuta becomes heh; inner letters are left alone.
    /// </summary>
    private static string FoldEnding(string word) => word.EndsWith('\u0629') ? word[..^1] + '\u0647' : word;

    /// <summary>
    /// Yields maximal runs of IsArabicLetter characters. The inner loop stops on the first
    /// non-letter, and the outer increment steps past it safely, because that character cannot
    /// start a run.
    /// </summary>
    private static IEnumerable<(int Start, int Length)> ArabicWords(string text)
    {
        for (var i = 0; i < text.Length; i++)
        {
            if (!IsArabicLetter(text[i])) continue;
            var start = i;
            while (++i < text.Length && IsArabicLetter(text[i]));
            yield return (start, i - start);
        }
    }

    private static Vocabulary ReadVocabulary()
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        var compounds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        void Harvest(string? phrase)
        {
            if (string.IsNullOrWhiteSpace(phrase)) return;
            // Compatibility normalization and letter folding run before splitting, so harvested
            // words match what Prepare produces from input.
            phrase = Letters(phrase.Normalize(NormalizationForm.FormKC));
            var arabic = ArabicWords(phrase).Select(m => FoldEnding(phrase[m.Start..(m.Start + m.Length)])).ToArray();
            foreach (var word in arabic) words.Add(word);
            // Every word is recorded. A compound key is built only from 2 to 4 words in phrases
            // made solely of base Arabic letters and whitespace; any digit, Latin letter or
            // punctuation prevents one.
            if (arabic.Length < 2 || arabic.Length > 4 || phrase.Any(c => !char.IsWhiteSpace(c) && (c < '\u0621' || c > '\u064a'))) return;
            var key = string.Concat(arabic);
            // Joined forms shorter than 7 or longer than 64 characters are not kept as compound
            // keys.
            if (key.Length is < 7 or > 64) return;
            if (!compounds.TryGetValue(key, out var bucket)) compounds[key] = bucket = new(StringComparer.Ordinal);
            // The bucket collects every spaced spelling that joins to this key, so ambiguous keys
            // can be dropped at the end.
            bucket.Add(string.Join(' ', arabic));
        }
        void WalkFamilies(JsonElement node)
        {
            if (node.ValueKind == JsonValueKind.Array) { foreach (var child in node.EnumerateArray()) WalkFamilies(child); }
            else if (node.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in node.EnumerateObject())
                {
                    // Name and Aliases values are read either as arrays of strings or as objects
                    // with an Ar string. Every other array or object property is searched
                    // recursively.
                    if (p.Name is "Aliases" or "Name")
                    {
                        if (p.Value.ValueKind == JsonValueKind.Array) foreach (var child in p.Value.EnumerateArray()) if (child.ValueKind == JsonValueKind.String) Harvest(child.GetString());
                        if (p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("Ar", out var ar)) Harvest(ar.GetString());
                    }
                    else if (p.Value.ValueKind is JsonValueKind.Array or JsonValueKind.Object) WalkFamilies(p.Value);
                }
            }
        }
        // A missing resource throws here, which surfaces from Lexicon.Value on the first Arabic
        // input.
        using var resource = typeof(EngineeringRecognitionText).Assembly.GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.families.v3.json") ?? throw new InvalidDataException("Engineering vocabulary resource missing.");
        using (var document = JsonDocument.Parse(resource)) WalkFamilies(document.RootElement);
        // These phrases go through Harvest, so they can add compound keys as well as words.
        foreach (var phrase in new[]
        {
            "اعمال مدنية", "اعمال معمارية", "اعمال مباني", "اعمال نجارة", "تشطيبات حوائط", "تشطيبات جدران", "نجارة ابواب", "دهانات حوائط",
            "محارة حوائط", "لوفر خشبي", "لوفر خشبي ديكوري", "لوحة تحكم", "لوحة تشغيل"
        }) Harvest(phrase);
        // These lists only add single words. They are not compatibility-normalized and never form
        // compounds.
        foreach (var word in new[] { "شاملة توريد وتركيب اختبار وتشغيل", "مدنية معمارية خشبية زخرفية خارجية داخلية", "مياه باردة ساخنة مبردة",
            "فراشة طلمبة مروحة لوحة وحدة ماسورة بوصة بريزة مخفية ظاهرة تغذية تهوية أرضية مرتفعة" })
        { var text = Letters(word); foreach (var m in ArabicWords(text)) words.Add(FoldEnding(text.Substring(m.Start, m.Length))); }
        // A compound survives only if exactly one spaced spelling joins to it and the joined form
        // is not itself a known word. For example, a run-together word is split only when it has a
        // single clear meaning.
        return new(words, compounds.Where(p => p.Value.Count == 1 && !words.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value.Single(), StringComparer.Ordinal));
    }

    /// <summary>Project fraction/inch marks and compatibility fractions as ASCII text before any key separation or section-addressing regex sees coordinate/value regions.</summary>
    public static string NormalizeDimensions(string source)
    {
        // Quick exit returns the same instance when no handled character occurs.
        if (source.IndexOfAny(new[]
            {
                '\u00bc', '\u00bd', '\u00be', '\u215b', '\u215c', '\u215d', '\u215e', '\u2044', '\u2033', '\u00b2',
                '\u0660', '\u0661', '\u0662', '\u0663', '\u0664', '\u0665', '\u0666', '\u0667', '\u0668', '\u0669', '\u066b'
            }) < 0) return source;
        var out_ = new StringBuilder(source.Length);
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            var frac = c switch { '\u00bc' => "1/4", '\u00bd' => "1/2", '\u00be' => "3/4", '\u215b' => "1/8", '\u215c' => "3/8", '\u215d' => "5/8", '\u215e' => "7/8", _ => null };
            // A space keeps a preceding whole number apart from the fraction: "2¾" becomes "2 3/4"
            // rather than "23/4".
            if (frac is not null) { if (out_.Length > 0 && char.IsDigit(out_[^1])) out_.Append(' '); out_.Append(frac); continue; }
            // Double prime becomes an inch quote, fraction slash becomes '/', superscript two
            // becomes '2' ("m²" to "m2"), Arabic-Indic digits become ASCII, and the Arabic decimal
            // separator becomes '.'.
            out_.Append(c switch { '\u2033' => '"', '\u2044' => '/', '\u00b2' => '2', '\u066b' => '.', >= '\u0660' and <= '\u0669' => (char)('0' + c - '\u0660'), _ => c });
        }
        return out_.ToString();
    }

    /// <summary>Return an internal recognition-only normalization. Key spacing never changes dimensions, notation, or value contracts.</summary>
    public static string Prepare(string source)
    {
        if (string.IsNullOrEmpty(source)) return "";
        if (Cache.TryGetValue(source, out var cached)) return cached;
        var letters = new StringBuilder(source.Length);
        // Fractions are rewritten before FormKC. Otherwise compatibility normalization would
        // decompose "½" with a fraction slash, and the space after a leading digit would not be
        // inserted.
        var s = Letters(TextNormalizer.WesternizeDigits(NormalizeDimensions(source).Normalize(NormalizationForm.FormKC))).ToLowerInvariant();
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            var category = char.GetUnicodeCategory(ch);
            // Removes Arabic diacritics, format characters such as zero-width joiners, and
            // tatweel, so decorated spellings key the same way.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Format || ch == '\u0640') continue;
            // Each whitespace character becomes one space; runs are not collapsed.
            letters.Append(ch switch { '٫' => '.', '٬' => ',', _ => char.IsWhiteSpace(ch) ? ' ' : ch });
        }
        var normalized = letters.ToString();
        // Digit-only/ASCII keys (dims, mark IDs, table cells) skip the Arabic lexicon and script separation.
        if (normalized.AsSpan().ContainsAnyInRange('ء', 'ي'))
        {
            StringBuilder? joined = null;
            var copied = 0;
            foreach (var (Start, Length) in ArabicWords(normalized))
            {
                var word = normalized.Substring(Start, Length);
                var folded = FoldEnding(word);
                // A word with the definite-article prefix also counts as known when its remainder
                // is in the lexicon. The prefix is kept in the output.
                var bare = folded.StartsWith("ال", StringComparison.Ordinal) && Lexicon.Value.Words.Contains(folded[2..]);
                // Lexicon-verified joins and discipline terms merge without another word pass. The text is recognition-only; no dimension, value, or mark changes.
                var replacement = Lexicon.Value.Compounds.GetValueOrDefault(word.Replace('\u0629', '\u0647')) ?? (Lexicon.Value.Words.Contains(folded) || bare ? folded : word);
                // Unchanged words cost nothing, and the builder is created only on the first real
                // replacement.
                if (replacement == word) continue;
                joined ??= new(normalized.Length);
                joined.Append(normalized, copied, Start - copied).Append(replacement);
                copied = Start + Length;
            }
            if (joined is not null) normalized = joined.Append(normalized, copied, normalized.Length - copied).ToString();
            // Runs after replacement, so inserted spaces fall between the final Arabic words and
            // adjacent numbers or codes.
            normalized = SeparateScripts(normalized);
        }
        // Input is already lowercase, so "C/W" matches too.
        if (normalized.Contains('/')) normalized = ExpandCompleteWith(normalized);
        if (normalized.AsSpan().ContainsAny(WordSeparators))
            normalized = SeparateWords(normalized);
        if (source.Length <= 1024 && Cache.Count < 2048) Cache.TryAdd(source, normalized);
        return normalized;
    }

    private static bool IsWordChar(char c) =>
        char.IsLetter(c) || CharUnicodeInfo.GetUnicodeCategory(c) is
            UnicodeCategory.NonSpacingMark or UnicodeCategory.DecimalDigitNumber or UnicodeCategory.ConnectorPunctuation
            || c is '\u200c' or '\u200d';

    /// <summary>Expand the "c/w" shorthand only where it stands as a word-bounded clause.</summary>
    private static string ExpandCompleteWith(string text)
    {
        StringBuilder? bounded = null;
        var copied = 0;
        for (var i = 0; i < text.Length; ++i)
        {
            // The 'c' must not follow a word character, and spaces may surround the slash. So
            // "pipe c / w valve" expands, but "abc/w" does not.
            if (text[i] is not 'c' || (i > 0 && IsWordChar(text[i - 1]))) continue;
            var j = i + 1;
            while (j < text.Length && text[j] == ' ') j++;
            if (j >= text.Length || text[j++] != '/') continue;
            while (j < text.Length && text[j] == ' ') j++;
            // The 'w' must not be followed by a word character, so "c/wx" stays as it is.
            if (j >= text.Length || text[j] != 'w' || (j + 1 < text.Length && IsWordChar(text[j + 1]))) continue;
            bounded ??= new(text.Length);
            bounded.Append(text, copied, i - copied).Append("complete with");
            copied = j + 1;
            // Resumes after the 'w'; the loop increment moves past it.
            i = j;
        }
        return bounded?.Append(text, copied, text.Length - copied).ToString() ?? text;
    }

    /// <summary>Replace punctuation runs between letters with a single space.</summary>
    private static string SeparateWords(string text)
    {
        StringBuilder? wordFirst = null;
        var copied = 0;
        for (var i = 1; i < text.Length; ++i)
        {
            // Only a separator directly after a letter starts a run. Numeric text such as "10-20"
            // or "a-1" is left untouched.
            if (!char.IsLetter(text[i - 1]) || !WordSeparators.Contains(text[i])) continue;
            var j = i + 1;
            while (j < text.Length && WordSeparators.Contains(text[j])) j++;
            // If the run does not end at a letter, scanning resumes past it with no change.
            // "a--(b" becomes "a b", but "a-" stays.
            if (j >= text.Length || !char.IsLetter(text[j])) { i = j - 1; continue; }
            wordFirst ??= new(text.Length);
            wordFirst.Append(text, copied, i - copied).Append(' ');
            copied = j; i = j - 1;
        }
        return wordFirst?.Append(text, copied, text.Length - copied).ToString() ?? text;
    }

    /// <summary>Insert a space at Arabic/ASCII boundaries so dictionary words can bracket numbers while Latin model codes stay intact.</summary>
    private static string SeparateScripts(string text)
    {
        static bool Arabic(char f) => f is >= '\u0621' and <= '\u064a';
        // Only lowercase ASCII is tested, because Prepare lowercases first.
        static bool LatinOrDigit(char g) => g is (>= 'a' and <= 'z') or (>= '0' and <= '9');
        StringBuilder? boundary = null;
        var copied = 0;
        for (var i = 1; i < text.Length; ++i)
        {
            var previous = text[i - 1]; var current = text[i];
            // A space goes at every Arabic/ASCII switch in either direction, so an Arabic word
            // followed by "12" becomes that word, a space, then "12". Latin and digit runs such as
            // model codes are never split.
            if (!(Arabic(previous) && LatinOrDigit(current)) && !(LatinOrDigit(previous) && Arabic(current))) continue;
            boundary ??= new(text.Length + 4);
            boundary.Append(text, copied, i - copied).Append(' ');
            copied = i;
        }
        return boundary?.Append(text, copied, text.Length - copied).ToString() ?? text;
    }

    private sealed record Vocabulary(HashSet<string> Words, Dictionary<string, string> Compounds);

    /// <summary>
    /// Covers hamza through ghain and feh through yeh. The range between them, including tatweel,
    /// is excluded and splits words.
    /// </summary>
    internal static bool IsArabicLetter(char c) => c is >= '\u0621' and <= '\u063a' or >= '\u0641' and <= '\u064a';
}
