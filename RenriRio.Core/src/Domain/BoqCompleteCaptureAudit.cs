/*
 * Audits a bill-of-quantities workbook import so that every captured source row is accounted for,
 * then folds routing results back into the capture. Candidates claim source rows.
 * VerifySourceOwnership checks that each row is claimed at most once, with a matching block and
 * sheet, and that every row carries a reason. ReconcileRouting runs that check and matches each
 * non-excluded candidate's sheet and anchor row to a BoqItem occurrence or a review entry from the
 * same source file. It throws if any candidate is unmatched, and otherwise returns a new audit
 * with the candidates and anchor rows restamped.
 */
namespace RenriRio.Core.Domain;

public sealed record BoqCompleteCaptureAudit(
    string SourceFile,
    string SourceWorkbookId,
    IReadOnlyList<CapturedSourceRow> Rows,
    IReadOnlyList<CapturedBoqItem> Candidates,
    int RecoveredForReview,
    int UnexplainedBlocks)
{
    public IReadOnlyList<BoqSectionRange> Sections { get; init; } = [];
    /// <summary>
    /// Counts distinct block IDs using ordinal comparison, so a block that spans several rows
    /// counts once.
    /// </summary>
    public int SourceBlocksScanned => Rows.Select(r => r.SourceBlockId).Distinct(StringComparer.Ordinal).Count();
    /// <summary>
    /// Excluded candidates never count as ambiguous, even without a BoqItemId; after
    /// ReconcileRouting, the candidates left here are those matched only by a review entry that was
    /// not ruled non-MEP.
    /// </summary>
    public int AmbiguousItems => Candidates.Count(c => c.BoqItemId is null && !c.ExplicitNonMepExclusion && !c.ExplicitTenderExclusion);
    public int MechanicalItems => Candidates.Count(c => c.BoqItemId is not null && c.FinalDiscipline == MepDiscipline.Mechanical);
    public int ElectricalItems => Candidates.Count(c => c.BoqItemId is not null && c.FinalDiscipline == MepDiscipline.Electrical);
    /// <summary>
    /// Relies on the declaration order of SourceCaptureStatus: every status whose value lies
    /// between HEADER and EXCLUDED inclusive counts, and its block is counted once.
    /// </summary>
    public int ExplicitStructuralBlocks => Rows.Where(r => r.Status is >= SourceCaptureStatus.HEADER and <= SourceCaptureStatus.EXCLUDED)
        .Select(r => r.SourceBlockId).Distinct(StringComparer.Ordinal).Count();
    /// <summary>
    /// Joining with the U+001F unit separator keeps ("ab","c") and ("a","bc") distinct; the result
    /// is the 64-character uppercase hex form of the SHA-256 digest.
    /// </summary>
    public static string Id(params string[] parts) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\u001f', parts))));
    private void VerifySourceOwnership()
    {
        // Maps each claimed row ID to the block and sheet its candidate names; a failed TryAdd
        // means two candidates claim the same row.
        var expectedRows = new Dictionary<string, (string SourceBlockId, string SourceSheetId)>(StringComparer.Ordinal);
        foreach (var candidate in Candidates)
        {
            if (candidate.SourceRowIds.Count == 0 || candidate.SourceWorkbookId != SourceWorkbookId)
                throw new System.IO.InvalidDataException("Captured item has no valid source block.");
            foreach (var rowId in candidate.SourceRowIds)
                if (!expectedRows.TryAdd(rowId, (candidate.SourceBlockId, candidate.SourceSheetId)))
                    throw new System.IO.InvalidDataException("Captured source block has missing, mismatched, or multiply owned rows.");
        }
        var seenRows = new HashSet<string>(StringComparer.Ordinal);
        var samples = new List<string>(10);
        var unexplained = 0;
        foreach (var row in Rows)
        {
            Diagnostics.OperationMemory.Check();
            if (!seenRows.Add(row.SourceRowId)) throw new System.IO.InvalidDataException("Duplicate source row ID in captured workbook.");
            // Removing rather than reading leaves behind, after the loop, only rows that a
            // candidate claimed but that are absent from Rows.
            var owned = expectedRows.Remove(row.SourceRowId, out var expectedBlock);
            if (owned && (expectedBlock.SourceBlockId != row.SourceBlockId || expectedBlock.SourceSheetId != row.SourceSheetId))
                throw new System.IO.InvalidDataException("Captured source block has missing, mismatched, or multiply owned rows.");

            // Complete accounting is a per-row invariant. Never hide failures
            // behind aggregate row/block counts: each sample includes the row's
            // exact ownership and machine-readable reason.
            var candidate = row.Status is
                SourceCaptureStatus.ROUTED or SourceCaptureStatus.CANDIDATE or SourceCaptureStatus.AMBIGUOUS_CANDIDATE;
            // A row is unexplained if it has no reason, or if its status marks it as
            // candidate-owned but no candidate claimed it; a sample then reads like "Sheet1!12
            // (CANDIDATE, reason=True, owned=False)".
            if (string.IsNullOrWhiteSpace(row.Reason) || (candidate && !owned))
            {
                unexplained++;
                if (samples.Count < 10) samples.Add($"{row.Sheet}!{row.Row} ({row.Status}, reason={!string.IsNullOrWhiteSpace(row.Reason)}, owned={owned})");
            }
        }
        if (expectedRows.Count > 0) throw new System.IO.InvalidDataException("Captured source block has missing, mismatched, or multiply owned rows.");
        // The count covers every unexplained row, while the message shows at most ten of them.
        if (unexplained > 0) throw new System.IO.InvalidDataException($"Import has {unexplained} unexplained source rows, regardless of destination counts: {string.Join("; ", samples)}");
    }
    public void ValidateRouting(IEnumerable<BoqItem> items, IEnumerable<UnclassifiedSourceItem> review)
        => ReconcileRouting(items, review);
    public BoqCompleteCaptureAudit ReconcileRouting(IEnumerable<BoqItem> items, IEnumerable<UnclassifiedSourceItem> review, Func<IEnumerable<CapturedSourceRow>, IReadOnlyList<CapturedSourceRow>>? persistRows = null)
    {
        using var _verification = Diagnostics.PipelineTiming.Measure("Complete source routing reconciliation");
        VerifySourceOwnership();
        // TryAdd keeps the first item when several cite the same sheet and row; the file name is
        // matched case-insensitively, but the sheet key uses default, case-sensitive string
        // equality.
        var destinations = new Dictionary<(string Sheet, int Row), (BoqItem Item, SourceOccurrence Source)>();
        foreach (var item in items) foreach (var occurrence in item.SourceOccurrences)
            if (string.Equals(occurrence.SourceFile, SourceFile, StringComparison.OrdinalIgnoreCase)) destinations.TryAdd((occurrence.SourceSheet, occurrence.SourceRow), (item, occurrence));
        var reviewed = new Dictionary<(string, int), UnclassifiedSourceItem>();
        foreach (var r in review) if (string.Equals(r.SourceFile, SourceFile, StringComparison.OrdinalIgnoreCase)) reviewed.TryAdd((r.SourceSheet, r.SourceRow), r);
        // A candidate is unrouted when it is not excluded and its anchor appears in neither the
        // destinations nor the review entries.
        var unrouted = Candidates.Count(c => !c.ExplicitNonMepExclusion && !c.ExplicitTenderExclusion && !destinations.ContainsKey((c.Sheet, c.AnchorRow)) && !reviewed.ContainsKey((c.Sheet, c.AnchorRow)));
        // UnexplainedBlocks is the value passed to the constructor and is not recomputed here.
        if (UnexplainedBlocks != 0 || unrouted != 0) throw new System.IO.InvalidDataException($"Import completeness reconciliation failed: {unrouted} unrouted source blocks; {UnexplainedBlocks} unexplained blocks. No import can be marked validated.");
        var updated = Candidates.Select(c =>
        {
            if (c.ExplicitNonMepExclusion || c.ExplicitTenderExclusion) return c;
            // A routed destination takes precedence over a review entry for the same anchor.
            if (destinations.TryGetValue((c.Sheet, c.AnchorRow), out var destination))
            {
                var link = new BoqRateLink(destination.Item, destination.Source);
                return c with { FinalDiscipline = destination.Item.Discipline, ClassificationConfidence = destination.Item.ClassificationConfidence, ClassificationReason = destination.Item.ClassificationReason, BoqItemId = link.BoqItemId, BreakdownRateId = link.BreakdownRateId };
            }
            // This indexer cannot miss, because the unrouted check above already threw for any
            // non-excluded candidate absent from both maps.
            var reviewedItem = reviewed[(c.Sheet, c.AnchorRow)];
            // Review outcomes ruled non-MEP (Other, OutOfScope) are marked as excluded. Those
            // candidates then persist as EXCLUDED instead of AMBIGUOUS_CANDIDATE; undecided ones stay ambiguous.
            var excluded = reviewedItem.DetectedDiscipline is MepDiscipline.Other or MepDiscipline.OutOfScope;
            return c with { FinalDiscipline = reviewedItem.DetectedDiscipline, ClassificationConfidence = reviewedItem.Confidence, ClassificationReason = reviewedItem.Reason, ExplicitNonMepExclusion = excluded, BoqItemId = null, BreakdownRateId = null };
        }).ToArray();
        // ToDictionary throws if two candidates share a sheet and anchor row.
        var anchors = updated.ToDictionary(c => (c.Sheet, c.AnchorRow));
        // Only anchor rows are restamped, and the others keep their captured status. Exclusion
        // wins first, then a missing BoqItemId gives AMBIGUOUS_CANDIDATE, and otherwise the row
        // becomes ROUTED.
        IEnumerable<CapturedSourceRow> routedRows = Rows.Select(row => anchors.TryGetValue((row.Sheet, row.Row), out var item)
            ? row with { Status = item.ExplicitNonMepExclusion || item.ExplicitTenderExclusion ? SourceCaptureStatus.EXCLUDED : item.BoqItemId is null ? SourceCaptureStatus.AMBIGUOUS_CANDIDATE : SourceCaptureStatus.ROUTED, Reason = item.ClassificationReason }
            : row);
        // persistRows receives the lazy sequence and its result becomes Rows; without it, the
        // sequence is materialized into an array, and this instance is left unchanged.
        var result = this with { Candidates = updated, Rows = persistRows is null ? routedRows.ToArray() : persistRows(routedRows) };
        return result;
    }
}
