/*
 * Rebuilds a project's mechanical and electrical BoQ collections by re-running the discipline
 * firewall over every item. Items with an engineer discipline override keep their discipline.
 * Resolved items are stamped through ApplyDecision. Unresolved items are snapshotted into
 * MepRelevanceReview, written as unclassified source rows by AddReview, and left out of both
 * collections. RestoreConfirmedReviews then re-admits snapshots saved under an older policy whose
 * source rows are still pending, and those rows are removed from the unclassified list. Both lists
 * are validated before they replace the state's collections, and the breakdown tree is cleared
 * whenever membership or discipline changed.
 */
using System.Text.Json;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Applies the shared discipline firewall to already-loaded project state. It contains no workbook or
/// hard-coded project logic: the canonical BoQ items remain the source of truth and the same corrected
/// assignment is then projected by exports and every trade/package view.
/// </summary>
public static class DisciplineStateRepairService
{
    /// <summary>
    /// Stamped on every review snapshot; RestoreConfirmedReviews skips snapshots carrying this
    /// exact value, so only snapshots from an older policy are reconsidered.
    /// </summary>
    private const string RelevancePolicyVersion = "priced-subject-relevance-9|arabic-recognition-1";
    /// <summary>
    /// Written to repaired items, unclassified rows and the returned report.
    /// </summary>
    private const string FirewallClassifierVersion = "item-discipline-firewall-1.6-confirmed-trade";

