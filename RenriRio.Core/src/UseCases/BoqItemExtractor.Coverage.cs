/*
 * Recovers, maps and audits bill-of-quantities rows on a workbook sheet after the main extraction
 * pass. BuildSectionMap splits each sheet that has a detected header into row ranges at heading
 * rows, giving each range a discipline and a section label. RecoverCoverageFallback runs only for
 * a confirmed Mechanical or Electrical scope. It walks the rows below the header, skips rows
 * already captured in the given item list, and builds extra items for size variants or
 * blank-description rows under a remembered parent heading. BuildCoverageAudit then gives a
 * Captured, Recovered or Rejected disposition to each row below the header that has a description
 * or a pricing value, and it recognises recovered rows by the coverage text the fallback writes.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Diagnostics;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

public sealed partial class BoqItemExtractor
{
    /// <summary>
    /// A null classifier is replaced by a default instance, so the recovery code can call
    /// disciplineClassifier without null checks.
    /// </summary>
    public BoqItemExtractor(IReadOnlyList<TaxonomyRule> taxonomy, MepDisciplineClassifier? disciplineClassifier = null)
    {
        this.taxonomy = taxonomy;
        this.disciplineClassifier = disciplineClassifier ?? new();
    }

    private static IReadOnlyList<BoqSectionRange> BuildSectionMap(
        WorkbookData workbook,
        ScannedBoqCandidate candidate,
        IReadOnlyDictionary<string, HeaderMap?> headers,
        CancellationToken token)
    {
        using var timing = PipelineTiming.Measure("Section mapping");
        var ranges = new List<BoqSectionRange>();
        foreach (var sheet in workbook.Sheets)
        {
            // Every sheet name must be a key in headers, because the dictionary indexer throws
            // KeyNotFoundException for a missing key instead of skipping the sheet.
            var header = headers[sheet.Name];
            if (header is null || sheet.Rows.Count == 0) continue;
            var inherited = DisciplineContextResolver.FromSource(
                candidate.File.FullPath,
                candidate.File.FileName,
                sheet.Name,
                candidate.Classification.Discipline,
                MepDiscipline.Unknown);
            // The first range opens at the sheet's first row, not below the header, and is
            // labelled with the sheet name. It is locked only when the inherited discipline came
            // from sheet-name evidence.
            var start = sheet.Rows[0].RowIndex;
            var section = sheet.Name;
            var sectionLocked = inherited.IsLocked && inherited.Evidence.StartsWith("sheet:", StringComparison.Ordinal);
            foreach (var row in sheet.Rows)
            {
                token.ThrowIfCancellationRequested();
                // A heading candidate lies below the header, has no unit text, and has a quantity
                // cell that is missing, blank, or a literal zero without a formula. A missing
                // quantity column counts as empty, and any formula disqualifies the row, even one
                // that yields zero.
                if (row.RowIndex <= header.RowIndex || !string.IsNullOrWhiteSpace(row.ValueAt(header.UnitColumn)) || !EmptyOrLiteralZero(header.QuantityColumn)) continue;
                var heading = row.ValueAt(header.DescriptionColumn).Trim();
                // Long or multi-line descriptions are treated as item wording, not as section
                // headings.
                if (heading.Length > 100 || heading.Contains('\n')) continue;
                // Reads the current loop row. For example, a quantity cell holding 0 with no
                // formula passes when TryParseQuantity reads it as zero, while a cell with any
                // formula fails.
                bool EmptyOrLiteralZero(int column) => column <= 0 || !row.Cells.TryGetValue(column, out var cell) || (string.IsNullOrWhiteSpace(cell.Formula) &&
                    (string.IsNullOrWhiteSpace(cell.Value) || (TryParseQuantity(cell.Value, out var possibleQuantity) && possibleQuantity == 0)));
                // The heading is checked alone against an unlocked Unknown context, so only the
                // heading text itself can lock a discipline here.
                var detected = DisciplineContextResolver.FromHeading(new(MepDiscipline.Unknown, false, ""), heading);
                // A row that neither locks a discipline nor looks like a numbered or neutral
                // section boundary is an ordinary row and leaves the current range open.
                if (!detected.IsLocked &&
                    !DisciplineContextResolver.IsNumberedSectionHeading(heading) &&
                    !DisciplineContextResolver.IsNeutralSectionBoundary(heading))
                {
                    continue;
                }
                // An unlocked heading that starts with "section" keeps the discipline of the range
                // it closes instead of taking the unlocked Unknown result.
                if (!detected.IsLocked && heading.StartsWith("section", StringComparison.OrdinalIgnoreCase)) detected = inherited;
                // Closes the current range one row above the heading, so a heading on the range's
                // first row opens no empty range. Example: a range started at row 1 with a heading
                // at row 8 gives rows 1–7 with the previous discipline, and a new range starts at
                // row 8 with a locked section label.
                if (row.RowIndex > start) ranges.Add(new(sheet.Name, start, row.RowIndex - 1, inherited.Discipline, inherited.IsLocked, section, sectionLocked));
                inherited = detected; start = row.RowIndex; section = heading; sectionLocked = true;
            }
            // Closes the last open range at the last row's index, so each processed sheet yields
            // at least one range.
            ranges.Add(new(sheet.Name, start, sheet.Rows[^1].RowIndex, inherited.Discipline, inherited.IsLocked, section, sectionLocked));
        }
        return ranges;
    }

    /// <summary>
    /// Returns only new items. Rows already present in existing for this file and sheet are never
    /// emitted again. When deferMepInterpretation is false, identity is applied and
    /// TryAdmitFinalItem, which receives reviewItems, may reject an item.
    /// </summary>
    private IReadOnlyList<BoqItem> RecoverCoverageFallback(
        WorkbookSheetData sheet,
        HeaderMap header,
        ScannedBoqCandidate candidate,
        Guid importBatchId,
        MepDiscipline confirmedScopeDiscipline,
        string confirmedScopeEvidence,
        MepDiscipline requestedImportDiscipline,
        IReadOnlyList<DisciplineCorrectionPattern> corrections,
        IReadOnlySet<WorkStage>? allowedWorkStages,
        IReadOnlyList<BoqItem> existing,
        List<UnclassifiedSourceItem> reviewItems,
        bool deferMepInterpretation,
        CancellationToken cancellationToken)
    {
        // Any other confirmed scope, including Unknown, yields an empty list.
        if (confirmedScopeDiscipline is not MepDiscipline.Mechanical and not MepDiscipline.Electrical) return [];
        // Holds the row indices already captured from this file and sheet, matching path and sheet
        // name case-insensitively. The set grows as items are recovered.
        var existingRows = existing.SelectMany(item => item.SourceOccurrences)
            .Where(source => string.Equals(source.SourceFile, candidate.File.FullPath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(source.SourceSheet, sheet.Name, StringComparison.OrdinalIgnoreCase))
            .Select(source => source.SourceRow)
            .ToHashSet();
        var recoveredItems = new List<BoqItem>();
        var contexts = new BOQContextInheritanceEngine(sheet);
        // Holds recent accepted descriptions, which are passed to the classifier as neighbouring
        // context and kept through RememberNeighbor.
        var nearby = new Queue<string>();
        // Heading state carried down the sheet: the last non-general heading (cleaned and raw),
        // the last general description beneath it, the parent's row index, and the last
        // authoritative work stage.
        var activeParent = string.Empty;
        var activeDescendantGeneral = string.Empty;
        var activeParentRow = string.Empty;
        var activeDescendantRow = string.Empty;
        var parentRow = 0;
        var workStage = WorkStage.Unclassified;
        foreach (var row in sheet.Rows.Where(row => row.RowIndex > header.RowIndex).OrderBy(row => row.RowIndex))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Context recovery supplies the description, unit and row kind, including inherited
            // text. Quantity, rate and amount are still read from the raw cells.
            var recovered = contexts.Recover(row, header.DescriptionColumn, header.UnitColumn, header.QuantityColumn);
            var description = Clean(recovered.Description);
            // Without a unit column, the unit is inferred from the row and its cleaned
            // description.
            var unit = header.UnitColumn > 0 ? NormalizeUnit(recovered.Unit) : InferUnit(row, header, description);
            var quantity = ParseDecimal(header.QuantityColumn > 0 ? row.ValueAt(header.QuantityColumn) : string.Empty);
            var rate = ParseDecimal(header.RateColumn > 0 ? row.ValueAt(header.RateColumn) : string.Empty);
            var amount = ParseDecimal(header.AmountColumn > 0 ? row.ValueAt(header.AmountColumn) : string.Empty);
            // A row with no unit and no parseable quantity is a heading. It updates the context
            // and is never emitted itself. A general description is nested under the current
            // parent, while any other heading becomes the new parent and clears the nested general
            // text.
            if (unit.Length == 0 && !TryParseQuantity(row.ValueAt(header.QuantityColumn), out _))
            {
                if (description.Length > 0 && !IsTotal(description) && recovered.Kind != BoqSourceRowKind.Note)
                {
                    var rowStage = WorkStageClassifier.FromHeading(description);
                    // Only an authoritative, classified stage replaces the running stage; any
                    // other result leaves the running stage unchanged.
                    if (rowStage.IsAuthoritative && rowStage.Stage != WorkStage.Unclassified) workStage = rowStage.Stage;
                    if (IsGeneralDescription(description)) { activeDescendantGeneral = description; activeDescendantRow = recovered.Description; }
                    else { activeParent = description; activeParentRow = recovered.Description; parentRow = row.RowIndex; activeDescendantGeneral = string.Empty; activeDescendantRow = string.Empty; }
                }
                continue;
            }
            if (existingRows.Contains(row.RowIndex))
            {
                // Never split or duplicate parent+descendant rows already accepted by the current pipeline.
                if (description.Length > 0) RememberNeighbor(nearby, description);
                continue;
            }
            var qualifiedByRecovery = recovered.RequiresDescriptionReview;
            // Only rows that the recovery engine flagged for description review qualify, and
            // totals and notes are excluded.
            if (!qualifiedByRecovery || IsTotal(description) || recovered.Kind == BoqSourceRowKind.Note) continue;
            // The item text is the parent plus the row text for a size variant, the parent alone
            // for a blank description, and empty otherwise. A row with its own non-variant wording
            // is therefore not recovered here. Example: parent "Copper pipe" and variant "15mm"
            // give "Copper pipe 15mm".
            var itemText = recovered.Kind == BoqSourceRowKind.SizeVariant && activeParent.Length > 0
                ? Clean(activeParent + " " + description)
                : description.Length == 0 && activeParent.Length > 0 ? activeParent : string.Empty;
            // Empty text, very short text under three characters, and totals are dropped.
            if (itemText.Length < 3 || IsTotal(itemText)) continue;
            var itemNumber = header.ItemNumberColumn > 0 ? Clean(row.ValueAt(header.ItemNumberColumn)) : string.Empty;
            // Classification sees the full heading context, a snapshot of the neighbouring texts,
            // and the confirmed scope, and the corrections are passed along with it.
            var classification = disciplineClassifier.Classify(new DisciplineItemContext(
                candidate.File.FullPath, candidate.File.FileName, sheet.Name, activeParent, activeDescendantGeneral,
                itemText, itemNumber, unit, [.. nearby], candidate.Classification.Discipline, requestedImportDiscipline,
                importBatchId, confirmedScopeDiscipline, true), corrections);
            // Internal coverage may recover a primary row wording, but it must never translate
            // an already-confirmed discipline into the sibling discipline. Any embedded sibling
            // equipment remains captured as RelatedEquipment instead.
            if (classification.Discipline is (MepDiscipline.Mechanical or MepDiscipline.Electrical) &&
                classification.Discipline != confirmedScopeDiscipline) continue;
            // Stage resolution combines the stage column, the sheet name and the heading context,
            // with the running heading stage as its fallback input.
            var resolvedWorkStage = WorkStageClassifier.Classify(
                header.WorkStageColumn > 0 ? row.ValueAt(header.WorkStageColumn) : string.Empty,
                sheet.Name, activeParent, activeDescendantGeneral, itemText, workStage).Stage;
            // When a stage filter is given, Unclassified and Mixed stages are rejected along with
            // any stage outside the set. A null or empty filter admits every stage.
            if (allowedWorkStages is { Count: > 0 } &&
                (resolvedWorkStage is WorkStage.Unclassified or WorkStage.Mixed ||
                !allowedWorkStages.Contains(resolvedWorkStage)))
            {
                continue;
            }
            var family = FamilyKeyBuilder.Build(activeDescendantGeneral + " " + itemText, confirmedScopeDiscipline);
            // The taxonomy lookup tries the item text as ITEM/BOTH first, then the parent and the
            // general text as CONTEXT/BOTH, and the first match wins.
            var rule = MatchRule(confirmedScopeDiscipline, itemText, "ITEM", "BOTH")
                ?? MatchRule(confirmedScopeDiscipline, activeParent, "CONTEXT", "BOTH")
                ?? MatchRule(confirmedScopeDiscipline, activeDescendantGeneral, "CONTEXT", "BOTH");
            // Without a rule, the section falls back to the parent heading and then to
            // "Unclassified", and the group falls back to the parent even when the parent is
            // empty.
            var canonicalSection = rule?.CanonicalSection ?? (activeParent.Length > 0 ? activeParent : "Unclassified");
            var group = rule?.Group ?? activeParent;
            // The classifier's normalized text is preferred; when it is empty, the item text is
            // normalized directly.
            var normalized = classification.NormalizedDescription.Length == 0
                ? TextNormalizer.Normalize(itemText) : classification.NormalizedDescription;
            // The discipline fields are pinned to the confirmed scope whatever the classifier
            // returned, and the source occurrence records both values. Its "Recovered by additive
            // fallback" text is what BuildCoverageAudit uses to mark the row as Recovered.
            var item = new BoqItem
            {
                ImportBatchId = importBatchId,
                ImportSessionId = importBatchId,
                Discipline = confirmedScopeDiscipline,
                FinalResolvedDiscipline = confirmedScopeDiscipline,
                WorkStage = resolvedWorkStage,
                SourceFile = candidate.File.FullPath, SourceRelativePath = candidate.File.RelativePath,
                SourceSheet = sheet.Name, SourceRow = row.RowIndex, ItemNumber = itemNumber,
                Description = itemText, NormalizedDescription = normalized, Unit = unit,
                Quantity = quantity, OriginalUnitRate = rate, OriginalAmount = amount,
                Division = DivisionFor(canonicalSection, confirmedScopeDiscipline), Section = canonicalSection, Group = group,
                GeneralDescription = activeDescendantGeneral, FamilyKey = family.FamilyKey,
                SizeOrCapacity = family.SizeOrCapacity, PressureOrRating = family.Rating, Material = family.Material,
                EmbeddedScopes = classification.EmbeddedScopes?.ToList() ?? [],
                RelatedEquipment = classification.RelatedEquipment,
                ClassificationSubdiscipline = classification.Subdiscipline,
                ClassificationFamily = classification.Family,
                ClassificationConfidence = classification.Confidence,
                ClassificationRuleScore = classification.RuleScore,
                ClassificationAiScore = classification.LocalAiScore,
                ClassificationReason = "Additive confirmed-MEP coverage fallback: " + classification.Reason,
                ClassifierVersion = classification.ClassifierVersion,
                SourceOccurrences =
                [
                    new(candidate.File.FullPath, candidate.File.RelativePath, sheet.Name, row.RowIndex, quantity,
                        itemNumber, importBatchId, CanonicalMepItemEngine.SourceIdentity(candidate.File.FullPath, sheet.Name, row.RowIndex),
                        CanonicalMepItemEngine.ContentFingerprint(itemText, unit, quantity, rate, amount, canonicalSection),
                        CanonicalMepItemEngine.SourceFileFingerprint(candidate.File), row.ValueAt(header.DescriptionColumn), row.ValueAt(header.UnitColumn),
                        rate, amount, canonicalSection, confirmedScopeDiscipline, resolvedWorkStage, header.DescriptionColumn,
                        header.QuantityColumn, header.UnitColumn, header.RateColumn, true, row.ValueAt(header.QuantityColumn),
                        row.ValueAt(header.RateColumn), row.ValueAt(header.AmountColumn),
                        row.Cells.GetValueOrDefault(header.DescriptionColumn)?.Formula ?? "",
                        row.Cells.GetValueOrDefault(header.QuantityColumn)?.Formula ?? "",
                        row.Cells.GetValueOrDefault(header.RateColumn)?.Formula ?? "",
                        row.Cells.GetValueOrDefault(header.AmountColumn)?.Formula ?? "",
                        [.. new[] { activeParentRow, activeDescendantRow }.Where(text => text.Length > 0).Distinct()],
                        string.Join("; ", recovered.MergedReferences),
                        $"Fallback parent row {parentRow}; {recovered.InheritedFrom}".TrimEnd(' ', ';'),
                        row.Cells.GetValueOrDefault(header.DescriptionColumn)?.Indent ?? 0,
                        "", "", "", "", "", sheet.Name, classification.Discipline, true, "", "", "",
                        confirmedScopeDiscipline, true, confirmedScopeEvidence, parentRow,
                        "Recovered by additive fallback", "", null, "", 0, 0, Guid.Empty, null, 0, "", "",
                        false, false, 0, "", false, header.AmountColumn)
                ]
            };
            // Pricing method detection runs before identity assignment and admission.
            new TenderPricingMethodDetector().ApplyTo(item);
            // When interpretation is deferred, identity and admission are skipped and the item is
            // kept without an admission check.
            if (!deferMepInterpretation)
            {
                CanonicalMepItemEngine.ApplyIdentity(item);
                // A rejected item is not added, not marked in existingRows, and not remembered as
                // a neighbour.
                if (!TryAdmitFinalItem(item, confirmedScopeDiscipline, importBatchId, reviewItems))
                    continue;
            }
            RenriRio.Core.PricingIntelligence.PricingImportContext.Capture(item);
            recoveredItems.Add(item);
            // Marks the row as covered and adds its text to the neighbour context for later rows.
            existingRows.Add(row.RowIndex);
            RememberNeighbor(nearby, itemText);
        }
        return recoveredItems;
    }

    /// <summary>
    /// Produces one audit entry per row below the header, except for rows with neither a
    /// description nor any pricing value. Captured rows come from the extracted items' source
    /// occurrences, and the first occurrence is kept when several share a row.
    /// </summary>
    private static IReadOnlyList<MepCoverageRowAudit> BuildCoverageAudit(
        WorkbookSheetData sheet, HeaderMap header, ScannedBoqCandidate candidate,
        IReadOnlyList<BoqItem> extracted, IReadOnlyList<UnclassifiedSourceItem> reviewItems)
    {
        var audit = new List<MepCoverageRowAudit>();
        var sourceRows = extracted.SelectMany(item => item.SourceOccurrences)
            .Where(source => string.Equals(source.SourceFile, candidate.File.FullPath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(source.SourceSheet, sheet.Name, StringComparison.OrdinalIgnoreCase))
            .GroupBy(source => source.SourceRow)
            .ToDictionary(group => group.Key, group => group.First());
        var rejected = reviewItems.Where(item =>
                string.Equals(item.SourceFile, candidate.File.FullPath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(item.SourceSheet, sheet.Name, StringComparison.OrdinalIgnoreCase))
            .GroupBy(item => item.SourceRow)
            .ToDictionary(group => group.Key, group => group.First());
        foreach (var row in sheet.Rows.Where(row => row.RowIndex > header.RowIndex).OrderBy(row => row.RowIndex))
        {
            // The audit cell is the rate cell reference: for example, rate column 5 at row 12
            // gives "E12". It is empty when there is no rate column.
            var cell = header.RateColumn > 0 ? $"{ColumnName(header.RateColumn)}{row.RowIndex}" : string.Empty;
            if (sourceRows.TryGetValue(row.RowIndex, out var source))
            {
                // This prefix match pairs with the coverage text written by
                // RecoverCoverageFallback. Any other capture text is reported as Captured.
                var disposition = source.CoverageCapture.StartsWith("Recovered", StringComparison.OrdinalIgnoreCase)
                    ? MepCoverageDisposition.Recovered
                    : MepCoverageDisposition.Captured;
                audit.Add(new(candidate.File.FullPath, sheet.Name, row.RowIndex, disposition, source.CoverageCapture, cell, source.ParentSourceRow));
                continue;
            }
            var description = Clean(row.ValueAt(header.DescriptionColumn));
            // Any non-blank unit, quantity, rate or amount cell counts as pricing evidence, and
            // the values are not parsed.
            var hasPricingEvidence = (header.UnitColumn > 0 && !string.IsNullOrWhiteSpace(row.ValueAt(header.UnitColumn))) ||
                (header.QuantityColumn > 0 && !string.IsNullOrWhiteSpace(row.ValueAt(header.QuantityColumn))) ||
                (header.RateColumn > 0 && !string.IsNullOrWhiteSpace(row.ValueAt(header.RateColumn))) ||
                (header.AmountColumn > 0 && !string.IsNullOrWhiteSpace(row.ValueAt(header.AmountColumn)));
            if (description.Length == 0 && !hasPricingEvidence) continue;
            // Reasons are chosen in this order: the review item's own reason, then total, then
            // missing description, then no pricing evidence, then a generic reason. Rejected
            // entries carry parent row 0.
            var reason = rejected.TryGetValue(row.RowIndex, out var rejectedRow) ? rejectedRow.Reason :
                IsTotal(description) ? "Total/subtotal/collection row." :
                description.Length == 0 ? "No meaningful description in the detected Description column." :
                !hasPricingEvidence ? "Structural heading or general description; no pricing indicator." :
                "Visible row did not satisfy the existing detector or conservative fallback safeguards.";
            audit.Add(new(candidate.File.FullPath, sheet.Name, row.RowIndex, MepCoverageDisposition.Rejected, reason, cell, 0));
        }
        return audit;
    }

    /// <summary>
    /// Converts a 1-based column number to spreadsheet letters in bijective base 26, and
    /// decrementing before each digit makes 26 map to Z. Example: 28 becomes 27, giving 'B', then 1
    /// becomes 0, giving 'A', for the result "AB". Zero or negative input returns an empty string.
    /// </summary>
    private static string ColumnName(int column)
    {
        var text = string.Empty;
        while (column > 0) { column--; text = (char)('A' + column % 26) + text; column /= 26; }
        return text;
    }
}
