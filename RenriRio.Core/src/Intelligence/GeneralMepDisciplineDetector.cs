/*
 * Classifies priced line items and their workbook context as Mechanical, Electrical, mixed,
 * non-MEP or uncertain by turning text into weighted signals and scoring their sums. Detect goes
 * through DetectWithImportCache, which reuses results only inside a BeginImportEvaluation scope,
 * and then into DetectContent. DetectContent adds naming signals from folder, file, workbook and
 * sheet names, and content signals from headers, sections and surrounding text. It also adds
 * per-item signals from descriptions, civil or architectural terms, size patterns and units.
 * Decide then sums the weights for each discipline and applies fixed thresholds. Normalization,
 * tokenizing and term matching all come from the injected foundation.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RenriRio.Core.Intelligence;

public sealed partial class GeneralMepDisciplineDetector : IGeneralMepDisciplineDetector
{
    /// <summary>
    /// Stamped into every result that Decide builds, so cached and fresh results carry the same
    /// value.
    /// </summary>
    public const string Version = "2.0.0-phase2a";

    /// <summary>
    /// Matched as token phrases against the priced part of an item description, so multi-word
    /// entries must appear as consecutive tokens. Each hit becomes a NonMep signal.
    /// </summary>
    private static readonly string[] CivilTerms = [
        "concrete", "rebar", "reinforcement", "formwork", "excavation", "backfill", "masonry", "asphalt"];

    /// <summary>
    /// Scored exactly like CivilTerms but reported under the architectural source.
    /// </summary>
    private static readonly string[] ArchitecturalTerms = [
        "paint", "plaster", "tiles", "ceiling", "door", "window", "joinery", "curtain wall", "floor finish"];

    /// <summary>
    /// Tokens that may precede a civil or architectural term while it still counts as the priced
    /// object. In supply and install ceiling, every token before ceiling is in this set, so ceiling
    /// weighs 1.25 instead of 0.42. Entries are compared ordinally with normalized token values.
    /// </summary>
    private static readonly HashSet<string> PricedObjectPreamble = new(StringComparer.Ordinal)
    {
        "supply", "install", "and", "provide", "apply", "application", "of", "complete",
        "توريد", "تركيب", "وتركيب", "اعمال"
    };

    /// <summary>
    /// Compared ordinally with the unit string after normalization, so entries are written in
    /// normalized form. A match only adds weight when the same item's description already has
    /// Mechanical terminology.
    /// </summary>
    private static readonly HashSet<string> MechanicalUnits = new(StringComparer.Ordinal)
    {
        "cfm", "gpm", "tr", "bar", "l s", "m3 h", "btu h"
    };

    /// <summary>
    /// Phrases that end the priced part of a description. Text after the earliest one found is
    /// scored only as weak surrounding context, at weight 0.20.
    /// </summary>
    private static readonly string[] ResponsibilityConnectors =
    [
        "including", "inclusive of", "complete with", "supplied with", "together with", "with all",
        "شامل", "بما في ذلك", "متضمن", "مع جميع"
    ];

    /// <summary>
    /// Electrical counterpart of MechanicalUnits, with the same correlation requirement.
    /// </summary>
    private static readonly HashSet<string> ElectricalUnits = new(StringComparer.Ordinal)
    {
        "v", "kv", "a", "ka", "kva", "var"
    };

    private readonly IMepIntelligenceFoundation foundation;
    /// <summary>
    /// Per-import result cache. It is null outside a BeginImportEvaluation scope, which turns
    /// caching off, and AsyncLocal keeps each logical call flow's scope separate.
    /// </summary>
    private static readonly AsyncLocal<Dictionary<string, GeneralMepDisciplineResult>?> ImportDetections = new();

    public GeneralMepDisciplineDetector(IMepIntelligenceFoundation? foundation = null)
    {
        // Falls back to the shared default foundation. Caching later applies only when this
        // instance holds that default.
        this.foundation = foundation ?? MepIntelligenceFoundation.Default;
    }

    public GeneralMepDisciplineResult Detect(MepDisciplineDetectionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return DetectWithImportCache(context);
    }

    /// <summary>
    /// Source weights rank the evidence. An item's own priced description counts fully (1.00),
    /// section headers 0.78, table headers 0.58 and surrounding text 0.34. Folder, file, workbook
    /// and sheet names weigh only 0.10 to 0.24 and are flagged as non-content, so on their own they
    /// cannot decide Mechanical or Electrical in Decide.
    /// </summary>
    private GeneralMepDisciplineResult DetectContent(MepDisciplineDetectionContext context)
    {
        var signals = new List<DisciplineDetectionSignal>();

        AddTerminology(signals, context.FolderPath, MepTextSourceKind.Path,
            DisciplineSignalSource.FolderPath, 0.16, false);
        AddTerminology(signals, context.FileName, MepTextSourceKind.FileName,
            DisciplineSignalSource.FileName, 0.12, false);
        AddTerminology(signals, context.WorkbookName, MepTextSourceKind.FileName,
            DisciplineSignalSource.WorkbookName, 0.10, false);
        AddMany(signals, context.SheetNames, MepTextSourceKind.SheetName,
            DisciplineSignalSource.SheetName, 0.24, false);
        AddMany(signals, context.VisibleTableHeaders, MepTextSourceKind.Text,
            DisciplineSignalSource.VisibleTableHeader, 0.58, true);
        AddMany(signals, context.SectionHeaders, MepTextSourceKind.Section,
            DisciplineSignalSource.SectionHeader, 0.78, true);
        AddMany(signals, context.SurroundingContext, MepTextSourceKind.Text,
            DisciplineSignalSource.SurroundingContext, 0.34, true);

        // A null Items list is treated as no items. Each item's signals carry the item's index as
        // SourceIndex.
        var items = context.Items ?? [];
        for (var itemIndex = 0; itemIndex < items.Count; itemIndex++)
        {
            var item = items[itemIndex];
            var scopedResponsibility = SplitResponsibilityScope(item.Description);
            var description = scopedResponsibility.PricedScope;
            var surroundingResponsibility = scopedResponsibility.ExcludedScope;

            // Marks where this item's signals start, so AddCorrelatedUnit sees only signals from
            // this item and not from earlier items or the context.
            var beforeItem = signals.Count;
            AddTerminology(signals, description, MepTextSourceKind.Description,
                DisciplineSignalSource.ItemDescription, 1.00, true, itemIndex);
            // The non-MEP and pattern checks see only the priced scope, so a civil term after a
            // connector such as including is never treated as the priced object.
            AddNonMep(signals, description, itemIndex);
            AddTechnicalPatterns(signals, description, itemIndex);
            AddCorrelatedUnit(signals, item, signals.Skip(beforeItem).ToArray(), itemIndex);
            // The excluded scope is still kept as low-weight content, so accessories named after
            // the connector add some evidence without outweighing the priced object.
            if (surroundingResponsibility.Length > 0)
                AddTerminology(signals, surroundingResponsibility, MepTextSourceKind.Text,
                    DisciplineSignalSource.SurroundingContext, 0.20, true, itemIndex);
            AddMany(signals, item.SurroundingContext, MepTextSourceKind.Text,
                DisciplineSignalSource.SurroundingContext, 0.34, true, itemIndex);
        }

        return Decide(context.Level, signals);
    }

    /// <summary>
    /// Finds each connector's first position in the normalized tokens and cuts at the earliest one;
    /// on equal positions the connector listed first wins, because OrderBy is stable. For tokens
    /// supply, pump, complete, with, motor the cut is at 2 with length 2, giving priced scope
    /// supply pump and excluded scope motor. With no connector, the unnormalized description is
    /// returned unchanged with an empty excluded scope. Otherwise both scopes are rebuilt by
    /// joining token values with spaces.
    /// </summary>
    private (string PricedScope, string ExcludedScope) SplitResponsibilityScope(string description)
    {
        var normalized = foundation.Normalization.NormalizeDescription(description);
        var cut = ResponsibilityConnectors
            .Select(connector =>
            {
                var tokens = foundation.Normalization.Tokenize(connector);
                return new { Index = FirstPhraseIndex(normalized.Tokens, tokens), Count = tokens.Count };
            })
            .Where(value => value.Index >= 0)
            .OrderBy(value => value.Index)
            .FirstOrDefault();
        if (cut is null || cut.Count == 0) return (description, string.Empty);

        var pricedScope = string.Join(' ', normalized.Tokens.Take(cut.Index).Select(token => token.Value));
        var excludedScope = string.Join(' ', normalized.Tokens.Skip(cut.Index + cut.Count).Select(token => token.Value));
        return (pricedScope, excludedScope);
    }

    /// <summary>
    /// When sourceIndex is given, as for item-level context, every value is tagged with it;
    /// otherwise each value is tagged with its own position in the list. A null list adds nothing.
    /// </summary>
    private void AddMany(
        List<DisciplineDetectionSignal> signals,
        IReadOnlyList<string>? values,
        MepTextSourceKind textSource,
        DisciplineSignalSource signalSource,
        double sourceWeight,
        bool content,
        int sourceIndex = -1)
    {
        if (values is null) return;
        for (var index = 0; index < values.Count; index++)
            AddTerminology(signals, values[index], textSource, signalSource, sourceWeight, content,
                sourceIndex >= 0 ? sourceIndex : index);
    }

    /// <summary>
    /// Each terminology contribution becomes one signal whose weight is the contribution's
    /// confidence times the source weight; 0.8 at the 0.58 table-header weight gives 0.464. Domains
    /// other than Mechanical and Electrical, MepContainer included, become Uncertain signals.
    /// Decide never sums these into a discipline, but they can raise the Uncertain confidence and
    /// appear in reasons. Blank input adds nothing.
    /// </summary>
    private void AddTerminology(
        List<DisciplineDetectionSignal> signals,
        string value,
        MepTextSourceKind textSource,
        DisciplineSignalSource signalSource,
        double sourceWeight,
        bool content,
        int sourceIndex = -1)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var normalized = foundation.Normalization.Normalize(value, textSource);
        var contributions = foundation.Terminology.Match(normalized).Contributions;
        foreach (var contribution in contributions)
        {
            var discipline = contribution.Domain switch
            {
                MepTerminologyDomain.Mechanical => GeneralMepDiscipline.Mechanical,
                MepTerminologyDomain.Electrical => GeneralMepDiscipline.Electrical,
                _ => GeneralMepDiscipline.Uncertain
            };
            var weight = contribution.ConfidenceContribution * sourceWeight;
            signals.Add(new DisciplineDetectionSignal(
                signalSource,
                discipline,
                weight,
                content,
                contribution.MatchedAlias,
                contribution.Domain == MepTerminologyDomain.MepContainer
                    ? "MEP container evidence; no discipline decision."
                    : $"{contribution.CanonicalTerm} terminology in {signalSource}.",
                sourceIndex,
                contribution.Strength,
                contribution.Language));
        }
    }

    /// <summary>
    /// Normalizes once and checks both term lists against the same token sequence.
    /// </summary>
    private void AddNonMep(List<DisciplineDetectionSignal> signals, string value, int sourceIndex)
    {
        var normalized = foundation.Normalization.NormalizeDescription(value);
        AddNonMepTerms(signals, normalized, CivilTerms, DisciplineSignalSource.CivilTerminology, sourceIndex);
        AddNonMepTerms(signals, normalized, ArchitecturalTerms, DisciplineSignalSource.ArchitecturalTerminology, sourceIndex);
    }

    private void AddNonMepTerms(
        List<DisciplineDetectionSignal> signals,
        MepNormalizedText text,
        IEnumerable<string> terms,
        DisciplineSignalSource source,
        int sourceIndex)
    {
        // Only the first occurrence of each term is scored, so repeating a term in one description
        // adds no extra weight.
        foreach (var term in terms)
        {
            var phrase = foundation.Normalization.Tokenize(term);
            var termIndex = FirstPhraseIndex(text.Tokens, phrase);
            if (termIndex < 0) continue;

            var connectorBefore = IsBeforeResponsibilityConnector(text.Tokens, termIndex);
            var primaryObject = IsPrimaryObject(text.Tokens, termIndex);
            // The weight tiers feed Decide's thresholds. At 2.2 (term before a for, to or serving
            // style connector) a term passes the 2.0 primary check, at 1.25 it passes the 1.0
            // priced-object check, and 0.42 is incidental; two incidental terms together reach
            // exactly the 0.84 minimum. For example, concrete plinth for pump scores concrete at
            // 2.2.
            signals.Add(new DisciplineDetectionSignal(
                source,
                GeneralMepDiscipline.NonMep,
                connectorBefore ? 2.2 : primaryObject ? 1.25 : 0.42,
                true,
                term,
                connectorBefore ? $"{term} is in the priced clause before the responsibility connector."
                    : primaryObject ? $"{term} is part of the priced object."
                    : $"Incidental {term} reference.",
                sourceIndex));
        }
    }

    /// <summary>
    /// True when the term starts the text or every token before it is a preamble word.
    /// </summary>
    private static bool IsPrimaryObject(IReadOnlyList<MepToken> tokens, int termIndex) =>
        termIndex == 0 || tokens.Take(termIndex).All(token => PricedObjectPreamble.Contains(token.Value));

    /// <summary>
    /// Uses only the first connector token in the text. When there is none, FirstOrDefault yields a
    /// default tuple whose Index is 0, and the greater-than-zero check treats that as no connector;
    /// a connector at position 0 is ignored the same way.
    /// </summary>
    private static bool IsBeforeResponsibilityConnector(IReadOnlyList<MepToken> tokens, int termIndex)
    {
        var connectorIndex = tokens
            .Select((token, index) => (Token: token.Value, Index: index))
            .FirstOrDefault(value => value.Token is "for" or "to" or "serving" or "associated" or "بغرض").Index;
        return connectorIndex > 0 && termIndex < connectorIndex;
    }

    /// <summary>
    /// Adds at most one Mechanical and one Electrical pattern signal per item, however many matches
    /// the text contains.
    /// </summary>
    private void AddTechnicalPatterns(List<DisciplineDetectionSignal> signals, string value, int sourceIndex)
    {
        var text = foundation.Normalization.NormalizeDescription(value).Value;
        if (MechanicalPattern().IsMatch(text))
            signals.Add(new DisciplineDetectionSignal(
                DisciplineSignalSource.TechnicalPattern, GeneralMepDiscipline.Mechanical, 0.62, true,
                "mechanical technical pattern", "Mechanical size, flow or capacity pattern.", sourceIndex));
        if (ElectricalPattern().IsMatch(text))
            signals.Add(new DisciplineDetectionSignal(
                DisciplineSignalSource.TechnicalPattern, GeneralMepDiscipline.Electrical, 0.62, true,
                "electrical technical pattern", "Electrical rating or cable-size pattern.", sourceIndex));
    }

    private void AddCorrelatedUnit(
        List<DisciplineDetectionSignal> signals,
        MepDisciplineItemEvidence item,
        IReadOnlyList<DisciplineDetectionSignal> itemSignals,
        int sourceIndex)
    {
        // Unit evidence only confirms a description. It needs a positive ItemDescription signal
        // for the same discipline from this item, so a unit alone never adds weight.
        if (string.IsNullOrWhiteSpace(item.Unit)) return;
        var unit = foundation.Normalization.Normalize(item.Unit, MepTextSourceKind.Text).Value;
        var mechanical = itemSignals.Any(signal => signal.Source == DisciplineSignalSource.ItemDescription &&
            signal.Supports == GeneralMepDiscipline.Mechanical && signal.Weight > 0);
        var electrical = itemSignals.Any(signal => signal.Source == DisciplineSignalSource.ItemDescription &&
            signal.Supports == GeneralMepDiscipline.Electrical && signal.Weight > 0);
        if (mechanical && MechanicalUnits.Contains(unit))
            signals.Add(new DisciplineDetectionSignal(
                DisciplineSignalSource.CorrelatedUnit, GeneralMepDiscipline.Mechanical, 0.14, true, item.Unit,
                "Mechanical unit correlated with Mechanical description evidence.", sourceIndex));
        if (electrical && ElectricalUnits.Contains(unit))
            signals.Add(new DisciplineDetectionSignal(
                DisciplineSignalSource.CorrelatedUnit, GeneralMepDiscipline.Electrical, 0.14, true, item.Unit,
                "Electrical unit correlated with Electrical description evidence.", sourceIndex));
    }

    /// <summary>
    /// NonMep is checked first. It wins when there is a priced-object term or at least two distinct
    /// non-MEP terms, total non-MEP weight reaches 0.84, and a primary term exists, there is no MEP
    /// content, or non-MEP weight is at least 1.5 times the larger MEP content. Otherwise MixedMep
    /// needs both content sums of at least 0.55 and a ratio of 0.65 at Item level (0.45 elsewhere).
    /// A single discipline needs a higher sum of at least 0.55 and a gap of 0.18. So M 1.0 and E
    /// 0.6 give Mechanical at Item level but MixedMep elsewhere.
    /// </summary>
    private static GeneralMepDisciplineResult Decide(
        DisciplineDetectionLevel level,
        IReadOnlyList<DisciplineDetectionSignal> signals)
    {
        var mechanical = Sum(signals, GeneralMepDiscipline.Mechanical);
        var electrical = Sum(signals, GeneralMepDiscipline.Electrical);
        var nonMep = Sum(signals, GeneralMepDiscipline.NonMep);
        var mechanicalContent = Sum(signals, GeneralMepDiscipline.Mechanical, true);
        var electricalContent = Sum(signals, GeneralMepDiscipline.Electrical, true);
        var hasPrimaryNonMep = signals.Any(signal =>
            signal.Supports == GeneralMepDiscipline.NonMep && signal.Weight >= 2.0);
        var hasPricedObjectNonMep = signals.Any(signal =>
            signal.Supports == GeneralMepDiscipline.NonMep && signal.Weight >= 1.0);
        // Counted over all items' signals, so two items that each name a different civil term meet
        // the two-object condition together.
        var distinctNonMepObjects = signals
            .Where(signal => signal.Supports == GeneralMepDiscipline.NonMep)
            .Select(signal => signal.MatchedValue)
            .Distinct(StringComparer.Ordinal)
            .Count();
        var content = Math.Max(mechanicalContent, electricalContent);

        GeneralMepDiscipline detected;
        if ((hasPricedObjectNonMep || distinctNonMepObjects >= 2) && nonMep >= 0.84 &&
            (hasPrimaryNonMep || content == 0 || nonMep >= content * 1.5))
        {
            detected = GeneralMepDiscipline.NonMep;
        }
        else
        {
            var lower = Math.Min(mechanicalContent, electricalContent);
            var higher = Math.Max(mechanicalContent, electricalContent);
            var ratio = level == DisciplineDetectionLevel.Item ? 0.65 : 0.45;
            detected = lower >= 0.55 && higher > 0 && lower / higher >= ratio
                ? GeneralMepDiscipline.MixedMep
                : higher >= 0.55 && Math.Abs(mechanicalContent - electricalContent) >= 0.18
                    ? (mechanicalContent > electricalContent ? GeneralMepDiscipline.Mechanical : GeneralMepDiscipline.Electrical)
                    : GeneralMepDiscipline.Uncertain;
        }

        // Mixed confidence runs from about 0.69 (lower sum 0.55) to 0.82, and NonMep from about
        // 0.75 (weight 0.84) to 0.86. Uncertain is 0.35 if any positive content signal exists, and
        // 0.15 otherwise.
        var confidence = detected switch
        {
            GeneralMepDiscipline.Mechanical => WinnerConfidence(mechanicalContent, electricalContent, mechanical),
            GeneralMepDiscipline.Electrical => WinnerConfidence(electricalContent, mechanicalContent, electrical),
            GeneralMepDiscipline.MixedMep => Math.Clamp(0.62 + 0.20 * Math.Min(1.0, Math.Min(mechanicalContent, electricalContent) / 1.5), 0.0, 0.94),
            GeneralMepDiscipline.NonMep => Math.Clamp(0.62 + 0.24 * Math.Min(1.0, nonMep / 1.5), 0.0, 0.95),
            _ => signals.Any(signal => signal.IsContentConfirmation && signal.Weight > 0) ? 0.35 : 0.15
        };
        var reason = BuildReason(detected, signals, mechanicalContent, electricalContent, nonMep);
        // The probability fields receive raw weight sums that include non-content signals, so they
        // are not bounded to 1. Ambiguous is set exactly when the discipline is Uncertain.
        return new GeneralMepDisciplineResult(
            detected, confidence, reason, signals, level, mechanical, electrical, nonMep,
            detected == GeneralMepDiscipline.Uncertain, Version);
    }

    /// <summary>
    /// With content left null, all signals for the discipline are summed; true or false restricts
    /// the sum to content or naming signals.
    /// </summary>
    private static double Sum(
        IEnumerable<DisciplineDetectionSignal> source,
        GeneralMepDiscipline discipline,
        bool? content = null) =>
        source
            .Where(signal => signal.Supports == discipline &&
                (content is null || signal.IsContentConfirmation == content.Value))
            .Sum(signal => signal.Weight);

    /// <summary>
    /// Combines the winner's relative margin, its content strength saturating at 1.5, and a naming
    /// bonus of 0.04 per unit of non-content support, capped at 0.04. For winner 1.0, other 0.4 and
    /// no naming: 0.55 + 0.24·0.6 + 0.15·0.667 ≈ 0.794. The unclamped total can reach 0.98, so the
    /// 0.97 cap can bind.
    /// </summary>
    private static double WinnerConfidence(double winnerContent, double otherContent, double totalWinner)
    {
        var margin = winnerContent <= 0 ? 0 : (winnerContent - otherContent) / winnerContent;
        var evidenceStrength = Math.Min(1.0, winnerContent / 1.5);
        var naming = Math.Min(0.04, Math.Max(0, totalWinner - winnerContent) * 0.04);
        return Math.Clamp(0.55 + 0.24 * margin + 0.15 * evidenceStrength + naming, 0.0, 0.97);
    }

    /// <summary>
    /// A decided result lists the reasons of the three heaviest positive signals across all
    /// disciplines, not only the winner's.
    /// </summary>
    private static string BuildReason(
        GeneralMepDiscipline detected,
        IReadOnlyList<DisciplineDetectionSignal> signals,
        double mechanical,
        double electrical,
        double nonMep)
    {
        if (detected == GeneralMepDiscipline.Uncertain)
        {
            return signals.All(signal => !signal.IsContentConfirmation || signal.Weight <= 0)
                ? "Naming evidence is absent or unconfirmed; continue to deeper content analysis."
                : $"Content evidence is insufficient or conflicting (M {mechanical:F2}, E {electrical:F2}, non-MEP {nonMep:F2}); preserve for deeper analysis.";
        }

        var strongestReasons = signals.Where(signal => signal.Weight > 0)
            .OrderByDescending(signal => signal.Weight)
            .Take(3)
            .Select(signal => signal.Reason);
        return $"{detected} from content-confirmed weighted evidence: {string.Join(" + ", strongestReasons)}";
    }

    /// <summary>
    /// Returns the first start index where the phrase's token values match ordinally. It returns -1
    /// for an empty phrase, a phrase longer than the source, or no match.
    /// </summary>
    private static int FirstPhraseIndex(IReadOnlyList<MepToken> source, IReadOnlyList<MepToken> phrase)
    {
        if (phrase.Count == 0 || phrase.Count > source.Count) return -1;
        for (var index = 0; index <= source.Count - phrase.Count; index++)
        {
            if (phrase.Select(token => token.Value).SequenceEqual(
                source.Skip(index).Take(phrase.Count).Select(token => token.Value), StringComparer.Ordinal))
                return index;
        }

        return -1;
    }

    /// <summary>
    /// Matches DN sizes such as DN 50, numeric values in cfm, gpm, tr or bar, and the phrases pipe
    /// or duct size or diameter.
    /// </summary>
    [GeneratedRegex(@"(?:\bdn\s*\d+\b|\b\d+(?:\.\d+)?\s*(?:cfm|gpm|tr|bar)\b|\b(?:pipe|duct)\s*(?:size|diameter)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MechanicalPattern();

    /// <summary>
    /// Matches ratings in kV, kVA or kA, cable sizes like 4 x 16 mm2, and pole counts like 3 pole.
    /// </summary>
    [GeneratedRegex(@"(?:\b\d+(?:\.\d+)?\s*(?:kv|kva|ka)\b|\b\d+\s*x\s*\d+(?:\.\d+)?\s*mm2\b|\b\d+\s*pole\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ElectricalPattern();

    /// <summary>Opens a per-import cache for exact repeated evidence. Ordinary detection is uncached.</summary>
    internal static IDisposable BeginImportEvaluation() => new DetectionScope();

    /// <summary>
    /// Results are reused only inside an import scope and only with the default foundation, because
    /// the key does not identify the foundation. The key encodes every input DetectContent reads;
    /// FullFilePath and FirstRows are left out because detection never reads them.
    /// </summary>
    private GeneralMepDisciplineResult DetectWithImportCache(MepDisciplineDetectionContext context)
    {
        var cache = ImportDetections.Value;
        if (cache is null || !ReferenceEquals(foundation, MepIntelligenceFoundation.Default)) return DetectContent(context);

        // Each string is length-prefixed and each list count-prefixed, with -1 for null, so null
        // and empty differ and neighbouring values cannot run together: ab then c gives 2:ab1:c,
        // while a then bc gives 1:a2:bc.
        var key = new StringBuilder().Append((int)context.Level).Append(':');
        AppendKey(context.FolderPath, key);
        AppendKey(context.FileName, key);
        AppendKey(context.WorkbookName, key);
        AppendKeyList(context.SheetNames, key);
        AppendKeyList(context.VisibleTableHeaders, key);
        AppendKeyList(context.SectionHeaders, key);
        AppendKeyList(context.SurroundingContext, key);
        key.Append(context.Items?.Count ?? -1).Append(':');
        foreach (var item in context.Items ?? [])
        {
            AppendKey(item.Description, key);
            AppendKey(item.Unit, key);
            AppendKeyList(item.SurroundingContext, key);
        }

        var cacheKey = key.ToString();
        // Concurrent work within one scope can share the dictionary, so lookups and inserts are
        // locked while detection itself runs unlocked. Two simultaneous misses may both compute,
        // and TryAdd keeps the first result.
        lock (cache)
            if (cache.TryGetValue(cacheKey, out var cached)) return cached;

        var result = DetectContent(context);
        // Copies the signals into a read-only wrapper, so callers sharing a cached result cannot
        // change its list through the List built during detection.
        result = result with { DetectionSignals = Array.AsReadOnly(result.DetectionSignals.ToArray()) };
        lock (cache)
            if (cache.Count < 4096) cache.TryAdd(cacheKey, result);
        return result;
    }

    /// <summary>
    /// Scopes nest: an inner scope reuses the outer dictionary. Disposing restores the value that
    /// was current when the scope was created, which is null for the outermost scope.
    /// </summary>
    private sealed class DetectionScope : IDisposable
    {
        /// <summary>
        /// The initializer runs before the constructor body, so it captures the value from before
        /// this scope's own assignment.
        /// </summary>
        private readonly Dictionary<string, GeneralMepDisciplineResult>? previous = ImportDetections.Value;

        public DetectionScope() => ImportDetections.Value ??= new(StringComparer.Ordinal);
        public void Dispose() => ImportDetections.Value = previous;
    }

    private static void AppendKey(string? value, StringBuilder key) => key.Append(value?.Length ?? -1).Append(':').Append(value);

    private static void AppendKeyList(IReadOnlyList<string>? values, StringBuilder key)
    {
        key.Append(values?.Count ?? -1).Append(':');
        foreach (var value in values ?? []) AppendKey(value, key);
    }
}