    public static DisciplineStateRepairReport RepairObviousLegacyContamination(
        ProjectState state,
        CancellationToken cancellationToken = default)
    {
        const string ruleDocumentVersion = RelevancePolicyVersion;
        var correctedToMechanical = new List<BoqItem>();
        var correctedToElectrical = new List<BoqItem>();
        var mechanical = new List<BoqItem>();
        var electrical = new List<BoqItem>();
        // Indices into this array pair each item with its slot in the decisions array below.
        var items = state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        // Large imports can contain tens of thousands of rows. Classifying each independent item
        // concurrently removes the main dashboard freeze without changing the final deterministic
        // discipline assignment, review evidence or persisted item identities.
        var decisions = new FinalMepDisciplineDecision[items.Length];
        // With 1000 or more items, classification runs in parallel; each iteration writes only its
        // own slot, so no locking is needed. The parallelism degree is one less than the processor
        // count, capped at 4 and floored at 1: 8 processors give 4, and 1 processor gives 1.
        // Overridden items leave their slot at its default value.
        if (items.Length >= 1000)
            System.Threading.Tasks.Parallel.For(0, items.Length, new System.Threading.Tasks.ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1))
            }, index =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!EngineeringOverrideService.HasDisciplineOverride(items[index]))
                    decisions[index] = ItemDisciplineFirewall.Resolve(items[index]);
            });
        else for (var index = 0; index < items.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!EngineeringOverrideService.HasDisciplineOverride(items[index]))
                decisions[index] = ItemDisciplineFirewall.Resolve(items[index]);
        }
        // Keys of rows already in the review list, compared case-insensitively, so repeated
        // repairs do not add the same unclassified row twice.
        var existing = state.UnclassifiedItems.Select(ReviewKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var itemIndex = 0; itemIndex < items.Length; itemIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[itemIndex];
            // Overridden items bypass the firewall result and are sorted by their current
            // discipline; one that is neither Mechanical nor Electrical lands in neither list.
            if (EngineeringOverrideService.HasDisciplineOverride(item))
            {
                EngineeringOverrideService.ApplyInputs(item);
                if (item.Discipline == MepDiscipline.Mechanical) mechanical.Add(item);
                else if (item.Discipline == MepDiscipline.Electrical) electrical.Add(item);
                continue;
            }
            var decision = decisions[itemIndex];
            if (!decision.IsResolved)
            {
                // A JSON round-trip captures a detached snapshot of the item before it leaves the
                // collections; any earlier snapshot with the same Id is removed, so each item
                // keeps at most one.
                var old = System.Text.Json.JsonSerializer.Deserialize<BoqItem>(System.Text.Json.JsonSerializer.Serialize(item))!;
                state.MepRelevanceReview.RemoveAll(previous => previous.Item.Id == item.Id);
                state.MepRelevanceReview.Add(new MepRelevanceReviewSnapshot(
                    old, ruleDocumentVersion, decision.DisciplineEvidence, DateTimeOffset.UtcNow));
                AddReview(state, item, decision, existing);
                continue;
            }
            var oldDiscipline = item.Discipline;
            // The changed flag makes ApplyDecision recompute the canonical identity only when the
            // trade moved or the identity is blank.
            ApplyDecision(item, decision, decision.FinalDiscipline != oldDiscipline);
            if (decision.FinalDiscipline != oldDiscipline)
            {
                if (decision.FinalDiscipline == MepDiscipline.Mechanical) correctedToMechanical.Add(item);
                else correctedToElectrical.Add(item);
            }
            if (decision.FinalDiscipline == MepDiscipline.Mechanical) mechanical.Add(item);
            else electrical.Add(item);
        }
        // Runs after the main loop so that every source just placed in the new lists counts as
        // occupied.
        var confirmedSources = RestoreConfirmedReviews(state, mechanical, electrical, cancellationToken);
        // Validation happens before the new lists are assigned to the state.
        DisciplineIntegrityGuard.ValidateCollection(mechanical, MepDiscipline.Mechanical);
        DisciplineIntegrityGuard.ValidateCollection(electrical, MepDiscipline.Electrical);
        state.MechanicalItems = mechanical;
        state.ElectricalItems = electrical;
        // Matches the same (batch, source key) tuples that RestoreConfirmedReviews built from
        // pending rows.
        if (confirmedSources.Count > 0)
            state.UnclassifiedItems.RemoveAll(row => confirmedSources.Contains((row.ImportBatchId, ProjectEligibilityReevaluation.SourceKey(row.SourceFile, row.SourceSheet, row.SourceRow))));
        var total = correctedToMechanical.Count + correctedToElectrical.Count;
        // The tree is invalidated when rows were restored, when items dropped out to review
        // (counts differ), or when any item changed trade.
        if (confirmedSources.Count > 0 || mechanical.Count + electrical.Count != items.Length || total > 0)
            state.BreakdownTree = null;
        return new DisciplineStateRepairReport(
            correctedToMechanical.Count,
            correctedToElectrical.Count,
            total,
            FirewallClassifierVersion);
    }

    /// <summary>
    /// Copies the decision's discipline, confidence and evidence into both the classification
    /// fields and the MEP fields, so every projection reads the same values.
    /// </summary>
    private static void ApplyDecision(BoqItem item, FinalMepDisciplineDecision decision, bool disciplineChanged)
    {
        var resolved = decision.FinalDiscipline;
        item.Discipline = resolved;
        item.FinalResolvedDiscipline = resolved;
        item.MepValidatedDiscipline = resolved;
        item.ClassificationConfidence = decision.DisciplineConfidence;
        item.MepDisciplineConfidence = decision.DisciplineConfidence;
        item.ClassificationReason = decision.DisciplineEvidence;
        item.MepDisciplineReason = decision.DisciplineEvidence;
        item.ClassifierVersion = FirewallClassifierVersion;
        item.MepEngineVersion = FirewallClassifierVersion;
        // The "Unclassified Items" family marks a resolved trade with an unconfirmed product
        // family: confidence becomes LOW and the item is blocked from RFQ.
        if (decision.DisciplineFamily == "Unclassified Items")
        {
            item.ClassificationFamily = item.MepFamily = item.Family = "Unclassified Items";
            item.MepFamilyConfidence = "LOW";
            item.MepRfqValidated = false;
            item.MepRfqBlockingReasons = ["Product family requires engineer confirmation."];
        }
        // Occurrence records are replaced with copies. OriginalClassifiedDiscipline is filled from
        // the pre-repair SourceDiscipline only while it is still Unknown, so later repairs keep
        // the earliest label.
        for (var index = 0; index < item.SourceOccurrences.Count; index++)
            item.SourceOccurrences[index] = item.SourceOccurrences[index] with
            {
                OriginalClassifiedDiscipline = item.SourceOccurrences[index].OriginalClassifiedDiscipline == MepDiscipline.Unknown
                    ? item.SourceOccurrences[index].SourceDiscipline
                    : item.SourceOccurrences[index].OriginalClassifiedDiscipline,
                SourceDiscipline = resolved
            };
        for (var index = 0; index < item.MepProvenance.Count; index++)
            item.MepProvenance[index] = item.MepProvenance[index] with { ValidatedDiscipline = resolved };
        // The engineering stamp is cleared before ApplyIdentity so it is rebuilt from the new
        // canonical key.
        if (disciplineChanged || string.IsNullOrWhiteSpace(item.MepCanonicalIdentity))
        {
            // Identity must follow the corrected trade immediately so electrical/mechanical
            // projections cannot retain a label from the wrong discipline after a strict repair.
            var identity = CanonicalMepItemEngine.Analyze(
                resolved, item.Section, item.GeneralDescription, item.Description, item.Unit, item.WorkStage);
            item.MepCanonicalIdentity = identity.CanonicalKey;
            item.CanonicalKey = identity.CanonicalKey;
            item.TechnicalFingerprint = identity.CanonicalKey;
            item.EngineeringIdentityStamp = string.Empty;
            CanonicalMepItemEngine.ApplyIdentity(item);
        }
    }

    /// <summary>
    /// Re-runs the versioned project eligibility policy against the review items already saved in the
    /// current project. This repairs older projects whose confirmed electrical/mechanical lines were
    /// displayed in the review table but not projected into the canonical discipline collections.
    /// </summary>
    private static HashSet<(Guid Batch, string SourceKey)> RestoreConfirmedReviews(
        ProjectState state,
        List<BoqItem> mechanical,
        List<BoqItem> electrical,
        CancellationToken cancellationToken)
    {
        // Holds the (batch, source key) pairs restored into the lists; it is returned empty when
        // there are no snapshots, no pending rows, or no matches.
        var restored = new HashSet<(Guid Batch, string SourceKey)>();
        if (state.MepRelevanceReview.Count == 0 || state.UnclassifiedItems.Count == 0) return restored;
        // Only rows created by AddReview qualify, recognised by the reason prefix it writes.
        var pending = state.UnclassifiedItems
            .Where(row => row.Reason.StartsWith("Strict discipline firewall:", StringComparison.Ordinal))
            .Select(row => (row.ImportBatchId, ProjectEligibilityReevaluation.SourceKey(row.SourceFile, row.SourceSheet, row.SourceRow)))
            .ToHashSet();
        if (pending.Count == 0) return restored;
        // Source keys already claimed by a collection item, an engineer exclusion or an
        // eligibility review row; a snapshot touching any of them is not restored.
        var occupied = mechanical.Concat(electrical)
            .SelectMany(item => item.SourceOccurrences)
            .Select(s => ProjectEligibilityReevaluation.SourceKey(s.SourceFile, s.SourceSheet, s.SourceRow))
            .ToHashSet();
        occupied.UnionWith(state.EngineerExcludedSources);
        occupied.UnionWith(state.EligibilityReviewItems.Select(r => ProjectEligibilityReevaluation.SourceKey(r.SourceFile, r.SourceSheet, r.SourceRow)));
        var emittedBatchLines = mechanical.Concat(electrical).Select(item => item.Id).ToHashSet();
        // Newest snapshots are taken first, so when two snapshots share a source the newer one
        // claims it and the older one is then skipped as occupied.
        foreach (var review in state.MepRelevanceReview.OrderByDescending(x => x.ReviewedAtUtc))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var old = review.Item;
            // Snapshots under the current policy, without source occurrences, or whose Id is
            // already in a list are skipped.
            if (review.PolicyVersion == RelevancePolicyVersion || old.SourceOccurrences.Count == 0
                || emittedBatchLines.Contains(old.Id)) continue;
            var decision = ItemDisciplineFirewall.Resolve(old);
            // Only a resolved trade whose family is still the "Unclassified Items" sentinel is
            // restored.
            if (!decision.IsResolved || decision.DisciplineFamily != "Unclassified Items") continue;
            var sources = old.SourceOccurrences.Select(s => (
                Batch: s.ImportBatchId == Guid.Empty ? old.ImportBatchId : s.ImportBatchId,
                SourceKey: ProjectEligibilityReevaluation.SourceKey(s.SourceFile, s.SourceSheet, s.SourceRow))).ToArray();
            // Every source must be pending and unoccupied. An empty occurrence batch falls back to
            // the item's batch, mirroring AddReview, so the tuples can match.
            if (sources.Any(key => occupied.Contains(key.SourceKey) || !pending.Contains(key))) continue;
            // The stored line can carry a wrong discipline label, so the trade and identity
            // are re-resolved on a detached copy rather than on the stored line itself.
            var corrected = DetachedItemCopy.Capture(old);
            ApplyDecision(corrected, decision, decision.FinalDiscipline != old.Discipline);
            (decision.FinalDiscipline == MepDiscipline.Mechanical ? mechanical : electrical).Add(corrected);
            // Recording the Id and sources prevents older snapshots of the same line from adding
            // it again.
            emittedBatchLines.Add(corrected.Id);
            foreach (var key in sources)
            {
                occupied.Add(key.SourceKey);
                restored.Add(key);
            }
        }
        return restored;
    }

    private static void AddReview(
        ProjectState state,
        BoqItem item,
        FinalMepDisciplineDecision decision,
        ISet<string> existing)
    {
        // An item without occurrences gets a single synthetic occurrence built from its own source
        // and pricing fields, so it still yields one review row.
        var sources = item.SourceOccurrences.Count > 0
            ? item.SourceOccurrences
            : [new SourceOccurrence(
                item.SourceFile, item.SourceRelativePath, item.SourceSheet, item.SourceRow, item.Quantity,
                item.ItemNumber, item.ImportBatchId, OriginalUnitRate: item.OriginalUnitRate,
                OriginalAmount: item.OriginalAmount, OriginalDescription: item.Description, OriginalUnit: item.Unit,
                SourceSection: item.Section)];
        foreach (var source in sources)
        {
            // One row per source occurrence. A blank original description or unit falls back to
            // the item's value, and the discipline is Unknown. The reason prefix is what
            // RestoreConfirmedReviews later filters on.
            var row = new UnclassifiedSourceItem(
                source.SourceFile, source.SourceRelativePath, source.SourceSheet, source.SourceRow,
                source.ItemNumber, string.IsNullOrWhiteSpace(source.OriginalDescription) ? item.Description : source.OriginalDescription,
                string.IsNullOrWhiteSpace(source.OriginalUnit) ? item.Unit : source.OriginalUnit,
                source.Quantity, $"Strict discipline firewall: {decision.DisciplineEvidence}",
                source.ImportBatchId == Guid.Empty ? item.ImportBatchId : source.ImportBatchId,
                MepDiscipline.Unknown, decision.DisciplineConfidence, item.NormalizedDescription,
                source.SourceSection, FirewallClassifierVersion, item.ImportSessionId,
                source.OriginalUnitRate, source.OriginalAmount, source.SourceWorkStage);
            // Add returns false for a key already seen, so a duplicate row is never appended.
            if (existing.Add(ReviewKey(row))) state.UnclassifiedItems.Add(row);
        }
    }

    /// <summary>
    /// Builds the dedup key from the full file path, sheet, row, item number and description. A
    /// relative file name resolves against the current directory, so relative and absolute forms of
    /// one file collide. For example, sheet S1, row 5, item 1.2 and description Pipe give "&lt;full
    /// path&gt;|S1|5|1.2|Pipe", while a whitespace-only file name contributes an empty first field.
    /// </summary>
    private static string ReviewKey(UnclassifiedSourceItem item)
    {
        return string.Join('|', string.IsNullOrWhiteSpace(item.SourceFile) ? string.Empty : Path.GetFullPath(item.SourceFile),
            item.SourceSheet, item.SourceRow, item.ItemNumber, item.Description);
    }
}

/// <summary>
/// TotalCorrected is the sum of the two directional counts, and ClassifierVersion reports the
/// firewall version stamped on the items.
/// </summary>
public sealed record DisciplineStateRepairReport(
    int CorrectedToMechanical,
    int CorrectedToElectrical,
    int TotalCorrected,
    string ClassifierVersion);
