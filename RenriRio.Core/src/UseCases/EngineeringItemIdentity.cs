/*
 * Turns free engineering text into a canonical token string and derives hashed identity keys for
 * bill-of-quantities items. Describe trims section headers off an item's description and
 * normalizes the rest with Normalize. It collects attributes from labelled pairs, numeric tokens
 * and the item's own fields. It then hashes the sorted facts together with discipline, unit,
 * system and work stage. MatchKey, TechnicalKey and ScopeKey are SHA-256 hex strings from Hash, so
 * equal normalized inputs give equal keys.
 */
using System;
using RenriRio.Core.Classification;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

public sealed record EngineeringItemIdentity(
    string Version,
    string CoreDescription,
    string Unit,
    string MatchKey,
    string TechnicalKey,
    string ScopeKey,
    IReadOnlyList<EngineeringAttribute> Attributes);

public static class EngineeringItemUnderstanding
{
    /// <summary>
    /// Part of every MatchKey hash, so changing it changes every key.
    /// </summary>
    public const string Version = "generic-identity-1";
    /// <summary>
    /// A token is a run of letters or digits that may be joined by . / + or -, so "1/2", "pvc-u"
    /// and "2.5" stay whole; the 100 ms timeout makes Normalize fall back to TokenizeLinearly.
    /// </summary>
    private static readonly Regex Words = new(
        @"[\p{L}\p{N}]+(?:[./+\-][\p{L}\p{N}]+)*", RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    public static string Normalize(string text)
    {
        text = TextNormalizer.WesternizeDigits((text ?? "").Normalize(NormalizationForm.FormKC))
            .ToLowerInvariant();
        text = Regex.Replace(text, @"[\p{Cf}\u00ad]", "");
        text = text.Replace('×', 'x').Replace('–', '-').Replace('−', '-');
        // Spacing variants of a dimension converge: "2 × 3", "2X3" and "2 x 3" all become "2x3"
        // here, and then "2 x 3" after the next step.
        text = Regex.Replace(text, @"(?<=\d)\s*x\s*(?=\d)", "x");
        // Separate engineering dimensions (70MM2) while keeping "2 INCH" one-to-one.
        text = Regex.Replace(text, @"(?<=\p{L})(?=\d)|(?<=\d)(?=\p{L})", " ");
        // The abbreviations "dia." and "diam" become the full word, so every spelling matches.
        text = Regex.Replace(text, @"\b(dia|diam)\b\.?", "diameter");
        // Collapses an immediately repeated word of three or more letters, e.g. "pipe pipe"
        // becomes "pipe"; shorter repeats such as "mm mm" stay.
        text = Regex.Replace(text, @"\b([\p{L}]{3,})\s+\1\b", "$1");
        try
        {
            // Anything outside the token pattern is dropped and tokens are rejoined with single
            // spaces, e.g. "PVC, 20mm" yields "pvc 20 mm".
            return string.Join(' ', Words.Matches(text).Select(m => m.Value));
        }
        catch (RegexMatchTimeoutException)
        {
            // Extremely long hostile words must not disable engineering judgment.
            return TokenizeLinearly(text);
        }
    }
    /// <summary>
    /// Applies the same token rule as Words in one forward pass without a regex, so its time grows
    /// linearly with the text length.
    /// </summary>
    private static string TokenizeLinearly(string text)
    {
        var words = new List<string>();
        for (int i = 0; i < text.Length;)
        {
            while (i < text.Length && !char.IsLetterOrDigit(text[i])) i++;
            if (i >= text.Length) break;

            int start = i++;
            while (i < text.Length)
            {
                if (char.IsLetterOrDigit(text[i])) { i++; continue; }

                bool joinsWord = text[i] is '+' or '-' or '.' or '/';
                // A joiner is kept only when a letter or digit follows it, so "pvc-" ends at
                // "pvc"; skipping two characters consumes the joiner and that following character.
                if (!joinsWord || i + 1 >= text.Length || !char.IsLetterOrDigit(text[i + 1]))
                    break;

                i += 2;
            }
            words.Add(text[start..i]);
        }
        return string.Join(' ', words);
    }
    /// <summary>
    /// Normalizes first, so "Nos." becomes "nos" and maps to "no", and "L.S." becomes "l.s" and
    /// maps to "ls"; any other unit only loses its spaces, e.g. "m2" normalizes to "m 2" and
    /// returns "m2".
    /// </summary>
    public static string UnitKey(string unit) =>
        Normalize(unit).Trim('.') switch
        {
            "no" or "nr" or "pc" or "nos" or "pcs" or "عدد" or "number" or "each" => "no",
            "متر" or "meters" or "metres" or "meter" or "metre" => "m",
            "l.s" or "l s" or "l.s." or "lump sum" => "ls",
            var value => value.Replace(" ", "", StringComparison.Ordinal)
        };
    /// <summary>
    /// Removes lines that repeat an earlier line once normalized, keeping the first. Text with
    /// fewer than two non-blank lines, or with no repeats, comes back unchanged; otherwise blank
    /// lines are dropped and the kept lines are joined with newlines.
    /// </summary>
    public static string CanonicalScope(string text)
    {
        var rows = Regex.Split(text ?? "", @"\r?\n").Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        if (rows.Length < 2) return text ?? "";
        var distinct = rows
            .DistinctBy(Normalize, StringComparer.Ordinal)
            .ToArray();
        return distinct.Length == rows.Length ? text! : string.Join("\n", distinct);
    }
    public static EngineeringItemIdentity Describe(RenriRio.Core.Domain.BoqItem item)
    {
        var core = item.Description.Trim();
        // Headers come from the source rows' hierarchy and the general description, longest first,
        // so a long header is stripped before a shorter one it contains.
        foreach (var header in item.SourceOccurrences
                     .SelectMany(x => x.OriginalHierarchy ?? Array.Empty<string>())
                     .Append(item.GeneralDescription)
                     .Where(x => !string.IsNullOrWhiteSpace(x))
                     .OrderByDescending(x => x.Length)
                     .Distinct()
                     .ToArray())
        {
            // The +3 guard keeps a description that is little more than the header: under header
            // "Pipes", "Pipes: 20mm PVC" becomes "20mm PVC", but "Pipes" alone stays.
            if (core.Length > header.Length + 3
                && core.StartsWith(header, StringComparison.OrdinalIgnoreCase))
                core = core[header.Length..].Trim(' ', '\r', '\n', ':', ';', '-');
            if (core.Length > header.Length + 3
                && core.EndsWith(header, StringComparison.OrdinalIgnoreCase))
                core = core[..^header.Length].Trim(' ', '\r', '\n', ':', ';', '-');
        }
        var normalized = Normalize(core);
        var normalizedGeneral = Normalize(CanonicalScope(item.GeneralDescription));
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var attributes = new List<EngineeringAttribute>();

        // Labelled pairs are read from the raw core text, so "Size: 20 mm" gives name "label:size"
        // and value "20 mm".
        foreach (Match match in Regex.Matches(core, @"(?<name>[\p{L}][\p{L}\s]{0,30})\s*[:=]\s*(?<value>[^;,\r\n]+)"))
            attributes.Add(new EngineeringAttribute(
                "label:" + Normalize(match.Groups["name"].Value),
                Normalize(match.Groups["value"].Value), match.Value));

        // Each token holding a digit yields an atom of up to three tokens starting one before it:
        // for "pvc pipe 20 mm", the token "20" gives "pipe 20 mm".
        for (int i = 0; i < tokens.Length; i++)
            if (tokens[i].Any(char.IsDigit))
                attributes.Add(new EngineeringAttribute("atom",
                    string.Join(' ', tokens.Skip(Math.Max(0, i - 1))
                        .Take(Math.Min(3, tokens.Length - Math.Max(0, i - 1)))),
                    tokens[i]));

        void Field(string name, string text)
        {
            var value = Normalize(text);
            bool ContainsAttribute(string input) =>
                Regex.IsMatch(input,
                    @"(?<![\p{L}\p{N}])" + Regex.Escape(value) + @"(?![\p{L}\p{N}])",
                    RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // Placeholder values are skipped. A field value counts when overrides exist, when it
            // appears as a whole word in the core, or when the general description lacks it; a
            // value found only in the general description is left out.
            if (value is not ("" or "unknown" or "generic" or "unclassified" or "n a")
                && (item.HasEngineeringOverrides
                    || ContainsAttribute(normalized)
                    || !ContainsAttribute(normalizedGeneral)))
                attributes.Add(new EngineeringAttribute(name, value, text));
        }
        Field("specification", item.Specification);
        Field("material", item.Material);
        Field("size", item.SizeOrCapacity);
        Field("rating", item.PressureOrRating);
        var semanticProfile = CanonicalMepItemEngine.Analyze(
            item.Discipline, item.Section, item.GeneralDescription,
            core, item.Unit, item.WorkStage);
        Field("service", semanticProfile.Application);
        var scope = normalizedGeneral;
        // A general description that merely repeats the item's own text adds no scope.
        if (scope == Normalize(item.Description) || scope == normalized) scope = "";

        // Sorting by name and then value makes the hashes independent of the order in which
        // attributes were found; coreFacts leaves out labelled pairs, so they affect TechnicalKey
        // but not MatchKey.
        var stableFacts = string.Join('|', attributes
            .OrderBy(x => x.Name, StringComparer.Ordinal)
            .ThenBy(x => x.Value, StringComparer.Ordinal)
            .Select(x => $"{x.Name}={x.Value}"));
        var coreFacts = string.Join('|', attributes
            .Where(x => !x.Name.StartsWith("label:", StringComparison.Ordinal))
            .OrderBy(x => x.Name, StringComparer.Ordinal)
            .ThenBy(x => x.Value, StringComparer.Ordinal)
            .Select(x => $"{x.Name}={x.Value}"));
        // The unit-separator character keeps adjacent fields from running together, so "ab"+"c"
        // and "a"+"bc" hash differently.
        var key = Hash(string.Join('\u001F',
            Version, item.Discipline, UnitKey(item.Unit), normalized,
            Normalize(item.System), item.WorkStage, coreFacts, scope));
        return new EngineeringItemIdentity(
            Version, core, UnitKey(item.Unit), key, Hash(stableFacts), Hash(scope),
            attributes);
    }

    public static string Hash(string value)
    {
        // Returns the SHA-256 digest of the UTF-8 bytes as 64 uppercase hex characters.
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes);
    }
}
