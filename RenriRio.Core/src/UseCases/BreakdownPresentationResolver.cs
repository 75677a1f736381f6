/*
 * Turns a BoqItem into display strings for a breakdown (family title, section title, parent scope
 * and visible item label) and fingerprints the evidence those strings draw on. Each public
 * resolver tries the item's Working* values first, then source-document text (preferred header,
 * Group, source-occurrence hierarchy, inherited description context), then structured or derived
 * fields, and finally a fixed fallback. Candidates are compared in their Key form and filtered by
 * Meaningful, which rejects blanks and generic column-heading labels. VisibleItemLabel adds
 * distinctive scope words only when several family peers share one base label but differ in
 * context. Regex calls use 100 ms timeouts, and a timeout surfaces to the caller as
 * RegexMatchTimeoutException.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class BreakdownPresentationResolver
{
    /// <summary>
    /// Serialized as the first element of every fingerprint payload, so any change to this string
    /// changes the hashed input for every item.
    /// </summary>
    public const string Version = "breakdown-presentation-3";
    /// <summary>
    /// PresentationOccurrences reads at most this many source occurrences, which bounds the work
    /// for items sourced from many rows.
    /// </summary>
    private const int MaxEvidenceOccurrences = 128;
    /// <summary>
    /// Hierarchy levels past this depth are left out of the fingerprint. ScopeCandidates uses the
    /// same reach of 16 levels: the first level plus up to 15 more.
    /// </summary>
    private const int MaxHierarchyDepth = 16;
    /// <summary>
    /// Fingerprint strings are trimmed and then cut to this length.
    /// </summary>
    private const int MaxEvidenceTextLength = 512;
    /// <summary>
    /// Tries these in order: the working title, the override for trade-only items, the source
    /// titles that IsSupportedSourceTitle accepts, DeriveFamilyTitle, then Section,
    /// EngineeringFamilyGroup, Family and System, and finally "Items". The candidate sequence is
    /// lazy, so evaluation stops at the first accepted title.
    /// </summary>
    public static string FamilyTitle(BoqItem item, string? preferredSourceHeader = null)
    {
        if (!string.IsNullOrWhiteSpace(item.WorkingFamilyTitle)) return item.WorkingFamilyTitle.Trim();
        // Trade-only items never reach source or derived titles. A null override yields
        // "Unclassified Items", but a blank override is returned as is.
        if (item.IsTradeOnlyItem) return EngineeringOverrideService.Value(item, EngineeringOverrideField.Family) ?? "Unclassified Items";

        foreach (var candidate in SourceTitleCandidates(item, preferredSourceHeader))
            if (IsSupportedSourceTitle(candidate, item)) return candidate.Trim();

        // The derived title is used only if it is neither blank nor a generic label.
        var canonical = DeriveFamilyTitle(item);
        if (Meaningful(canonical)) return canonical;

        foreach (var fallback in new[] { item.Section, item.EngineeringFamilyGroup, item.Family, item.System })
            if (Meaningful(fallback)) return fallback!.Trim();
        return "Items";
    }

    /// <summary>
    /// Returns the first meaningful value among six location or package fields, trimmed. Otherwise
    /// it falls back to a label chosen by discipline.
    /// </summary>
    public static string SectionTitle(BoqItem item)
    {
        foreach (var candidate in new[]
        {
            item.Section, item.MepSystem, item.System, item.Engineering?.System,
            item.ScopePackageLabel, item.LogicalPackageName
        })
            if (Meaningful(candidate)) return candidate!.Trim();
        return item.Discipline == MepDiscipline.Electrical ? "Electrical Items"
            : item.Discipline == MepDiscipline.Mechanical ? "Mechanical Items" : "MEP Items";
    }

    /// <summary>
    /// Uses the working scope verbatim (trimmed) when present. Otherwise each scope candidate is
    /// deduplicated and accepted only if it is meaningful and does not merely repeat the item's own
    /// Description, TenderVariant or WorkingDescription. Returns an empty string when nothing
    /// qualifies.
    /// </summary>
    public static string ParentScope(BoqItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.WorkingFamilyScope)) return item.WorkingFamilyScope.Trim();
        foreach (var raw in ScopeCandidates(item))
        {
            var scope = DeduplicateScope(raw);
            if (UsefulParentScope(scope, new[] { item })) return scope;
        }
        return "";
    }

    /// <summary>
    /// Returns the base label alone unless at least two family items share it and their scope
    /// contexts differ. In that case it appends the words that set this item apart, for example
    /// "Gate valve — basement car park".
    /// </summary>
    public static string VisibleItemLabel(
        BoqItem item,
        IReadOnlyList<BoqItem> familyItems,
        string? preferredLabel = null)
    {
        if (!string.IsNullOrWhiteSpace(item.WorkingVariant)) return item.WorkingVariant.Trim();
        if (!string.IsNullOrWhiteSpace(item.WorkingDescription)) return item.WorkingDescription.Trim();

        // FirstMeaningful skips only blank values, so a generic label can still be returned here.
        // It gives "Item" when every value is blank.
        var label = FirstMeaningful(preferredLabel, item.TenderVariant, item.Description);
        if (familyItems.Count < 2) return label;

        // Peers are family items whose own base label, which includes their working values,
        // matches this label in Key form.
        var peers = familyItems.Where(peer => Equivalent(BaseItemLabel(peer), label)).ToArray();
        if (peers.Length < 2) return label;

        var contexts = peers.Select(VariantContext).ToArray();
        // Looks the item up by reference first. Failing that, it matches by a non-empty Id, so an
        // equal-Id copy of the item still finds its peer slot.
        var index = Array.FindIndex(peers, peer => ReferenceEquals(peer, item));
        if (index < 0 && item.Id != Guid.Empty) index = Array.FindIndex(peers, peer => peer.Id == item.Id);
        if (index < 0 || string.IsNullOrWhiteSpace(contexts[index])) return label;

        // Needs two or more distinct non-empty contexts. For example, three peers with contexts
        // "Basement", "Basement" and "" yield one key, so no suffix is added.
        var distinctKeys = contexts.Where(context => !string.IsNullOrWhiteSpace(context)).Select(Key).Distinct(StringComparer.Ordinal).ToArray();
        if (distinctKeys.Length < 2) return label;

        // Calls FamilyTitle without a preferred header, so family words are removed from the
        // evidence even when the caller displays a different header.
        var evidence = ConciseDistinctiveEvidence(contexts[index], contexts, label, FamilyTitle(item));
        if (!Meaningful(evidence) || Equivalent(evidence, label)) return label;
        return $"{label} — {evidence}";
    }

    /// <summary>
    /// Accepts a candidate title when it equals the item's Section or System in Key form, shares a
    /// stemmed non-generic token with the item's descriptive fields, or satisfies one of the
    /// directional rules below.
    /// </summary>
    public static bool IsSupportedSourceTitle(string? candidate, BoqItem item)
    {
        if (!Meaningful(candidate)) return false;
        var candidateKey = Key(candidate);
        if (Same(candidateKey, item.Section) || Same(candidateKey, item.System)) return true;

        // A candidate made only of generic words, digits or one-character tokens has no tokens and
        // is rejected.
        var candidateTokens = Tokens(candidate!).ToHashSet(StringComparer.Ordinal);
        if (candidateTokens.Count == 0) return false;
        var evidence = string.Join(' ',
            item.Description, item.GeneralDescription, item.Section, item.System, item.Family,
            item.ItemType, item.Application, item.Material, item.PressureOrRating, item.Specification,
            item.Engineering?.System ?? "", item.Engineering?.Subsystem ?? "", item.Engineering?.Family ?? "",
            item.Engineering?.ItemType ?? "", item.Engineering?.ApplicationText() ?? "");
        var evidenceTokens = Tokens(evidence).ToHashSet(StringComparer.Ordinal);
        if (candidateTokens.Overlaps(evidenceTokens)) return true;

        // Directional wording may be situated rather than copied into item metadata.
        var evidenceKey = Key(evidence);
        // These rules are ordinal substring tests on the Key form of the evidence. For example, a
        // candidate whose only token is "horizontal" passes when the evidence mentions "buried".
        if (candidateTokens.Contains("horizontal") && ContainsAny(evidenceKey, "underground", "below ground", "buried", "horizontal"))
            return true;
        if ((candidateTokens.Contains("vertical") || candidateTokens.Contains("stack") || candidateTokens.Contains("riser")) &&
            ContainsAny(evidenceKey, "inside building", "above ground", "vertical", "stack", "riser"))
            return true;
        if (candidateTokens.Contains("external") && ContainsAny(evidenceKey, "external", "outside", "outdoor")) return true;
        if (candidateTokens.Contains("internal") && ContainsAny(evidenceKey, "internal", "inside", "indoor")) return true;
        return false;
    }

    /// <summary>
    /// Rejects a scope that only restates a child's own label. Because Same never matches an empty
    /// key, blank child fields cannot cause a rejection.
    /// </summary>
    public static bool UsefulParentScope(string? candidate, IReadOnlyList<BoqItem> children)
    {
        if (!Meaningful(candidate)) return false;
        var key = Key(candidate);
        return !children.Any(item => Same(key, item.Description) || Same(key, item.TenderVariant) || Same(key, item.WorkingDescription));
    }

    /// <summary>
    /// Returns false whenever the left value normalizes to empty, so two blank strings are not
    /// equivalent.
    /// </summary>
    public static bool Equivalent(string? left, string? right) => Same(Key(left), right);

    /// <summary>
    /// Removes duplicate paragraphs (split on blank lines) first, then duplicate lines, comparing
    /// them by Key. For example, "A\n\nB\n\nA" becomes "A\n\nB". If nothing repeats, the raw input
    /// is returned untrimmed.
    /// </summary>
    public static string DeduplicateScope(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var raw = value!;
        var paragraphParts = Regex.Split(raw, @"(?:\r?\n)[ \t]*(?:\r?\n)+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (paragraphParts.Length > 1)
        {
            var deduped = paragraphParts.Where(part => !string.IsNullOrWhiteSpace(part)).DistinctBy(Key, StringComparer.Ordinal).ToArray();
            // Rejoins with "\n\n" only when a duplicate paragraph was dropped. Otherwise control
            // falls through to the line-level check.
            if (deduped.Length != paragraphParts.Count(part => !string.IsNullOrWhiteSpace(part))) return string.Join("\n\n", deduped);
        }
        var lines = Regex.Split(raw, @"\r?\n", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        var uniqueLines = lines.DistinctBy(Key, StringComparer.Ordinal).ToArray();
        // Blank lines are removed only when a duplicate line is found. If no line repeats, the raw
        // text keeps its blank lines.
        if (uniqueLines.Length != lines.Length) return string.Join("\n", uniqueLines);
        return raw;
    }

    /// <summary>
    /// Hashes a JSON array of the Version string, the four working values, and each occurrence's
    /// inherited context and hierarchy, all bounded. Fields such as Description and Section are not
    /// part of it. Element order matters because the payload is an array.
    /// </summary>
    public static string EvidenceFingerprint(BoqItem item)
    {
        var occurrences = PresentationOccurrences(item).Select(source => new object[] {
            Bounded(source.InheritedDescriptionContext),
            (source.OriginalHierarchy ?? Array.Empty<string>()).Take(MaxHierarchyDepth).Select(Bounded).ToArray()
        }).ToArray();
        return EngineeringItemUnderstanding.Hash(JsonSerializer.Serialize(new object[] {
            Version, Bounded(item.WorkingFamilyTitle), Bounded(item.WorkingFamilyScope),
            Bounded(item.WorkingVariant), Bounded(item.WorkingDescription), occurrences
        }));
    }

    /// <summary>
    /// Yields the preferred header, then Group, then the top hierarchy entry of each occurrence,
    /// with entries deduplicated by Key. The first two are not deduplicated against the hierarchy
    /// entries.
    /// </summary>
    private static IEnumerable<string> SourceTitleCandidates(BoqItem item, string? preferred)
    {
        if (!string.IsNullOrWhiteSpace(preferred)) yield return preferred!;
        if (!string.IsNullOrWhiteSpace(item.Group)) yield return item.Group!;
        foreach (var value in PresentationOccurrences(item)
            .Select(source => source.OriginalHierarchy?.FirstOrDefault()).Where(title => !string.IsNullOrWhiteSpace(title)).DistinctBy(Key, StringComparer.Ordinal))
            yield return value!;
    }

    /// <summary>
    /// Yields scope candidates from most to least specific: the general description, the inherited
    /// contexts, hierarchy levels two through sixteen, and then Section, System and Family.
    /// </summary>
    private static IEnumerable<string> ScopeCandidates(BoqItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.GeneralDescription)) yield return item.GeneralDescription!;
        foreach (var value in PresentationOccurrences(item).Select(source => source.InheritedDescriptionContext).Where(scope => !string.IsNullOrWhiteSpace(scope)).DistinctBy(Key, StringComparer.Ordinal))
            yield return value!;
        foreach (var value in PresentationOccurrences(item).SelectMany(source => source.OriginalHierarchy?.Skip(1).Take(15) ?? Array.Empty<string>()).Where(scope => !string.IsNullOrWhiteSpace(scope)).DistinctBy(Key, StringComparer.Ordinal))
            yield return value!;
        foreach (var value in new[] { item.Section, item.System, item.Family })
            if (!string.IsNullOrWhiteSpace(value)) yield return value!;
    }

    /// <summary>
    /// Tries, in order, a catalog family confirmed by the resolver, a structured type whose tokens
    /// appear in the description, and a cleaned-up form of the description text.
    /// </summary>
    private static string DeriveFamilyTitle(BoqItem item)
    {
        var (catalog, resolution) = CanonicalItemFamily.Resolve(item);
        // The catalog entry is used only when the resolution suggests that same catalog Id. The
        // English canonical name is chosen when Arabic letters do not outnumber ASCII letters in
        // the description, so a tie goes to English.
        var catalogAlias = resolution.SuggestedFamily == catalog.Id ? catalog : null;
        if (catalogAlias is not null)
            return item.Description.Count(c => c >= '\u0621' && c <= '\u064A')
                <= item.Description.Count(char.IsAsciiLetter)
                    ? catalogAlias.CanonicalFamily : catalogAlias.Name.Ar;

        foreach (var structuredType in new[]
        {
            item.ItemType, item.Engineering?.ItemType, item.Family, item.Engineering?.Family
        })
        {
            if (!Meaningful(structuredType)) continue;
            // A structured type counts only if one of its tokens also occurs in the description.
            // Underscores become spaces, so "gate_valve" becomes "gate valve".
            if (Tokens(structuredType!).Any(token => Tokens(item.Description).Contains(token, StringComparer.Ordinal)))
                return structuredType!.Replace('_', ' ').Trim();
        }

        // Example trace: "Supply and install 50mm PVC pipes including fittings" loses its leading
        // action words, is cut at "including", and has "50mm" replaced by a space. After
        // whitespace collapsing and trimming the result is "PVC pipes".
        var text = (item.WorkingDescription ?? item.Description)
            .Normalize(NormalizationForm.FormKC).Trim();
        const string actionPattern = @"(?:supply|supplying|provide|providing|install|installing|fix|fixing|connect|connecting|test|testing|commission|commissioning)(?:s|es|ed|ion|ation)?\b";
        const string arabicActionPattern = @"(?:توريد|تركيب|توصيل|اختبار)";
        text = Regex.Replace(text, $@"^\s*(?:{actionPattern}\s*(?:(?:,|/|&|\band\b)\s*)?)+(?:of\s+)?", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        text = Regex.Replace(text, $@"^\s*{arabicActionPattern}(?:\s*(?:و|،|,|/|&)+\s*{arabicActionPattern})*\s*", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // Only the text before the first qualifier phrase, semicolon or line break is kept.
        text = Regex.Split(text, @"\s+(?:including|complete\s+with|with\s+all|as\s+per|according\s+to|comprising|inclusive\s+of)\b|[;\r\n]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))[0];
        const string dimensionPattern = @"\(?\b(?:dn|nb|pn|sn|class|sch|schedule)?\s*[-:]?\s*\d+(?:[.,]\d+)?(?:\s*[x×]\s*\d+(?:[.,]\d+)?)*\s*(?:mm2|mm²|mm|cm2|cm²|cm|m2|m²|m|inches|inch|in|bar|cfm|l/s|lps|kw|kva|amp|a|volt|v|litres|liters|litre|liter|ltr|l|ton|tr)?\b\)?";
        text = Regex.Replace(text, dimensionPattern, " ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        text = Regex.Replace(text, @"\s+", " ").Trim(' ', ',', '.', ':', '-', '–', '—');
        text = Regex.Replace(text, @"^(?:the|a|an)\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        text = Regex.Replace(text, @"\b[\p{L}]+\b", match => PresentationSpellingCorrections.TryGetValue(match.Value, out var correction) ? correction : match.Value, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // Titles are capped at 120 characters, and a generic or empty result becomes "".
        if (text.Length > 120) text = text[..120].TrimEnd();
        return Meaningful(text) ? text : "";
    }

    /// <summary>
    /// Includes working values, unlike the label that VisibleItemLabel compares against, so a
    /// peer's override affects whether that peer is grouped with the item.
    /// </summary>
    private static string BaseItemLabel(BoqItem item) =>
        FirstMeaningful(item.WorkingVariant, item.WorkingDescription, item.TenderVariant, item.Description);

    /// <summary>
    /// Applies the same acceptance rule as ParentScope but ignores WorkingFamilyScope.
    /// </summary>
    private static string VariantContext(BoqItem item)
    {
        foreach (var raw in ScopeCandidates(item))
        {
            var scope = DeduplicateScope(raw);
            if (UsefulParentScope(scope, new[] { item })) return scope;
        }
        return "";
    }

    /// <summary>
    /// Keeps the tokens of the item's own context that are not shared by every non-empty peer
    /// context, then removes label and family tokens. It returns up to eight distinct words from
    /// the context that still carry such a token, in their original spelling.
    /// </summary>
    private static string ConciseDistinctiveEvidence(
        string context,
        IReadOnlyList<string?> peerContexts,
        string itemLabel,
        string familyTitle)
    {
        var ownTokens = Tokens(context).ToHashSet(StringComparer.Ordinal);
        var peerTokenSets = peerContexts.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => Tokens(value!).ToHashSet(StringComparer.Ordinal)).ToArray();
        // Shared tokens are removed only when two or more peers have context. peerContexts
        // includes the item's own context, so the intersection is always a subset of its own
        // tokens.
        if (peerTokenSets.Length > 1)
        {
            // The intersection mutates the first peer's set in place, which is fine only because
            // these sets are local to this call.
            var shared = peerTokenSets[0];
            foreach (var peer in peerTokenSets.Skip(1)) shared.IntersectWith(peer);
            ownTokens.ExceptWith(shared);
        }
        ownTokens.ExceptWith(Tokens(itemLabel));
        ownTokens.ExceptWith(Tokens(familyTitle));
        var sentence = Regex.Replace(context.Normalize(NormalizationForm.FormKC), @"\s+", " ").Trim();
        const string actionPattern = @"(?:supply|supplying|provide|providing|install|installing|fix|fixing|connect|connecting|test|testing|commission|commissioning)\w*";
        const string arabicActionPattern = @"(?:توريد|تركيب|توصيل|اختبار)";
        sentence = Regex.Replace(sentence, $@"^\s*(?:{actionPattern}\s*(?:(?:,|/|&|\band\b)\s*)?)+(?:of\s+)?", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        sentence = Regex.Replace(sentence, $@"^\s*{arabicActionPattern}(?:\s*(?:و|،|,|/|&)+\s*{arabicActionPattern})*\s*", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        var words = Regex.Matches(sentence, @"[\p{L}\p{N}]+(?:[-/][\p{L}\p{N}]+)*", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Select(match => match.Value)
            .Where(word => Tokens(word).Any(ownTokens.Contains)).DistinctBy(Key, StringComparer.Ordinal).Take(8).ToArray();
        if (words.Length != 0) return string.Join(' ', words);

        // When no distinctive word survives, the method falls back to the first clause of the
        // context, capped at 80 characters. The caller discards this result if it is generic or
        // equals the label.
        sentence = Regex.Split(sentence, @"[;\r\n]|\b(?:including|complete\s+with|as\s+per|according\s+to)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))[0].Trim(' ', ',', '.', ':', '-', '–', '—');
        if (sentence.Length > 80) sentence = sentence[..80].TrimEnd();
        return sentence;
    }

    /// <summary>
    /// Splits the Key form on spaces, trims dots and stems each part. Tokens shorter than two
    /// characters, all-digit tokens and generic words (checked after stemming) are dropped.
    /// </summary>
    private static IEnumerable<string> Tokens(string value)
    {
        foreach (var raw in Key(value).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var token = Stem(raw.Trim('.'));
            if (token.Length >= 2 && !token.All(char.IsDigit) && !GenericTokens.Contains(token)) yield return token;
        }
    }

    /// <summary>
    /// Maps known plurals explicitly, then applies general rules. A word ending in "ies" and longer
    /// than four characters ends in "y" instead ("batteries" becomes "battery"). Other words longer
    /// than four characters lose a trailing "s" ("ducts" becomes "duct"), except "glass". Short
    /// words such as "gas" are unchanged.
    /// </summary>
    private static string Stem(string token) => token switch
    {
        "piping" or "pipes" => "pipe",
        "fixtures" => "fixture",
        "valves" => "valve",
        "cables" => "cable",
        "detectors" => "detector",
        "fans" => "fan",
        "pumps" => "pump",
        "stacks" => "stack",
        "risers" => "riser",
        _ when token.EndsWith("ies", StringComparison.Ordinal) && token.Length > 4 => token[..^3] + "y",
        _ when token.EndsWith('s') && token.Length > 4 && token != "glass" => token[..^1],
        _ => token
    };

    private static bool Meaningful(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // GenericLabels contains "", so any value that normalizes to empty is also rejected.
        return !GenericLabels.Contains(Key(value));
    }
    /// <summary>
    /// An empty left key never matches, even against an empty right value.
    /// </summary>
    private static bool Same(string normalizedLeft, string? right) => normalizedLeft.Length > 0 && normalizedLeft == Key(right);
    private static string Key(string? value) => EngineeringItemUnderstanding.Normalize(value ?? "");
    private static IEnumerable<SourceOccurrence> PresentationOccurrences(BoqItem item) =>
        item.SourceOccurrences.Take(MaxEvidenceOccurrences);
    private static string Bounded(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        return text.Length <= MaxEvidenceTextLength ? text : text[..MaxEvidenceTextLength];
    }
    private static bool ContainsAny(string value, params string[] candidates) => candidates.Any(candidate => value.Contains(candidate, StringComparison.Ordinal));
    /// <summary>
    /// Skips only blank candidates. It returns the first non-blank value trimmed, or "Item" when
    /// all are blank.
    /// </summary>
    private static string FirstMeaningful(params string?[] candidates) =>
        candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate))?.Trim() ?? "Item";
    /// <summary>
    /// Joins the non-blank values of four profile fields with spaces to give IsSupportedSourceTitle
    /// more evidence text.
    /// </summary>
    private static string ApplicationText(this EngineeringItemProfile profile) => string.Join(' ',
        new[] { profile.RelatedEquipment, profile.Specification, profile.PressureClass, profile.ScheduleClass }
            .Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Words that carry no distinguishing meaning. Tokens drops them after Key and Stem are
    /// applied, so they never count toward overlaps or distinctive evidence.
    /// </summary>
    private static readonly HashSet<string> GenericTokens = new(StringComparer.Ordinal)
    {
        "a", "an", "and", "all", "as", "at", "by", "complete", "for", "from", "general", "include", "included", "including",
        "installation", "install", "installed", "item", "items", "of", "or", "provide", "provided", "providing", "service",
        "services", "system", "systems", "supply", "supplied", "supplying", "test", "tested", "testing", "the",
        "to", "work", "works", "accessory", "accessories", "equipment", "mep", "mechanical", "electrical", "unknown",
        "generic", "توريد", "تركيب", "اختبار", "اعمال", "أعمال", "كامل", "كاملة", "شامل", "شاملة", "عام", "بنود"
    };
    /// <summary>
    /// Whole-string labels, including table column headings in English and Arabic, that Meaningful
    /// rejects in their Key form.
    /// </summary>
    private static readonly HashSet<string> GenericLabels = new(StringComparer.Ordinal)
    {
        "", "item", "items", "general", "unknown", "generic", "mep", "mechanical", "electrical", "work", "works", "equipment",
        "service", "services", "system", "systems", "بنود", "عام", "description", "item description", "boq", "boq item", "boq description",
        "scope description", "qty", "quantity", "unit", "uom", "rate", "unit rate", "price", "amount", "total", "remarks", "remark", "notes",
        "note", "code", "item code", "no", "number", "الوصف", "وصف", "وصف البند", "الكمية", "كمية", "الوحدة", "وحدة", "السعر", "المبلغ", "الاجمالي", "الإجمالي", "ملاحظات"
    };
    /// <summary>
    /// Applied case-insensitively to whole words in derived titles only. The replacement is written
    /// in lowercase, so "Dispanser" becomes "dispenser".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PresentationSpellingCorrections =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dispanser"] = "dispenser",
            ["dispansers"] = "dispensers",
            ["accesory"] = "accessory",
            ["accesories"] = "accessories",
            ["accessorie"] = "accessory",
            ["lavotary"] = "lavatory"
        };

}
