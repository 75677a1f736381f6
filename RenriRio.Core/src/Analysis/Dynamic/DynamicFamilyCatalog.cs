/*
 * Classifies a measured item's free-text description into one family definition, taken from
 * embedded JSON packs or supplied by the caller. The constructor checks ids and rule-family
 * parents, rejects inheritance cycles, and precomputes each family's ancestor set. It also
 * compiles patterns per discipline and builds a first-token alias index. All of this finishes
 * before any lookup, because IsDescendant and the subject matcher read those tables. Explain and
 * Resolve then take one of two paths: alias-based subject matching when any definition declares
 * aliases, otherwise regex pattern scoring, with results memoized in two concurrent caches capped
 * at 2048 entries each.
 */
using System.Reflection;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Whether any definition declares Aliases decides, on every Explain and Resolve call, between the
/// subject-alias path and the pattern-scoring path, so the packs' content picks the mode.
/// </summary>
public sealed class DynamicFamilyCatalog
{
    private static class BuiltIn
    {
        /// <summary>
        /// Built once by the runtime's type initialization on first use; a missing or invalid pack
        /// surfaces from Default as a TypeInitializationException wrapping the original error.
        /// </summary>
        internal static readonly DynamicFamilyCatalog Value = DynamicFamilyCatalog.LoadEmbedded();
    }

    // Bump only by explicit DataVersion review whenever taxonomy or family classification changes,
    // so stored blueprints can never reuse an analysis made under a prior taxonomy.
    public const string TaxonomyVersion = "3.0.0";

    public static DynamicFamilyCatalog Default => BuiltIn.Value;

    /// <summary>A rule declared for a parent family applies to every child in its subtree (e.g. an
    /// exclusion under <c>E-DUCT</c> holds for a concrete <c>E-DUCT-GALVANIZED_SHEET-NOSH-1P-M</c>).</summary>
    public static bool MatchesRuleFamily(string actual, string expected) =>
        actual.Equals(expected, StringComparison.OrdinalIgnoreCase) || Default.IsDescendant(actual, expected);

    /// <summary>
    /// Compiled entries grouped by discipline; a discipline that no definition declares has no
    /// entry, so the pattern paths see an empty candidate list for it.
    /// </summary>
    private readonly Dictionary<MepDiscipline, Entry[]> index;
    /// <summary>
    /// Maps each family id to every transitive rule-family parent. A root has an empty set, and
    /// because self-parents and cycles are rejected, a family never appears in its own set.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> ancestors = new(StringComparer.OrdinalIgnoreCase);
    public DynamicFamilyCatalog(IEnumerable<DynamicFamilyDefinition> definitions)
    {
        Definitions = definitions.ToArray();
        // Every definition needs a non-blank Id and at least one pattern, and Ids must be distinct
        // under ordinal comparison; otherwise construction throws.
        if (Definitions.Any(d => string.IsNullOrWhiteSpace(d.Id) || d.Patterns.Length == 0) ||
            Definitions.Select(d => d.Id).Distinct(StringComparer.Ordinal).Count() != Definitions.Count)
            throw new InvalidDataException("Family pack contains missing or duplicate family identities.");
        // Each parent must be a different definition of the same discipline, which also guarantees
        // the later Single lookups find exactly one match.
        if (Definitions.Any(d => d.RuleFamilies.Any(parent => parent == d.Id ||
            !Definitions.Any(p => p.Id == parent && p.Discipline == d.Discipline))))
            throw new InvalidDataException("Rule family inheritance must reference an existing same-discipline family.");
        // Memoized depth-first union of parents and their ancestors. For C → B → A it yields {B,
        // A} for C, and B's set is computed once and reused. It runs only after Visit has ruled
        // out cycles; on a cycle this recursion would not end.
        HashSet<string> Ancestors(DynamicFamilyDefinition definition)
        {
            if (ancestors.TryGetValue(definition.Id, out var known))
                return known;
            HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (var parent in definition.RuleFamilies)
            {
                result.Add(parent);
                result.UnionWith(Ancestors(Definitions.Single(d => d.Id == parent)));
            }
            ancestors[definition.Id] = result;
            return result;
        }
        // Cycle detection: visiting holds the ids on the current parent chain, visited the ids
        // already fully checked.
        HashSet<string> visited = new(), visiting = new();
        void Visit(DynamicFamilyDefinition definition)
        {
            if (visited.Contains(definition.Id))
                return;
            // Meeting an id that is still on the current chain means its parents lead back to it.
            if (!visiting.Add(definition.Id))
                throw new InvalidDataException("Cyclic rule family inheritance: " + definition.Id);
            foreach (var parent in definition.RuleFamilies)
                Visit(Definitions.Single(d => d.Id == parent));
            visiting.Remove(definition.Id);
            visited.Add(definition.Id);
        }
        foreach (var definition in Definitions)
            Visit(definition);
        // Fills the ancestor table for every definition, roots included, so IsDescendant never
        // computes lazily.
        foreach (var definition in Definitions)
            Ancestors(definition);
        // Each pattern and exclusion is compiled once here. Enum.Parse throws for a Discipline
        // string that is not a MepDiscipline name, so a bad discipline fails construction.
        index = Definitions.Select(d => new Entry(d, d.Patterns.Select(Regular).ToArray(), d.Exclusions.Select(Regular).ToArray()))
            .GroupBy(e => Enum.Parse<MepDiscipline>(e.Definition.Discipline))
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Runs last because it tokenizes the aliases and names of the already validated
        // definitions.
        BuildSubjectIndex();
    }

