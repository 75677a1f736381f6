/*
 * Rebuilds a project's mechanical and electrical pricing rows from imported source rows and
 * engineer exclusions, and records and reverses what each import batch contributed. Each source
 * row is identified by a case-normalized file|sheet|row key. SetExcluded writes these keys, and
 * Apply strips matching occurrences before reconciling the remaining rows into the discipline
 * lists. Checkpoint snapshots a batch's source files and Undo restores them. Undo works on a deep
 * copy of the state and assigns the results back only after its checks pass. Deep copies are made
 * by JSON serialize/deserialize round-trips.
 */
using System.Text.Json;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class ProjectEligibilityReevaluation
{
    /// <summary>
    /// Deep-copies any serializable value by round-tripping it through JSON. Only members that JSON
    /// serialization writes and reads back survive the copy.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>
    /// Copies a list row by row, reusing one stream. The result has the same count and order as the
    /// input.
    /// </summary>
    private static List<BoqItem> Copy(List<BoqItem> rows)
    {
        using MemoryStream stream = new();
        List<BoqItem> result = new(rows.Count);
        foreach (BoqItem source in rows)
        {
            // Truncating before each row stops bytes from the previous, longer row from trailing
            // the new JSON.
            stream.SetLength(0);
            JsonSerializer.Serialize(stream, source);
            stream.Position = 0;
            // A row that deserializes to null aborts the whole copy rather than leaving a gap in
            // the list.
            result.Add(JsonSerializer.Deserialize<BoqItem>(stream) ?? throw new InvalidDataException("Invalid source pricing row."));
        }
        return result;
    }

    /// <summary>
    /// Uppercasing makes keys differ only by row when file or sheet differ only in case. For
    /// example, ("a.xlsx", "Sheet1", 12) gives "A.XLSX|SHEET1|12".
    /// </summary>
    public static string SourceKey(string file, string sheet, int row)
    {
        return $"{file.ToUpperInvariant()}|{sheet.ToUpperInvariant()}|{row}";
    }

    /// <summary>
    /// Marks or unmarks every source occurrence of the item as engineer-excluded. Apply honours
    /// these keys the next time it runs.
    /// </summary>
    public static void SetExcluded(ProjectState state, BoqItem item, bool excluded)
    {
        foreach (SourceOccurrence source in item.SourceOccurrences)
        {
            string key = SourceKey(source.SourceFile, source.SourceSheet, source.SourceRow);
            if (excluded)
            {
                // The Contains check keeps a key from being added twice when the item lists the
                // same row more than once or is excluded again.
                if (!state.EngineerExcludedSources.Contains(key)) state.EngineerExcludedSources.Add(key);
            }
            else
            {
                state.EngineerExcludedSources.Remove(key);
            }
        }
    }

    /// <summary>
    /// Records, before a batch is applied, what the given source files currently contribute so Undo
    /// can restore it. catalogPaths scopes the candidate snapshot and defaults to the source set.
    /// </summary>
    public static ImportContributionCheckpoint Checkpoint(ProjectState state, Guid batch, IReadOnlySet<string> sources, IReadOnlySet<string>? catalogPaths = null)
    {
        catalogPaths ??= sources;
        var items = SnapshotSources(state, sources)
            .Select(item =>
            {
                // Occurrences from other files are dropped. For example, a row fed by files A and
                // B, checkpointed for A, keeps only its A occurrences.
                SourceOccurrence[] kept = item.SourceOccurrences.Where(source => sources.Contains(source.SourceFile)).ToArray();
                BoqItem recalculated = CanonicalItemConsolidator.CloneWithOccurrences(item, kept);
                // Quantity is recomputed from counted occurrences only, so occurrences not flagged
                // MepQuantityCounted add nothing.
                recalculated.Quantity = kept.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
                return recalculated;
            })
            .Where(item => item.SourceOccurrences.Count > 0).ToList();
        // The whole checkpoint goes through a JSON copy so later edits to the state's lists do not
        // reach it. Items already come from copied snapshots and are attached afterwards.
        var checkpoint = Copy(new ImportContributionCheckpoint { BatchId = batch, Sources = [.. sources], Review = state.UnclassifiedItems.Where(item => sources.Contains(item.SourceFile)).ToList(), EligibilityReview = state.EligibilityReviewItems.Where(item => sources.Contains(item.SourceFile)).ToList(), PreviousTenderContext = state.ConfirmedTenderContext, PreviousUnderstanding = state.LastImportUnderstanding, CatalogPaths = [.. catalogPaths], PreviousEvidence = state.ImportContextEvidence.Where(item => sources.Contains(item.SourceFile)).ToList(), Candidates = state.Candidates.Where(item => catalogPaths.Contains(item.File.FullPath)).ToList() });
        checkpoint.Items = items;
        return checkpoint;
    }

    /// <summary>
    /// Returns false when no checkpoint exists for the batch. Throws without touching the state
    /// when the batch is not the latest active one or when a row's quantity no longer matches its
    /// occurrences.
    /// </summary>
    public static bool Undo(ProjectState state, Guid batch)
    {
        var checkpoint = state.ImportContributionCheckpoints.SingleOrDefault(item => item.BatchId == batch);
        if (checkpoint is null) return false;
        // Only the most recent batch not yet undone may be reverted. This also guarantees the
        // batch exists in ImportBatches, so the index lookup further down is never -1.
        if (state.ImportBatches.LastOrDefault(item => !item.Undone)?.Id != batch) throw new InvalidOperationException("Undo later imports first to preserve their source ownership.");
        // All reversible edits happen on this copy, so an exception below leaves the caller's
        // state unchanged.
        ProjectState working = Copy(state);
        HashSet<string> sources = new(checkpoint.Sources, StringComparer.OrdinalIgnoreCase);
        working.DiscoveredMepItems = Capture(working, checkpoint.Items, sources);
        foreach (List<BoqItem> rows in new[] { working.MechanicalItems, working.ElectricalItems })
        {
            foreach (BoqItem item in rows.Where(item => item.SourceOccurrences.Any(source => sources.Contains(source.SourceFile))))
            {
                // A quantity that differs from the sum of its counted occurrences was edited by
                // hand. Subtracting sources from it would silently lose that edit, so undo stops
                // instead.
                if (item.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity) != item.Quantity)
                    throw new InvalidOperationException("Undo requires review of an engineer-edited quantity; no data was changed.");
                item.SourceOccurrences.RemoveAll(source => sources.Contains(source.SourceFile));
                item.Quantity = item.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
            }
            // Automatic rows left with no occurrences are removed, while manual rows stay even
            // when empty.
            rows.RemoveAll(item => !item.IsManual && item.SourceOccurrences.Count == 0 && sources.Contains(item.SourceFile));
        }
        working.UnclassifiedItems.RemoveAll(item => sources.Contains(item.SourceFile));
        working.UnclassifiedItems.AddRange(checkpoint.Review);
        working.EligibilityReviewItems.RemoveAll(item => sources.Contains(item.SourceFile));
        working.EligibilityReviewItems.AddRange(checkpoint.EligibilityReview);
        // Re-runs eligibility with the saved configuration so exclusions and review routing apply
        // to the restored rows.
        Apply(working, working.AutomationConfiguration);
        // Without recorded catalog paths, the candidate set to replace falls back to the
        // checkpoint's source files.
        HashSet<string> catalog = new(checkpoint.CatalogPaths ?? checkpoint.Sources, StringComparer.OrdinalIgnoreCase);
        working.Candidates.RemoveAll(item => catalog.Contains(item.File.FullPath));
        working.Candidates.AddRange(checkpoint.Candidates);
        int index = working.ImportBatches.FindIndex(item => item.Id == batch);
        working.ImportBatches[index] = working.ImportBatches[index] with { Undone = true };
        // Commit point: only the lists rebuilt on the working copy are assigned back to the state.
        state.MechanicalItems = working.MechanicalItems;
        state.ElectricalItems = working.ElectricalItems;
        state.DiscoveredMepItems = working.DiscoveredMepItems;
        state.UnclassifiedItems = working.UnclassifiedItems;
        state.EligibilityReviewItems = working.EligibilityReviewItems;
        state.Candidates = working.Candidates;
        state.ImportBatches = working.ImportBatches;
        // Evidence is edited on the live state directly, after every step that can throw.
        state.ImportContextEvidence.RemoveAll(item => sources.Contains(item.SourceFile));
        if (checkpoint.PreviousEvidence is not null) state.ImportContextEvidence.AddRange(checkpoint.PreviousEvidence);
        return true;
    }

    /// <summary>
    /// Reconciles incoming rows with the current snapshot, one discipline at a time. Only
    /// Mechanical and Electrical rows reach the result, and incoming rows are copied before
    /// reconciliation.
    /// </summary>
    public static List<BoqItem> Capture(ProjectState state, IReadOnlyList<BoqItem> incoming, IReadOnlySet<string>? replacedSources = null, bool replaceAll = false)
    {
        // With a replaced-source set, the previous snapshot is also passed as the source owners,
        // so the reconciler can see which rows already held each source row.
        if (replacedSources is not null)
        {
            List<BoqItem> previous = SnapshotSources(state);
            return [.. new[] { MepDiscipline.Mechanical, MepDiscipline.Electrical }
                .SelectMany(discipline => CanonicalItemConsolidator.ReconcileSourceRows(discipline, previous.Where(i => i.Discipline == discipline).ToArray(), Copy(incoming.Where(i => i.Discipline == discipline).ToList()), replacedSources, replaceAll, previousSourceOwners: previous))];
        }
        // Without a replaced-source set, each discipline is reconciled wholesale. Apply uses this
        // path with an empty incoming list to rebuild the current discovered set.
        List<BoqItem> before = SnapshotSources(state);
        List<BoqItem> result = [];
        foreach (MepDiscipline discipline in new[] { MepDiscipline.Mechanical, MepDiscipline.Electrical })
            result.AddRange(CanonicalItemConsolidator.ReconcileForDiscipline(discipline, before.Where(i => i.Discipline == discipline).ToList(), Copy(incoming.Where(i => i.Discipline == discipline).ToList()), replaceAll: replaceAll));
        return result;
    }

    /// <summary>
    /// Combines copies of the live discipline rows with ledger rows whose source rows no live row
    /// owns. selectedSources, when given, keeps only rows touching those files.
    /// </summary>
    private static List<BoqItem> SnapshotSources(ProjectState state, IReadOnlySet<string>? selectedSources = null)
    {
        bool selected(BoqItem item) => selectedSources is null || item.SourceOccurrences.Any(s => selectedSources.Contains(s.SourceFile));
        List<BoqItem> visible = Copy([.. state.MechanicalItems.Concat(state.ElectricalItems).Where(selected)]);
        // Every file|sheet|row already held by a visible row. Ledger occurrences with these keys
        // are not counted a second time.
        HashSet<string> currentOwners = visible.SelectMany(item => item.SourceOccurrences.Select(source => SourceKey(source.SourceFile, source.SourceSheet, source.SourceRow))).ToHashSet();
        foreach (BoqItem source in state.DiscoveryLedger)
        {
            // Non-manual ledger rows fully covered by live rows are skipped. Manual rows always
            // pass this test.
            if (!selected(source) || (!source.IsManual && source.SourceOccurrences.All(s => currentOwners.Contains(SourceKey(s.SourceFile, s.SourceSheet, s.SourceRow)))))
                continue;
            var item = Copy(source);
            item.SourceOccurrences.RemoveAll(source => currentOwners.Contains(SourceKey(source.SourceFile, source.SourceSheet, source.SourceRow)));
            item.Quantity = item.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
            // For example, a ledger row with owned A|S|3 and free A|S|4 is kept with only A|S|4,
            // and its quantity becomes that occurrence's quantity if it is counted.
            if (item.IsManual || item.SourceOccurrences.Count > 0) visible.Add(item);
        }
        return visible;
    }

    /// <summary>
    /// Rebuilds both discipline lists and the review lists from the discovered rows under the given
    /// selection, and stores the selection. Throws before any change when the selection is invalid.
    /// </summary>
    public static void Apply(ProjectState state, TenderAutomationConfiguration selection)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!selection.IsValid) throw new InvalidOperationException("The project selection is incomplete.");
        // discovered is stored as-is; the copy below is the one that gets trimmed by exclusions.
        List<BoqItem> discovered = Capture(state, []);
        List<BoqItem> preserved = Copy(discovered);
        HashSet<BoqItem> exhaustedManualRows = [];
        foreach (BoqItem item in preserved)
        {
            // Removes engineer-excluded occurrences, and the quantity is recomputed only when at
            // least one was removed.
            int removed = item.SourceOccurrences.RemoveAll(source => state.EngineerExcludedSources.Contains(SourceKey(source.SourceFile, source.SourceSheet, source.SourceRow)));
            if (removed > 0)
            {
                item.Quantity = item.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
            }
            // A row emptied by exclusions is dropped whether or not it is manual. A manual row
            // that had no occurrences to begin with is kept.
            if (removed > 0 && item.SourceOccurrences.Count == 0) exhaustedManualRows.Add(item);
        }
        preserved.RemoveAll(exhaustedManualRows.Contains);
        List<UnclassifiedSourceItem> review = [];
        // Review routing runs with an empty batch id because these rows are re-evaluated rather
        // than newly imported.
        AutomationScopeRouter.RouteToReview(preserved, review, selection, Guid.Empty);
        List<BoqItem> mechanical = CanonicalItemConsolidator.ReconcileForDiscipline(MepDiscipline.Mechanical, Copy(state.MechanicalItems), preserved.Where(item => item.Discipline == MepDiscipline.Mechanical).ToList(), replaceAll: true);
        List<BoqItem> electrical = CanonicalItemConsolidator.ReconcileForDiscipline(MepDiscipline.Electrical, Copy(state.ElectricalItems), preserved.Where(item => item.Discipline == MepDiscipline.Electrical).ToList(), replaceAll: true);
        // Earlier eligibility-review entries are removed before the fresh review list is added, so
        // each Apply replaces them instead of piling them up.
        List<UnclassifiedSourceItem> unclassified = state.UnclassifiedItems.Except(state.EligibilityReviewItems).ToList();
        unclassified.AddRange(review);
        state.DiscoveredMepItems = discovered;
        // Eligibility review now holds only this run's routed rows.
        state.MechanicalItems = mechanical; state.ElectricalItems = electrical; state.UnclassifiedItems = unclassified; state.EligibilityReviewItems = review;
        state.AutomationConfiguration = selection.Clone();
        state.PackageMode = selection.ProjectScope;
        state.TenderMode = selection.UserPricingMethod;
    }
}
