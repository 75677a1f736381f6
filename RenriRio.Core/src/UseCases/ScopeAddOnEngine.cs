/*
 * Decides, for one BOQ item, which attached scope components from the rule catalog apply to its
 * family and what status each should carry. Evaluate gathers text sources from the item and splits
 * each into clauses. It matches every rule's pattern against them and turns the words around each
 * match into a status through StatusFor and StatusMarker. Engineering-rule fallbacks, the parent's
 * commercial status and cross-item coverage then adjust that status. The result is cached on the
 * item under a SHA-256 fingerprint of its inputs, and earlier engineer decisions and manual
 * add-ons are carried into each rebuilt state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class ScopeAddOnEngine
{
    /// <summary>
    /// Phrases that set a component's status; StatusMarker maps each matched text, so a phrase
    /// added here without a branch there falls through to Included. Longer phrases such as "not
    /// included" or "complete with" win over the shorter words inside them because they start
    /// earlier in the text.
    /// </summary>
    static readonly Regex Markers = MarkerPattern("by others|not included|excluded|excluding|client supply|vendor supply|free issue|main contractor scope|specialist contractor scope|supply only|install(?:ation)? only|labou?r only|complete with|including|included|comprising|\\bwith\\b|required|shall|must|possible|if required|if applicable|may require|بواسطه الغير|بواسطه اخرين|غير مشمول|غير شامل|مستثن|توريد المالك|توريد العميل|توريد المقاول الرئيسي|شامل|متضمن|يلزم|يجب|اذا لزم|قد يلزم");
    /// <summary>
    /// Clauses split on semicolon, newline and Arabic semicolon only; commas are left in because
    /// StatusFor uses them to bound a suffix marker.
    /// </summary>
    static readonly Regex Sentence = ScopeAddOnRuleCatalog.Rx(@"[;\n؛]");
    /// <summary>
    /// The 80 ms timeout makes a runaway match throw RegexMatchTimeoutException instead of stalling
    /// evaluation.
    /// </summary>
    static Regex MarkerPattern(string pattern) => new(pattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(80));
    public static ScopeAddOnState Evaluate(BoqItem item, ScopeCoverageIndex coverage)
    {
        var family = ScopeAddOnRuleCatalog.FamilyFor(item);
        var sources = Sources(item).ToArray();
        // Families are flags; a rule applies when it shares at least one flag with the item.
        var rules = ScopeAddOnRuleCatalog.Rules.Where(rule => (rule.Families & family) != 0).ToArray();
        var relations = rules.ToDictionary(rule => rule.Key, rule => coverage.Find(item, rule));
        var fingerprint = Fingerprint(item, sources, relations);
        // This version string must equal the one written into the state and the fingerprint, or
        // cached states are never reused.
        if (item.ScopeAddOns is { Version: "1.1-location-coverage" } cached && cached.InputFingerprint == fingerprint)
            return cached;
        // Add-ons from the previous run, keyed by ScopeKey so engineer decisions can be
        // reattached; ToDictionary throws on a repeated key.
        var existing = item.ScopeAddOns?.Items.ToDictionary(value => value.ScopeKey) ?? new();
        var scopes = new List<ScopeAddOn>();
        foreach (var rule in rules)
        {
            var found = new List<(ScopeEvidence Evidence, ScopeAddOnStatus Status)>();
            foreach (var source in sources)
                foreach (var clause in Sentence.Split(ScopeAddOnRuleCatalog.Text(source.Clause)))
                {
                    // Only the first match in each clause is evaluated.
                    var match = rule.Pattern.Match(clause);
                    // A description match that names the item itself rather than an accessory is
                    // skipped.
                    if (match.Success && !(source.Type == ScopeEvidenceSourceType.BoqDescription &&
                        IsPrimaryComponent(item, rule, match.Index, clause)))
                        found.Add((source with { Clause = clause }, StatusFor(clause, match, source.Type)));
                }
            var relation = relations[rule.Key];
            // Fallback when no text mentions the scope: BMS for FCU or AHU, controller for pumps,
            // support for pipe or duct.
            var assume = found.Count == 0 && (rule.Key == "bms" && (family & (ScopeItemFamily.Fcu | ScopeItemFamily.Ahu)) != 0 ||
                rule.Key == "controller" && family.HasFlag(ScopeItemFamily.Pump) ||
                rule.Key == "support" && (family & (ScopeItemFamily.Pipe | ScopeItemFamily.Duct)) != 0);
            // Fallback evidence has priority 5, confidence .30 and Benchmark level, so it always
            // ends as weak and Review.
            if (found.Count == 0 && assume) found.Add((new ScopeEvidence(ScopeEvidenceSourceType.EngineeringRule,
                new("Engineering rule library", "1.1-location-coverage", rule.Key,
                    "Unconfirmed coordination requirement", EngineeringEvidenceLevel.Benchmark, .30, false),
                "Verify project responsibility and applicable details; no quantity assumed.", 5), ScopeAddOnStatus.Review));
            // Rules with neither evidence nor fallback produce no add-on.
            if (found.Count == 0 && !assume) continue;
            // Lower Priority wins; OrderBy is stable, so ties keep source order.
            var strongest = found.OrderBy(value => value.Evidence.Priority).First();
            var status = strongest.Status;
            // BOQ sources carry .98 and DirectProject, so only statements from other documents can
            // be weak here without the fallback.
            var weakEvidence = assume || strongest.Evidence.Reference.Confidence < .6 ||
                strongest.Evidence.Reference.Level == EngineeringEvidenceLevel.Benchmark;
            if (weakEvidence) status = ScopeAddOnStatus.Review;
            // Example: description "valves included" and notes "valves by others" are both
            // priority 1, giving Included and ByOthers, so the result becomes Review.
            var conflicted = found.Where(value => value.Evidence.Priority == strongest.Evidence.Priority)
                .Select(value => value.Status).Distinct().Count() > 1;
            if (conflicted) status = ScopeAddOnStatus.Review;
            var included = found.Any(value =>
                value.Evidence.Type == ScopeEvidenceSourceType.BoqDescription &&
                value.Status == ScopeAddOnStatus.Included);
            // Set from specification evidence with status Included and stored as
            // IncludedInSpecification.
            var excluded = found.Any(value =>
                value.Evidence.Type == ScopeEvidenceSourceType.Specification && value.Status == ScopeAddOnStatus.Included);
            var commercialStatus = item.Engineering?.CommercialStatus;
            var reason = "";
            // The parent's commercial status overrides the text status, including a Review from
            // weak or conflicting evidence.
            if (commercialStatus is CommercialStatus.ByOthers or CommercialStatus.ClientSupply)
            { status = ScopeAddOnStatus.ByOthers; reason = "Parent equipment supply belongs to another party. Resolve the installation/supply boundary before pricing attached material."; }
            else if (commercialStatus == CommercialStatus.Excluded)
            { status = ScopeAddOnStatus.Excluded; reason = "Parent scope is explicitly excluded."; }
            else if (status is not (ScopeAddOnStatus.ByOthers or ScopeAddOnStatus.Excluded))
            {
                if (relation.Covered.Count > 0)
                { status = ScopeAddOnStatus.CoveredElsewhere; reason = "This scope is allocated to another BOQ item. Review its linked discipline and work stage."; }
                else if (relation.Possible.Count > 0)
                { status = ScopeAddOnStatus.Review; reason = "Potential overlap with another BOQ item or work stage. Confirm responsibility before adding cost."; }
            }
            // A gap means the description does not include the scope while the item is a
            // complete-scope line or the scope was assumed.
            var scopeGap = !included && (assume || item.Engineering?.CommercialScope ==
                CommercialScope.CompleteScope);
            if (scopeGap && status == ScopeAddOnStatus.Recommended) status = ScopeAddOnStatus.Review;
            // Replaces any commercial or coverage reason, though the status chosen above stays.
            if (conflicted) reason = "Conflicting requirements at the same evidence priority require engineer review.";
            // Coverage evidence is appended; duplicates by type, document, locator and clause keep
            // their first occurrence.
            var usedEvidence = found.Select(value => value.Evidence)
                .Concat(relation.Evidence).DistinctBy(value => (value.Type, value.Reference.DocumentPath,
                    value.Reference.Locator, value.Clause)).ToArray();
            // Reason holds the strongest matched clause; priority 1 or 2 gives Confirmed, anything
            // else Calculated, unless weak or conflicted.
            var scope = new ScopeAddOn
            {
                Id = Identity(item.Id, rule.Key),
                ParentCanonicalItemId = item.Id, ScopeKey = rule.Key, Name = rule.Name, Category = rule.Category,
                SuggestedStatus = status,
                Confidence = weakEvidence || conflicted ? EngineeringConfidenceLevel.Benchmark :
                    strongest.Evidence.Priority <= 2 ? EngineeringConfidenceLevel.Confirmed : EngineeringConfidenceLevel.Calculated,
                CommercialScope = item.Engineering?.CommercialScope ?? CommercialScope.Unknown,
                WorkStage = item.WorkStage, Basis = rule.Basis, IncludedInBoq = included, IncludedInSpecification = excluded,
                IsScopeGap = scopeGap, Reason = strongest.Evidence.Clause, PricingBlockReason = reason, Evidence = usedEvidence,
                CoveredByItems = relation.Covered, PossibleCoverageItems = relation.Possible
            };
            // A decision survives re-evaluation and is flagged stale when the new evidence differs
            // element by element from the old.
            if (existing.Remove(rule.Key, out var previous))
                scope = scope with { Decision = previous.Decision, DecisionHistory = previous.DecisionHistory,
                    EvidenceIsStale = previous.Decision is not null && !previous.Evidence.SequenceEqual(scope.Evidence) };
            scopes.Add(scope);
        }
        // Leftovers: manual add-ons stay as they are, generated ones with a decision stay but are
        // marked stale, the rest are dropped.
        foreach (var manual in existing.Values)
        {
            if (manual.IsManual) scopes.Add(manual);
            else if (manual.Decision is not null)
                scopes.Add(manual with { EvidenceIsStale = true, PricingBlockReason = "The requirement is no longer present in current evidence. The engineer decision has been retained for review." });
        }
        // Ordinal name comparison keeps the order independent of culture.
        var ordered = scopes.OrderBy(scope => scope.Status).ThenBy(scope => scope.Name, StringComparer.Ordinal).ToArray();
        // NeedsReview reflects stale evidence only, not Review statuses.
        return new ScopeAddOnState
        {
            Version = "1.1-location-coverage", InputFingerprint = fingerprint,
            Items = ordered, Summary = ScopeAddOnSummary.From(ordered),
            NeedsReview = ordered.Any(scope => scope.EvidenceIsStale)
        };
    }
    /// <summary>
    /// Testing and commissioning count as the item only on a testing-and-commissioning line.
    /// Otherwise the match must start within the primary text's length, the pattern must match that
    /// text, and no earlier marker may mean inclusion, by-others or exclusion; "complete with" maps
    /// to Included, so a component after it stays an add-on.
    /// </summary>
    static bool IsPrimaryComponent(BoqItem item, ScopeComponentRule rule, int index, string clause)
    {
        if (rule.Key is "testing" or "commissioning")
            return item.WorkStage == WorkStage.TestingCommissioning;
        var primary = ScopeAddOnRuleCatalog.PrimaryText(item);
        return index < primary.Length && rule.Pattern.IsMatch(primary) &&
            !Markers.Matches(clause[..index]).Any(match => StatusMarker(match.Value) is
                ScopeAddOnStatus.Included or ScopeAddOnStatus.ByOthers or ScopeAddOnStatus.Excluded);
    }
    /// <summary>
    /// Example: "valves are excluded" takes the suffix marker and gives Excluded; "including
    /// valves, testing required" gives valves Included from "including", since the comma ends the
    /// suffix search.
    /// </summary>
    static ScopeAddOnStatus StatusFor(string clause, Match component, ScopeEvidenceSourceType type)
    {
        var markers = Markers.Matches(clause).ToArray();
        var immediate = markers.LastOrDefault(marker => marker.Index < component.Index);
        var suffixEnd = clause.IndexOfAny(new[] { ',', '،' }, component.Index + component.Length);
        if (suffixEnd < 0) suffixEnd = clause.Length;
        var nearSuffix = markers.FirstOrDefault(marker => marker.Index >= component.Index + component.Length &&
            marker.Index < suffixEnd);
        // Any word besides "is" or "are" in this gap, as in "valves fitted by others", makes the
        // suffix marker ignored.
        var gap = nearSuffix is null ? "" :
            clause[(component.Index + component.Length)..nearSuffix.Index].Trim();
        var relation = nearSuffix is not null && (gap.Length == 0
            || gap.Equals("is", StringComparison.OrdinalIgnoreCase) || gap.Equals("are", StringComparison.OrdinalIgnoreCase))
            ? nearSuffix : immediate;
        if (relation is not null) return StatusMarker(relation.Value);
        // With no marker, description wording counts as included and other sources need review.
        return type == ScopeEvidenceSourceType.BoqDescription ? ScopeAddOnStatus.Included : ScopeAddOnStatus.Review;
    }
    /// <summary>
    /// Branch order matters: exclusion first, then by-others, where "supply only" is held back for
    /// the later Review branch; unrecognised markers such as "including" are Included.
    /// </summary>
    static ScopeAddOnStatus StatusMarker(string value)
    {
        // Lowercasing matches the IgnoreCase regex so differently cased markers map alike.
        value = value.ToLowerInvariant();
        if (value is "not included" or "excluded" or "excluding" || value.StartsWith("غير ", StringComparison.Ordinal) ||
            value.StartsWith("مستثن", StringComparison.Ordinal)) return ScopeAddOnStatus.Excluded;
        if (value.Contains("others", StringComparison.Ordinal) || (value.Contains("supply", StringComparison.Ordinal) &&
            value != "supply only") || value.Contains("contractor scope", StringComparison.Ordinal) ||
            value.StartsWith("بواسطه", StringComparison.Ordinal) || value.StartsWith("توريد ", StringComparison.Ordinal) ||
            value == "free issue")
            return ScopeAddOnStatus.ByOthers;
        if (value is "possible" or "if required" or "if applicable" or "may require" or "اذا لزم" or "قد يلزم")
            return ScopeAddOnStatus.Review;
        if (value is "required" or "shall" or "must" or "يلزم" or "يجب") return ScopeAddOnStatus.Recommended;
        if (value is "supply only" or "install only" or
            "installation only" or "labour only" or "labor only") return ScopeAddOnStatus.Review;
        return ScopeAddOnStatus.Included;
    }
    /// <summary>
    /// The yield order sets tie-breaking among equal priorities: description, notes, general
    /// description, specification, then analysis statements.
    /// </summary>
    static IEnumerable<ScopeEvidence> Sources(BoqItem item)
    {
        // One BOQ reference serves all the item's own fields, with only its description swapped;
        // an empty SourceFile marks a manual item.
        var boq = new EngineeringEvidenceReference(item.SourceFile.Length == 0 ? "Manual BOQ item" : item.SourceFile,
            Hash(item.Description), $"{item.SourceSheet}!row {item.SourceRow}", item.Description,
            EngineeringEvidenceLevel.DirectProject, .98, false);
        yield return new(ScopeEvidenceSourceType.BoqDescription, boq, item.Description, 1);
        if (item.Notes.Length > 0) yield return new(ScopeEvidenceSourceType.BoqNotes, boq with { Description = item.Notes }, item.Notes, 1);
        if (item.GeneralDescription.Length > 0) yield return new(ScopeEvidenceSourceType.BoqNotes, boq with { Description = item.GeneralDescription }, item.GeneralDescription, 1);
        if (item.Specification.Length > 0) yield return new(ScopeEvidenceSourceType.Specification, boq with { Description = item.Specification }, item.Specification, 2);
        // Unlisted statement kinds become ProjectDocument.
        foreach (var statement in item.EngineeringAnalysis?.EvidenceStatements ?? [])
        {
            var type = statement.Kind switch
            {
                EngineeringDocumentKind.Specification => ScopeEvidenceSourceType.Specification,
                EngineeringDocumentKind.Schedule => ScopeEvidenceSourceType.EquipmentSchedule,
                EngineeringDocumentKind.SingleLineDiagram => ScopeEvidenceSourceType.SingleLineDiagram,
                EngineeringDocumentKind.Riser => ScopeEvidenceSourceType.RiserDiagram,
                EngineeringDocumentKind.Layout => ScopeEvidenceSourceType.Drawing,
                EngineeringDocumentKind.Boq => ScopeEvidenceSourceType.BoqNotes,
                _ => ScopeEvidenceSourceType.ProjectDocument
            };
            // Specification statements share priority 2 with the item's specification; other
            // documents get 3.
            yield return new(type, statement.Evidence, statement.Text, type == ScopeEvidenceSourceType.Specification ? 2 : 3);
        }
    }
    /// <summary>
    /// Any change to these inputs, including source text or coverage results, forces a rebuild;
    /// existing decisions are outside the hash.
    /// </summary>
    static string Fingerprint(BoqItem item, ScopeEvidence[] sources, Dictionary<string, ScopeCoverageResult> relations) =>
        Hash(JsonSerializer.Serialize(new
        {
            Version = "1.1-location-coverage", item.CanonicalKey, item.Quantity, item.Unit, item.WorkStage,
            item.Location, item.System, item.Engineering, sources, relations
        }));
    /// <summary>
    /// The same parent and key always give the same id, so a regenerated add-on keeps its identity.
    /// </summary>
    internal static string Identity(Guid parent, string key) => Hash($"{parent:N}|{key}");
    /// <summary>
    /// SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