    /// <summary>
    /// Deserializes a JSON array of definitions and applies the constructor's checks; a payload of
    /// null throws instead of producing an empty catalog.
    /// </summary>
    public static DynamicFamilyCatalog FromJson(string json) =>
        new(JsonSerializer.Deserialize<List<DynamicFamilyDefinition>>(json)
            ?? throw new InvalidDataException("Empty family pack."));

    /// <summary>
    /// One normalizer serves descriptions, context, aliases and required phrases, so both sides of
    /// each subject comparison are normalized alike.
    /// </summary>
    private static readonly DynamicLanguageNormalizer SubjectLanguage = new();
    // Phrases that open a clause of included or excluded components, keyed by their first character.
    private static readonly Dictionary<char, string[]> BoundaryPhrases = new[]
    {
        "including", "inclusive of", "complete with", "completed with", "supplied with", "fitted with", "equipped with",
        "together with", "comprising", "with", "excluding", "without", "شامل", "شامله", "شاملة", "تشمل", "يشمل", "متضمن",
        "مزود", "بما في ذلك", "مع جميع", "مع"
    }.GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.ToArray());
    /// <summary>
    /// Tokens are runs of letters and digits; all other characters split them, so "2.5mm" gives "2"
    /// and "5mm".
    /// </summary>
    private static readonly Regex Words = new(@"[\p{L}\p{N}]+", RegexOptions.NonBacktracking, Regex.InfiniteMatchTimeout);
    /// <summary>
    /// Collapses dotted or hyphenated lowercase initialisms of three to eight letters, e.g.
    /// "a.h.u." becomes "ahu"; without IgnoreCase, uppercase ones stay split.
    /// </summary>
    private static readonly Regex Initialisms = new(@"\b[a-z](?:\s*[.\-]\s*[a-z]){2,7}\b\.?",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking, Regex.InfiniteMatchTimeout);
    /// <summary>
    /// Case-sensitive; ExplainSubject cuts the subject at its first match, and a match running past
    /// 200 ms throws.
    /// </summary>
    private static readonly Regex Purpose = new(@"\b(?:for|serving|installed in|connected to|between)\b|(?:لخدمة|لشبكة)",
        RegexOptions.Compiled, TimeSpan.FromMilliseconds(200));
    /// <summary>
    /// Returns the index where the first boundary phrase starts, or -1. A phrase counts only at a
    /// word start and when the next character is not a word character. Matching is ordinal, so
    /// phrases match only in the exact form listed. Example: "pump including valves" returns 5,
    /// while "notwithstanding" gives no boundary.
    /// </summary>
    internal static int SubjectBoundaryIndex(string text)
    {
        for (var i = 0; i < text.Length; i++)
            if (BoundaryPhrases.TryGetValue(text[i], out var phrases))
            {
                // A character above 127 selects the Arabic rule, where only letters count as word
                // characters on either side; otherwise digits, joiners, marks and connector
                // punctuation count too.
                var arabic = text[i] > 127;
                if (i > 0 && (arabic ? char.IsLetter(text[i - 1]) : IsWord(text[i - 1])))
                    continue;
                var at = text.AsSpan(i);
                // All phrases tried here share the start i, so which one matches only affects the
                // after-check, not the index returned; "with" followed by "out" fails and
                // "without" then matches.
                foreach (var phrase in phrases)
                    if (at.StartsWith(phrase.AsSpan(), StringComparison.Ordinal))
                    {
                        var after = at[phrase.Length..];
                        if (!after.IsEmpty && (arabic ? char.IsLetter(after[0]) : IsWord(after[0])))
                            continue;
                        // "مزود طاقة غير منقطعة" صفة للبند لا مواد ملحقة: بدون هذا
                        // البند يُقطع سطرُ التسميع عند "مزود" والفئة الصحيحة الموجودة في
                        // الكاتلوج لا تُطابَق أبداً.
                        if (phrase == "مزود" && IsPowerSupply(after))
                            continue;
                        return i;
                    }
            }
        // No boundary: the whole text is the subject and the component clause is empty.
        return -1;
    }
    /// <summary>
    /// Zero-width joiners, combining marks and connector punctuation such as '_' count as word
    /// characters, so a phrase glued to them is not a boundary.
    /// </summary>
    private static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '\u200C' || c == '\u200D' ||
        CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark or UnicodeCategory.ConnectorPunctuation;
    /// <summary>
    /// True only when whitespace follows the phrase and then either one of two spellings of a first
    /// word, or one of two spellings of a second word, whitespace, a third word, whitespace and a
    /// word starting with a fourth. The fixed slices of 4 and 3 skip exactly those words.
    /// </summary>
    private static bool IsPowerSupply(ReadOnlySpan<char> tail)
    {
        if (tail.IsEmpty || !char.IsWhiteSpace(tail[0]))
            return false;
        tail = tail.TrimStart();
        if (tail.StartsWith("طاقه") || tail.StartsWith("طاقة"))
            return true;
        if (!tail.StartsWith("قدره") && !tail.StartsWith("قدرة"))
            return false;
        tail = tail[4..];
        if (tail.IsEmpty || !char.IsWhiteSpace(tail[0]))
            return false;
        tail = tail.TrimStart();
        if (!tail.StartsWith("غير"))
            return false;
        tail = tail[3..];
        return !tail.IsEmpty && char.IsWhiteSpace(tail[0]) && tail.TrimStart().StartsWith("منقطع");
    }
    /// <summary>
    /// Normalizes, then keeps the trimmed text before the first boundary phrase; for normalized
    /// "pump including valves" the result is "pump". With no boundary, the whole normalized text is
    /// returned.
    /// </summary>
    public static string PrimarySubject(string description)
    {
        var normalized = SubjectLanguage.Normalize(description);
        var split = SubjectBoundaryIndex(normalized);
        return split < 0 ? normalized : normalized[..split].Trim();
    }
    /// <summary>
    /// Takes already-normalized text and returns the clause from the boundary onward, phrase
    /// included, or an empty string.
    /// </summary>
    internal static string ComponentClause(string normalized)
    {
        var split = SubjectBoundaryIndex(normalized);
        return split < 0 ? string.Empty : normalized[split..];
    }
    /// <summary>
    /// Same split as PrimarySubject but on EngineeringRecognitionText.Prepare output, so boundaries
    /// are found only where that preparation leaves the phrases in their listed form.
    /// </summary>
    public static string RawPrimarySubject(string description)
    {
        var normalized = EngineeringRecognitionText.Prepare(description);
        var split = SubjectBoundaryIndex(normalized);
        return split < 0 ? normalized : normalized[..split].Trim();
    }
    /// <summary>
    /// The initialism pass runs only when a '.' or '-' occurs; "v.r.f units" becomes ["vrf",
    /// "units"].
    /// </summary>
    private static string[] SubjectTokens(string text)
    {
        if (text.AsSpan().IndexOfAny(['.', '-']) >= 0)
            text = Initialisms.Replace(text, match => new string(match.Value.Where(char.IsAsciiLetter).ToArray()));
        return Words.Matches(text).Select(static m => m.Value).ToArray();
    }
    /// <summary>
    /// Maps a first alias token to every alias starting with it; lists mix disciplines and are
    /// filtered at lookup.
    /// </summary>
    private readonly Dictionary<string, List<SubjectAlias>> subjectIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Id to definition, filled by BuildSubjectIndex; Add cannot collide because the constructor
    /// already rejected duplicate ids.
    /// </summary>
    private readonly Dictionary<string, DynamicFamilyDefinition> identities = new(StringComparer.Ordinal);
    /// <summary>
    /// Pattern-path results keyed by normalized text, discipline and unit; only matched families
    /// are stored.
    /// </summary>
    private readonly ConcurrentDictionary<(string Text, MepDiscipline Discipline, string Unit), DynamicFamilyDefinition?> resolved = new();
    /// <summary>
    /// Explain results keyed by all four inputs; once 2048 entries exist, new results are still
    /// computed but no longer stored.
    /// </summary>
    private readonly ConcurrentDictionary<(string Primary, string Context, MepDiscipline Discipline, string Unit), FamilyResolution> explanations = new();
    private void BuildSubjectIndex()
    {
        // An explicit declaration wins its phrase; derivation covers the rest of the atlas.
        var declared = Definitions.SelectMany(d => d.Aliases).Select(a => string.Join(' ', SubjectTokens(SubjectLanguage.Normalize(a)))).ToHashSet(StringComparer.Ordinal);
        foreach (var definition in Definitions)
        {
            identities.Add(definition.Id, definition);
            // A definition that declares aliases supplies its own complete vocabulary; its flat name does
            // not leak into subject matching (it would collapse sister gauges/materials into one another).
            IEnumerable<string> aliases = definition.Aliases;
            // Names join the vocabulary only for definitions without aliases, and a name whose
            // token text another definition declares as an alias is dropped so that declaration
            // keeps the phrase.
            if (definition.Aliases.Length == 0)
                aliases = aliases.Concat(new[] { definition.Name.En, definition.Name.Ar }.Where(a => !declared.Contains(string.Join(' ', SubjectTokens(SubjectLanguage.Normalize(a))))));
            // AdditionalAliases are added in both cases. Empty token lists are skipped, and
            // duplicates within one definition are removed by joined token text before each alias
            // is filed under its first token.
            foreach (var tokensText in aliases.Concat(definition.AdditionalAliases).Select(a => SubjectTokens(SubjectLanguage.Normalize(a))).Where(t => t.Length != 0).DistinctBy(t => string.Join(' ', t)))
                (subjectIndex.TryGetValue(tokensText[0], out var options) ? options : subjectIndex[tokensText[0]] = new()).Add(new(definition, tokensText));
        }
    }
    public EngineeringArchetype? Archetype(DynamicFamilyDefinition family, string description)
    {
        // Padding both sides with spaces makes aliases match only as whole words.
        var subject = " " + string.Join(' ', SubjectTokens(PrimarySubject(description))) + " ";
        // The longest matching alias text wins, and ties keep declaration order. With no match,
        // the default tuple gives a null Archetype.
        return family.Archetypes.SelectMany(a => a.Aliases.Select(alias => (Archetype: a, Words: string.Join(' ', SubjectTokens(SubjectLanguage.Normalize(alias))))))
            .Where(a => subject.Contains(" " + a.Words + " "))
            .OrderByDescending(a => a.Words.Length).FirstOrDefault().Archetype;
    }

    public DynamicFamilyDefinition? ById(string id) => identities.GetValueOrDefault(id);
    /// <summary>
    /// Returns the first definition in catalog order whose PrimaryObject equals primary ignoring
    /// case; Unknown means any discipline.
    /// </summary>
    public DynamicFamilyDefinition? ByPrimaryObject(string primary, MepDiscipline discipline = MepDiscipline.Unknown) =>
        string.IsNullOrWhiteSpace(primary) ? null : Definitions.FirstOrDefault(d =>
            d.PrimaryObject.Equals(primary, StringComparison.OrdinalIgnoreCase) &&
            (discipline == MepDiscipline.Unknown || d.Discipline == discipline.ToString()));
    /// <summary>
    /// Normalizes description, context and unit before Explain. Returns the suggested family only
    /// when the resolution's CanApprove is true; otherwise returns null.
    /// </summary>
    public DynamicFamilyDefinition? Recognize(string description, string context = "", MepDiscipline discipline = MepDiscipline.Unknown, string unit = "")
    {
        var explained = Explain(SubjectLanguage.Normalize(description), SubjectLanguage.Normalize(context), discipline,
            DynamicLanguageNormalizer.Unit(unit));
        return explained.CanApprove ? ById(explained.SuggestedFamily!) : null;
    }
    /// <summary>
    /// Takes already-normalized text and unit and always returns a definition: a recognized family
    /// or a synthesized composed one.
    /// </summary>
    public DynamicFamilyDefinition Resolve(string normalized, MepDiscipline discipline, string unit, string system, string family)
    {
        // In alias mode the system string is passed to Explain as context, and anything not
        // approved becomes the Composed definition marked for review.
        if (Definitions.Any(d => d.Aliases.Length != 0))
        {
            var explained = Explain(normalized, system, discipline, unit);
            if (explained.CanApprove && ById(explained.SuggestedFamily!) is { } known)
                return known;
            return Composed(discipline, unit, system);
        }
        var key = (normalized, discipline, unit);
        if (resolved.TryGetValue(key, out var cached))
            return cached;
        // Score is 10 per pattern matching the whole text, plus 100 per pattern matching the head,
        // plus Priority. With priority 5 and one pattern matching both, the score is 115. A score
        // equal to Priority means no pattern matched, so the family is dropped; ties go to the
        // ordinally smaller Id.
        var candidates = index.GetValueOrDefault(discipline, Array.Empty<Entry>());
        // The head is the text before the first "including", found by an ordinal, case-sensitive
        // split.
        var head = normalized.Split("including", 2)[0];
        // Patterns matched before any included components weigh most; exclusions and unit limits rule a family out.
        var subjectHit = candidates.Where(e =>
                (e.Definition.Units.Length == 0 || e.Definition.Units.AsSpan().Contains(unit)) &&
                e.Exclusions.All(r => !r.IsMatch(normalized)))
            .Select(e => (Definition: e.Definition, Score: e.Patterns.Count(r => r.IsMatch(normalized)) * 10 +
                e.Patterns.Count(r => r.IsMatch(head)) * 100 + e.Definition.Priority))
            .Where(e => e.Score > e.Definition.Priority)
            .OrderByDescending(e => e.Score).ThenBy(e => e.Definition.Id, StringComparer.Ordinal).FirstOrDefault();
        // Only a real match is cached; the fallback below is rebuilt on every call.
        if (subjectHit.Definition is not null)
        {
            if (resolved.Count < 2048)
                resolved.TryAdd(key, subjectHit.Definition);
            return subjectHit.Definition;
        }
        // The Id depends only on discipline and unit. Electrical with "m" gives
        // "E-COMPOSED-linear", with terminations and supports among its primitives.
        var electrical = discipline == MepDiscipline.Electrical;
        // The match is exact: "m" is linear, "m2" area, "each" or "set" equipment, and anything
        // else, including an empty unit, is measured-work.
        var owned = unit == "m" ? "linear" : unit == "m2" ? "area" : unit is "each" or "set" ? "equipment" : "measured-work";
        return new DynamicFamilyDefinition
        {
            Id = (electrical ? "E" : "M") + "-COMPOSED-" + owned,
            Discipline = discipline.ToString(),
            Division = electrical ? "Electrical" : "Mechanical",
            System = system.Length > 0 ? system : electrical ? "ElectricalServices" : "MechanicalServices",
            Subsystem = owned,
            Family = "Composed",
            Subfamily = owned,
            Name = new(electrical ? "Electrical assembly" : "Mechanical assembly", electrical ? "تجميعة أعمال كهربائية" : "تجميعة أعمال ميكانيكية"),
            Primitives = unit == "m" ? ["main-material", electrical ? "terminations" : "connections", "supports", "installation"] :
                unit == "m2" ? ["main-material", "fixings", "installation"] : ["supplied-equipment", electrical ? "electrical-interface" : "connections", "installation"]
        };
    }
    /// <summary>
    /// Returns the state, a suggested id and the ranked candidates. A cached result is returned as
    /// is, so repeated calls with the same four strings share one object.
    /// </summary>
    public FamilyResolution Explain(string primary, string context, MepDiscipline discipline, string unit)
    {
        var key = (primary, context, discipline, unit);
        if (explanations.TryGetValue(key, out var cached))
            return cached;
        if (Definitions.Any(d => d.Aliases.Length != 0))
        {
            var authoritative = ExplainSubject(primary, context, discipline, unit);
            if (explanations.Count < 2048)
                explanations.TryAdd(key, authoritative);
            return authoritative;
        }
        // Patterns may match anywhere in the description plus context, but only matches in the
        // head, before "including" or the Arabic alternatives in the split, count as primary
        // evidence.
        var all = primary + " " + context;
        var head = Regex.Split(primary, @"\bincluding\b|بما\s+في|شامل", RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(200))[0];
        var candidates = new List<FamilyCandidate>();
        var rejected = new List<string>();
        foreach (var entry in index.GetValueOrDefault(discipline, Array.Empty<Entry>()))
        {
            var primaryMatches = entry.Patterns.Where(p => p.IsMatch(head)).Select(p => p.ToString()!).ToArray();
            var matches = entry.Patterns.Where(p => p.IsMatch(all)).Select(p => p.ToString()!).ToArray();
            // A family with no match in the combined text is ignored entirely, including for
            // rejection reporting.
            if (matches.Length == 0)
                continue;
            var rejectedByException = entry.Exclusions.Any(p => p.IsMatch(all));
            var unitCompatible = entry.Definition.Units.Length == 0 || entry.Definition.Units.AsSpan().Contains(unit);
            if (rejectedByException || !unitCompatible)
            {
                // Excluded or unit-incompatible families are reported only when their patterns
                // matched the head.
                if (primaryMatches.Length != 0)
                    rejected.Add(entry.Definition.Id + ": " + (rejectedByException ? "negative technical evidence" : "incompatible measurement unit"));
                continue;
            }
            candidates.Add(new(entry.Definition.Id, entry.Definition.Name, primaryMatches.Length, matches.Length,
                primaryMatches.Length != 0
                    ? "Primary item identity matched; unit compatible"
                    : "Context-only match; confirm the measured item", entry.Definition.Priority));
        }
        // Ranks by head matches, then total matches, then higher Priority, then ordinal Id.
        var ordered = candidates.OrderByDescending(c => c.PrimaryMatches)
            .ThenByDescending(c => c.SupportingMatches).ThenByDescending(c => c.Priority)
            .ThenBy(c => c.Id, StringComparer.Ordinal).ToArray();
        var primaryCandidates = ordered.Where(c => c.PrimaryMatches > 0).ToArray();
        // Keeps the most specific primary candidates: a candidate drops out when another primary
        // candidate descends from it. E-DUCT and one of its children both matching leave a single
        // leaf, so the state is Confident.
        var primaryLeaves = primaryCandidates.Where(c =>
            !primaryCandidates.Any(other => other.Id != c.Id && IsDescendant(other.Id, c.Id))).ToArray();
        // One leaf is Confident and several are Ambiguous. Without head matches, several
        // context-only candidates are Probable and one is SectionDerived. With no candidates, any
        // rejection gives ConflictingEvidence; otherwise the state is Unclassified.
        var state = primaryLeaves.Length == 1 ? FamilyResolutionState.Confident
            : primaryLeaves.Length > 1 ? FamilyResolutionState.Ambiguous
            : ordered.Length > 1 ? FamilyResolutionState.Probable
            : ordered.Length == 1 ? FamilyResolutionState.SectionDerived
            : rejected.Count > 0 ? FamilyResolutionState.ConflictingEvidence : FamilyResolutionState.Unclassified;
        // A blank primary text overrides any state earned from context alone.
        if (primary.Trim().Length == 0)
            state = FamilyResolutionState.InsufficientEvidence;
        // Suggests the unique leaf, else the top-ranked candidate, else an empty id.
        var resolution = new FamilyResolution(state, primaryLeaves.Length == 1 ? primaryLeaves[0].Id : ordered.FirstOrDefault()?.Id ?? "", ordered, rejected,
            state == FamilyResolutionState.Confident ? "A unique primary family with compatible unit was found." : "Confirm the measured family before applying a new analysis.");
        if (explanations.Count < 2048)
            explanations.TryAdd(key, resolution);
        return resolution;
    }
    /// <summary>
    /// Strict descendants only, so equality is left to MatchesRuleFamily; an unknown child id
    /// returns false.
    /// </summary>
    public bool IsDescendant(string child, string ancestor) => ancestors.TryGetValue(child, out var known) && known.Contains(ancestor);
    /// <summary>
    /// Tries every token position as an alias start and records hits as definition, start token and
    /// token count.
    /// </summary>
    private List<SubjectHit> FindSubjects(string text, MepDiscipline discipline)
    {
        var tokens = SubjectTokens(text);
        var hits = new List<SubjectHit>();
        for (var start = 0; start < tokens.Length; start++)
        {
            // A plural token falls back to the alias of its singular.
            List<SubjectAlias>? matches;
            // Only the first token gets this plural fallback, by dropping one trailing 's'.
            if (!subjectIndex.TryGetValue(tokens[start], out matches))
            {
                if (!tokens[start].EndsWith('s') ||
                    !subjectIndex.TryGetValue(tokens[start][..^1], out matches))
                    continue;
            }
            foreach (var alias in matches)
            {
                if (discipline != MepDiscipline.Unknown && alias.Definition.Discipline != discipline.ToString())
                    continue;
                // A family that requires a companion phrase matches only where the subject contains it.
                if (alias.Definition.RequiredSubjectAliases.Length > 0 &&
                    !alias.Definition.RequiredSubjectAliases.Any(required => (" " + string.Join(' ', tokens) + " ")
                        .Contains(" " + SubjectLanguage.Normalize(required) + " ")))
                    continue;
                // An alias must fit in the remaining tokens, and each of its tokens must equal the
                // text token or, if longer than three characters and not ending in 's', equal it
                // plus "s" or "es". So "duct" matches "ducts" but "fan" does not match "fans".
                if (start + alias.Tokens.Length <= tokens.Length &&
                    !alias.Tokens.Where((t, i) => t != tokens[start + i] && (t.Length <= 3 || t.EndsWith('s') ||
                            tokens[start + i] != t + "s" && tokens[start + i] != t + "es")).Any())
                    hits.Add(new(alias.Definition, start, alias.Tokens.Length));
            }
        }
        // Drops any hit inside a strictly longer hit, so a three-token alias beats a one-token
        // alias on the same span, then keeps one hit per family and start.
        return hits.Where(hit => !hits.Any(other => other.Start <= hit.Start &&
            other.Start + other.Length >= hit.Start + hit.Length && other.Length > hit.Length))
            .DistinctBy(h => h.Definition.Id + ":" + h.Start).ToList();
    }
    /// <summary>
    /// Narrows the description to its primary noun phrase and looks for alias hits there. It then
    /// falls back to patterns, the context's subject, or paired contextual aliases, and finally
    /// decides among the leftmost hits.
    /// </summary>
    private FamilyResolution ExplainSubject(string primary, string context, MepDiscipline discipline, string unit)
    {
        var subject = PrimarySubject(primary);
        // A purpose clause ("for", "serving", ...) states what the item serves; the subject ends before it.
        var purposeRef = Purpose.Match(subject);
        // A match at index 0 does not cut, so a subject opening with a purpose word stays whole.
        if (purposeRef.Success && purposeRef.Index > 0)
            subject = subject[..purposeRef.Index];
        // Pattern fallback hits below set their start by counting tokens before the match, with a
        // length of at least one token.
        var hits = FindSubjects(subject, discipline);
        // Without an alias hit, a pattern-only family may still name the subject.
        if (hits.Count == 0)
            foreach (var entry in index.GetValueOrDefault(discipline, Array.Empty<Entry>())
                .Where(e => e.Definition.Aliases.Length == 0))
                if (entry.Patterns.Select(p => p.Match(subject)).FirstOrDefault(m => m.Success) is { } pattern &&
                    !entry.Exclusions.Any(p => p.IsMatch(subject)))
                    hits.Add(new(entry.Definition, SubjectTokens(subject[..pattern.Index]).Length, Math.Max(1, SubjectTokens(pattern.Value).Length)));
        // A pattern-only child family refines a subject already found for its parent.
        foreach (var entry in index.GetValueOrDefault(discipline, Array.Empty<Entry>())
            .Where(e => e.Definition.Aliases.Length == 0 && hits.Any(h => IsDescendant(e.Definition.Id, h.Definition.Id))))
            if (entry.Patterns.Select(p => p.Match(subject)).FirstOrDefault(m => m.Success) is { } bare &&
                !entry.Exclusions.Any(p => p.IsMatch(subject)))
                hits.Add(new(entry.Definition, SubjectTokens(subject[..bare.Index]).Length, Math.Max(1, SubjectTokens(bare.Value).Length)));
        var tokens = SubjectTokens(subject);
        // A subject starting with a number, optionally after a size word, names a component size
        // rather than an object, so the context's subject is searched instead and the result is
        // marked contextual.
        var suppliedComponent = tokens.Length > 0 && Regex.IsMatch(subject,
            @"^(?:(?:dn|od|pn|size|diameter|قطر|مقاس)\s*)?\d", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
        var contextual = false;
        if (hits.Count == 0 && suppliedComponent)
        {
            hits = FindSubjects(PrimarySubject(context), discipline);
            contextual = true;
        }
        // The last resort needs both a contextual subject alias in the row and a service alias in
        // the context; such a hit spans the whole subject.
        if (hits.Count == 0)
        {
            var subjectWords = " " + string.Join(' ', tokens) + " ";
            var serviceWords = " " + string.Join(' ', SubjectTokens(PrimarySubject(context))) + " ";
            foreach (var definition in Definitions.Where(d => discipline == MepDiscipline.Unknown || d.Discipline == discipline.ToString()))
                if (definition.ContextualSubjectAliases.Any(a => ContainsPhrase(subjectWords, a)) &&
                    definition.ServiceContextAliases.Any(a => ContainsPhrase(serviceWords, a)))
                    hits.Add(new(definition, 0, tokens.Length));
        }
        var rejected = new List<string>();
        // Parents yield to their descendants found in the same row.
        hits = hits.Where(h => !hits.Any(other => other.Definition.Id != h.Definition.Id &&
            IsDescendant(other.Definition.Id, h.Definition.Id))).ToList();
        // Sorted by start and then longer first, so grouping keeps each family's leftmost, longest
        // hit.
        var ordered = hits.OrderBy(h => h.Start).ThenByDescending(h => h.Length)
            .GroupBy(h => h.Definition.Id).Select(g => g.First()).ToArray();
        // Contenders start where the first hit starts or are linked to it by "and" or "or" tokens.
        // For "pump and motor", a "motor" hit at token 2 follows "and", joins the pump hit, and
        // the state becomes Ambiguous.
        var first = ordered.FirstOrDefault();
        var contenders = first is null ? Array.Empty<SubjectHit>() :
            ordered.Where(h => h.Start == first.Start || tokens.Skip(first.Start + first.Length).Take(Math.Max(0, h.Start - first.Start - first.Length)).Any(t => t is "and" or "or" or "و" or "او")).ToArray();
        // A contender yields to a more specific contender below it.
        contenders = contenders.Where(h => !contenders.Any(other => other.Definition.Id != h.Definition.Id &&
            IsDescendant(other.Definition.Id, h.Definition.Id))).ToArray();
        // Both the legacy units and the measurement axis must admit the row's unit; a missing unit is
        // left for review.
        var compatible = contenders.Where(h => unit.Length == 0 ||
            ((h.Definition.Units.Length == 0 || h.Definition.Units.Select(DynamicLanguageNormalizer.Unit).Contains(DynamicLanguageNormalizer.Unit(unit))) &&
            (h.Definition.MeasurementUnits.Length == 0 || h.Definition.MeasurementUnits.Select(DynamicLanguageNormalizer.Unit).Contains(DynamicLanguageNormalizer.Unit(unit))))).ToArray();
        // Unit-incompatible contenders stay in the candidate list; they are only reported here.
        foreach (var item in contenders.Except(compatible))
            rejected.Add(item.Definition.Id + ": incompatible measurement unit; retained for review.");
        // One contender with an incompatible unit is ConflictingEvidence, and a single compatible
        // contender found via the context is SectionDerived.
        var state = contenders.Length == 0 ? FamilyResolutionState.Unclassified
            : contenders.Length > 1 ? FamilyResolutionState.Ambiguous
            : compatible.Length == 0 ? FamilyResolutionState.ConflictingEvidence
            : contextual ? FamilyResolutionState.SectionDerived : FamilyResolutionState.Confident;
        // A single contender is suggested even when its unit conflicts; the state carries the
        // conflict.
        var suggested = contenders.Length == 1 ? contenders[0].Definition.Id : "";
        // Contextual candidates report zero primary matches so they never read as row evidence.
        var candidates = ordered.Select(h => new FamilyCandidate(h.Definition.Id, h.Definition.Name,
                contextual ? 0 : 1, 1, contextual ? "Section candidate for a technical continuation; confirm measured identity" : "Bounded primary noun phrase; included accessories excluded", h.Definition.Priority))
            .ToArray();
        return new(state, suggested, candidates, rejected,
            state == FamilyResolutionState.Confident ? "Primary priced item recognized" + (unit.Length == 0 ? "; measurement unit missing and requires review." : "; unit compatible.") :
                state == FamilyResolutionState.ConflictingEvidence ? "Primary item conflicts with its measurement unit; engineering review required." :
                state == FamilyResolutionState.Ambiguous ? "More than one primary priced object; confirm the assembly or split scope before analysis." :
                contextual ? "Section suggests a family, but the row does not explicitly identify the priced object." : "No defensible primary item; retain for engineering review.");
    }
    /// <summary>
    /// Alias-mode fallback: same unit mapping as Resolve's, but a minimal review-marked definition
    /// with two primitives and the system string kept unchanged.
    /// </summary>
    private static DynamicFamilyDefinition Composed(MepDiscipline discipline, string unit, string system)
    {
        var owned = unit == "m" ? "linear" : unit == "m2" ? "area" : unit is "each" or "set" ? "equipment" : "measured-work";
        return new DynamicFamilyDefinition
        {
            Id = (discipline == MepDiscipline.Electrical ? "E" : "M") + "-COMPOSED-" + owned,
            Discipline = discipline.ToString(),
            Family = "Composed",
            System = system,
            Subfamily = owned,
            Name = new("Unclassified measured item", "بند مقاس يحتاج تصنيفاً"),
            Primitives = ["main-material", "installation"],
            ReviewStatus = "Unclassified supply/labor worksheet only; engineer must define the analysis"
        };
    }
    /// <summary>
    /// Kept in construction order, which ByPrimaryObject and the contextual alias scan follow.
    /// </summary>
    public IReadOnlyList<DynamicFamilyDefinition> Definitions { get; }

    /// <summary>
    /// Merge order matters: v1 and v2 must not share ids, v3 replaces same ids, the mechanical and
    /// electrical packs must add new ids, and Arabic terms only extend existing ones. The equipment
    /// unit default tests the raw "equipment" primitive before primitives are canonicalized; both
    /// Enrich steps then run before the constructor checks.
    /// </summary>
    private static DynamicFamilyCatalog LoadEmbedded()
    {
        using var stream = typeof(DynamicFamilyCatalog).Assembly
            .GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.families.v1.json")
            ?? throw new InvalidDataException("Missing engineering family pack.");
        using var reader = new StreamReader(stream);
        using var expansion = typeof(DynamicFamilyCatalog).Assembly
            .GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.families.v2.json")
            ?? throw new InvalidDataException("Missing engineering expansion pack.");
        // ToDictionary throws if v1 and v2 share an Id.
        var definitions = (JsonSerializer.Deserialize<List<DynamicFamilyDefinition>>(reader.ReadToEnd()) ?? new()).Concat(
            JsonSerializer.Deserialize<List<DynamicFamilyDefinition>>(expansion) ?? new()).ToDictionary(d => d.Id, StringComparer.Ordinal);
        using var foundation = typeof(DynamicFamilyCatalog).Assembly
            .GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.families.v3.json")
            ?? throw new InvalidDataException("Missing universal engineering pack.");
        foreach (var f in JsonSerializer.Deserialize<List<DynamicFamilyDefinition>>(foundation) ?? new())
            definitions[f.Id] = f; // the finite measured-item axis above the per-discipline vocabulary packs
        using var mechanical = typeof(DynamicFamilyCatalog).Assembly
            .GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.families.mechanical.v1.json")
            ?? throw new InvalidDataException("Missing Mechanical family expansion.");
        foreach (var f in JsonSerializer.Deserialize<List<DynamicFamilyDefinition>>(mechanical) ?? new())
            definitions.Add(f.Id, f); // disjoint values from the electrical pack and the shipped v3 base
        using var electrical = typeof(DynamicFamilyCatalog).Assembly
            .GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.families.electrical.v1.json")
            ?? throw new InvalidDataException("Missing Electrical family expansion.");
        foreach (var f in JsonSerializer.Deserialize<List<DynamicFamilyDefinition>>(electrical) ?? new())
            definitions.Add(f.Id, f);
        using var arabic = typeof(DynamicFamilyCatalog).Assembly
            .GetManifestResourceStream("RenriRio.Core.Analysis.Dynamic.terminology.ar.v1.json")
            ?? throw new InvalidDataException("Missing Arabic engineering terminology pack.");
        foreach (var (id, phrases) in JsonSerializer.Deserialize<Dictionary<string, string[]>>(arabic)
            ?? throw new InvalidDataException("Empty Arabic engineering terminology pack."))
        {
            // An unknown id or blank phrase throws. Appending these phrases makes that definition
            // declare aliases, which switches the whole catalog to alias mode and keeps its names
            // out of the subject index.
            if (!definitions.TryGetValue(id, out var entry) || phrases.Any(string.IsNullOrWhiteSpace))
                throw new InvalidDataException("Invalid Arabic terminology family or phrase: " + id + ".");
            definitions[id] = entry with { Aliases = entry.Aliases.Concat(phrases).Distinct(StringComparer.Ordinal).ToArray() };
        }
        // Atlas point 2 — equipment without a declared measurement axis is counted by each, set or lump sum.
        return new DynamicFamilyCatalog(definitions.Values
            .Select(d => d.MeasurementUnits.Length == 0
                && d.Primitives.Contains("equipment", StringComparer.Ordinal)
                ? d with { MeasurementUnits = new[] { "each", "set", "ls" } } : d)
            // Atlas point 1 — one name per capability keeps its original out of sight: producers emit
            // aliases, the taxonomy speaks capability. Idempotent over already-canonical packs.
            .Select(d => d.Primitives.Any(p => Canonical(p) != p)
                ? d with { Version = TaxonomyVersion, Primitives = d.Primitives.Select(Canonical).ToArray() } : d)
            .Select(MechanicalCostCatalog.Enrich)
            .Select(ElectricalCostCatalog.Enrich));
    }

    /// <summary>
    /// A definition with its patterns and exclusions compiled once at construction.
    /// </summary>
    private sealed record Entry(DynamicFamilyDefinition Definition, Regex[] Patterns, Regex[] Exclusions);
    private sealed record SubjectAlias(DynamicFamilyDefinition Definition, string[] Tokens);
    /// <summary>
    /// Start and Length count tokens of the tokenized subject, not characters.
    /// </summary>
    private sealed record SubjectHit(DynamicFamilyDefinition Definition, int Start, int Length);
    /// <summary>
    /// Compiled and culture-invariant; a match running past 200 ms throws
    /// RegexMatchTimeoutException.
    /// </summary>
    internal static Regex Regular(string pattern) => new(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    // Atlas point 1 — one authoritative name per capability: producers emit the primitive's alias,
    // consumers test the capability. Canonicalization happens once, at pack load.
    internal static string Canonical(string id) => id switch
    {
        "equipment" => "supplied-equipment",
        "enclosure" => "supplied-enclosure",
        "breakers" => "supplied-breakers",
        _ => id
    };
    /// <summary>Whole-term match: an alias counts only where all its words appear as whole words.</summary>
    internal static bool ContainsPhrase(string words, string alias) =>
        words.Contains(" " + string.Join(' ', SubjectTokens(SubjectLanguage.Normalize(alias))) + " ");
}
