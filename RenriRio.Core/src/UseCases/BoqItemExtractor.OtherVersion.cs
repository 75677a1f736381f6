/*
 * Turns a scanned workbook snapshot into classified BoQ items and checks that every source row is
 * accounted for. Rows that already carry tender decisions from the preview are set aside. The
 * remaining sheets are parsed by BoqTableExtractor, with section ranges looked up through a shared
 * binary search. Each capture goes through Classify, then deduplication, sibling-sum flagging,
 * special-aggregate exclusion and source-section enrichment. Rows that never become items are
 * gathered into the unclassified output. Several CandidateScanGate assertions then require the
 * captured-row inventory to match the source rows exactly before the items are returned.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

// Extracts individual BoQ line items from source workbooks deterministically.
// Each row keeps its source sheet, row and original cell references; nothing is invented.
public sealed partial class BoqItemExtractor
{
    /// <summary>
    /// Builds a comparable identity from the source row id only, so two items or captures from the
    /// same source row id get the same string; this is how already-classified rows are recognised
    /// when hidden captures are restored.
    /// </summary>
    private static string SourceBoqItemId(string sourceRowId) =>
        "BOQ-" + CollectionExtensions.StableJson(new { sourceRowId });

    // Sum of extracted, in-scope sibling leaves per parent key - used to detect parents whose
    // own amount duplicates the sum of their children rather than being an independent total.
    private static Dictionary<string, decimal?> SiblingSumByParent(IEnumerable<BoqItem> all, Func<BoqItem, string?> parentKey)
    {
        var sums = new Dictionary<string, decimal?>();
        foreach (var child in all)
        {
            if (!child.IsExtracted || !child.IsMepScope) continue;
            var key = parentKey(child);
            if (string.IsNullOrWhiteSpace(key)) continue;
            // Totals are nullable decimals, so the sum uses lifted addition, and an absent running
            // value is treated as zero before adding.
            if (sums.TryGetValue(key, out var existing)) sums[key] = (existing ?? 0) + child.Total;
            else sums[key] = child.Total;
        }
        return sums;
    }

    /// <summary>
    /// Convenience overload with no classification preview; it delegates with null so the snapshot
    /// discipline and knowledge override decide the scope.
    /// </summary>
    public IReadOnlyList<BoqItem> Extract(ScanSnapshot snapshot, KnowledgeConfig knowledge)
    {
        return Extract(snapshot, knowledge, null);
    }

    /// <summary>
    /// Delegates with no section ranges and discards the unclassified rows, so only the items come
    /// back.
    /// </summary>
    public IReadOnlyList<BoqItem> Extract(
        ScanSnapshot snapshot,
        KnowledgeConfig knowledge,
        CandidateClassificationPreview? previewClassification)
    {
        return Extract(snapshot, knowledge, previewClassification, null, out _);
    }

    public IReadOnlyList<BoqItem> Extract(
        ScanSnapshot snapshot,
        KnowledgeConfig knowledge,
        CandidateClassificationPreview? previewClassification,
        IReadOnlyList<BoqSectionRange>? boqSections,
        out IReadOnlyList<UnclassifiedSourceItem> unclassifiedItems)
    {
        // Taxonomy rules are read once and passed to every Classify call as the fallback
        // discipline source.
        var rules = knowledge.TaxonomyRules;

        // Header detection per sheet sees only the first 250 rows. ToDictionary throws if two
        // sheets share a name, and the extractor later indexes this map by sheet name.
        var sheetHeaders = snapshot.Sheets
            .ToDictionary(s => s.Name, s => DetectHeader(s.Rows.Take(250)));

        var selectedCandidate = previewClassification?.SelectedSource;
        // Falls back to a one-element list holding the snapshot discipline when no import
        // disciplines are present or the list is empty.
        var importDisciplines = snapshot.ImportDisciplines is { Count: > 0 }
            ? snapshot.ImportDisciplines
            : new[] { snapshot.Discipline };
        // When several scanned candidates decide the same sheet and row, the later candidate's
        // decision overwrites the earlier one.
        var tenderDecisions = new Dictionary<(string Sheet, int Row), TenderRowDecision>(PreservedSheetRowAddressComparer.Instance);
        var scannedCandidates = previewClassification?.ScannedCandidates ?? [];
        foreach (var scanned in scannedCandidates)
        {
            foreach (var decision in scanned.TenderDecisions)
            {
                tenderDecisions[(decision.Sheet, decision.RowIndex)] = decision;
            }
        }
        // Rows that already carry a tender decision are removed from every sheet. All later
        // extraction runs on this reduced snapshot, while the original snapshot is still used for
        // hidden flags and the final inventory check.
        var includedSnapshot = snapshot with
        {
            Sheets = snapshot.Sheets.Select(sheet => sheet with
            {
                Rows = SelectRows(
                    sheet.Rows,
                    row => !tenderDecisions.ContainsKey((sheet.Name, row.RowIndex)),
                    null)
            }).ToArray()
        };
        // An authoritative preview candidate or an explicit discipline override takes
        // precedence over the discipline of the snapshot.
        var extractionDiscipline = selectedCandidate is not null
            ? selectedCandidate.EffectiveDiscipline
            : knowledge.CandidateOverride?.Scope == CandidateScopeOverrideKind.Discipline
                && knowledge.CandidateOverride.Discipline != MepDiscipline.Unknown
            ? knowledge.CandidateOverride.Discipline
            : snapshot.Discipline;
        // Scope counts as explicitly accepted only when a preview candidate was selected or the
        // knowledge override targets a discipline; the extractor receives this flag alongside the
        // discipline.
        var explicitAcceptedScope = selectedCandidate is not null
            || knowledge.CandidateOverride?.Scope == CandidateScopeOverrideKind.Discipline;
        // Groups the optional section ranges by sheet name; with no ranges supplied, every lookup
        // below misses and sources keep their own scope data.
        var sectionsBySheet = (boqSections ?? [])
            .GroupBy(range => range.Sheet)
            .ToDictionary(group => group.Key, group => group.ToArray());
        // Addresses that received a tender decision; scanner rows at these addresses are dropped
        // from the unclassified list, and the claim check below uses them.
        var extractedRowAddresses = tenderDecisions.Keys.ToHashSet();
        // Binary search over one sheet's ranges. It returns the correct range only if the ranges
        // for that sheet are ordered by row and do not overlap. With ranges 1–10, 11–30 and 31–50,
        // row 35 first hits 11–30, moves left to index 2 and returns 31–50.
        bool TryPrimarySection(
            (string Sheet, int Row) address,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out BoqSectionRange? section)
        {
            section = null;
            if (!sectionsBySheet.TryGetValue(address.Sheet, out var ranges)) return false;
            var left = 0;
            var right = ranges.Length - 1;
            while (left <= right)
            {
                // Computing the midpoint as left plus half the gap keeps the sum from overflowing
                // int on large indices.
                var middle = left + (right - left) / 2;
                if (address.Row < ranges[middle].StartRow) right = middle - 1;
                else if (address.Row > ranges[middle].EndRow) left = middle + 1;
                else
                {
                    section = ranges[middle];
                    return true;
                }
            }

            // Rows falling between ranges, or a sheet with no ranges, report no section.
            return false;
        }

        // Scanner-reported unclassified rows are kept only where no tender decision already covers
        // the row, so a decided row does not show up twice.
        IReadOnlyList<UnclassifiedSourceItem> scannerUnclassifiedItems = scannedCandidates
            .SelectMany(candidate => candidate.UnclassifiedItems)
            .Where(row => !extractedRowAddresses.Contains((row.SourceSheet, row.SourceRow)))
            .ToArray();
        // Every extraction run uses the same header, knowledge, discipline and section lookup, so
        // the full, visible-only and hidden-only runs below differ only in the rows they are
        // given.
        Extraction extracted(WorkbookSheetData s) =>
            BoqTableExtractor.ExtractWithDebug(
                s.Name,
                s.Rows,
                sheetHeaders[s.Name],
                knowledge,
                extractionDiscipline,
                explicitAcceptedScope,
                TryPrimarySection,
                authoritativeHeadingCaps: true,
                importDiscipline: snapshot.ImportDiscipline);
        // AsOrdered keeps the results in sheet order despite running in parallel, so the output
        // order stays deterministic.
        var extractions = includedSnapshot.Sheets.AsParallel().AsOrdered().Select(extracted).ToArray();
        var items = includedSnapshot.Sheets.AsParallel().AsOrdered().Select(s =>
        {
            // The extractor claim iterator is hidden-aware. Visible captures whose claim
            // disappeared behind a hidden row are classified again from the same rows.
            var hiddenRowAddresses = s.Rows
                .Where(row => row.IsHidden)
                .Select(row => (s.Name, row.RowIndex))
                .ToHashSet();
            // Extracts the sheet again with the hidden rows removed; its captures mark rows that
            // the visible rows alone already claim.
            var removedVisibleDescription = extracted(s with { Rows = s.Rows.Where(row => !row.IsHidden).ToArray() });
            // Extracts only the hidden rows and keeps capture addresses that really are hidden,
            // giving the candidates for restoration.
            var restoredHiddenAddresses = extracted(s with { Rows = s.Rows.Where(row => row.IsHidden).ToArray() })
                .Captures
                .Select(capture => (capture.Sheet, capture.RowIndex))
                .Where(hiddenRowAddresses.Contains)
                .ToHashSet();
            // Finds the full-sheet captures for this sheet by ordinal name match; First throws if
            // no extraction was produced for the sheet.
            var raw = extractions.First(extraction => extraction.Key.OrdinalEquals(s.Name)).Value;
            var items = raw.Select(i => Classify(s.Name, i, knowledge, rules, importDisciplines)).ToArray();
            var boqItems = items.WhereSome().ToArray();
            // Dedupe by (parentKey, normalized description)
            boqItems = boqItems
                .GroupBy(i => $"{i.ActualParentRef.OrDefault(i.ParentCode)}::{NormalizeText(i.Description)}")
                .Select(g => g.OrderBy(i => i.Code.Length).First())
                .ToArray();
            // Two sibling-sum maps are built, one keyed by the resolved parent key and one by the
            // visible parent code, so either link can mark a duplicated amount.
            var siblingSumsByParentKey = SiblingSumByParent(boqItems, item => ActualParentKey(item));
            var siblingSumsByVisibleParent = SiblingSumByParent(boqItems, item => item.ParentCode);
            boqItems = boqItems.Select(item =>
            {
                // Compares the item's total with the sum stored under its own parent key. Blank
                // keys, keys with no sum and totals that DuplicatesSiblingSum rejects leave the
                // item unchanged.
                var key = ActualParentKey(item);
                if (string.IsNullOrWhiteSpace(key) || !siblingSumsByParentKey.TryGetValue(key, out var siblingSum)
                    || !DuplicatesSiblingSum(item.Total, siblingSum))
                    return item;
                return item with { OwnAmountDuplicatesChildSum = true };
            }).ToArray();
            // A second pass repeats the check against the visible ParentCode map. It only ever
            // sets the flag, so a flag set by the first pass is kept.
            boqItems = boqItems.Select(item => item.ParentCode is { Length: > 0 } parentCode
                && siblingSumsByVisibleParent.TryGetValue(parentCode, out var siblingSum)
                && DuplicatesSiblingSum(item.Total, siblingSum)
                 ? item with { OwnAmountDuplicatesChildSum = true }
                : item).ToArray();
            // Each item here comes from one Classify call, which creates exactly one source
            // occurrence, so index 0 is that item's row.
            var existingRowIds = boqItems
                .Select(boqItem => SourceBoqItemId(boqItem.SourceOccurrences[0].SourceRowId))
                .ToHashSet();
            // A hidden capture is restored only if the hidden-only run claims it, the visible-only
            // run does not claim the same row, and no kept item already has its source row id. The
            // restored item is tagged with a dedicated status reason.
            var restoredItems = raw.Where(capture =>
                restoredHiddenAddresses.Contains((capture.Sheet, capture.RowIndex))
                && !removedVisibleDescription.Captures.Any(
                    removed => removed.Sheet.OrdinalEquals(capture.Sheet) && removed.RowIndex == capture.RowIndex)
                && !existingRowIds.Contains(SourceBoqItemId(capture.SourceRowId)))
                .Select(capture => Classify(s.Name, capture, knowledge, rules, importDisciplines))
                .WhereSome()
                .Select(item => item with { StatusReason = BoqItemStatusReasonRules.ClassifierRestoredPreservedHidden })
                .ToArray();
            return boqItems.Concat(restoredItems).ToArray();
        })
            .SelectMany(x => x)
            .ToArray();
        // Every row address claimed by any full-sheet extraction, used by the integrity check that
        // follows.
        var claimedSources = extractions
            .SelectMany(extraction => extraction.Value)
            .Select(capture => (capture.Sheet, capture.RowIndex))
            .ToHashSet();
        foreach (var sheet in includedSnapshot.Sheets)
        {
            // Hidden rows are skipped. A visible, item-like row that received a tender decision
            // but was claimed by no capture stops the whole extraction with an integrity
            // exception.
            foreach (var row in DetectHeader(sheet.Rows).UnconsumedItemLikeRows)
            {
                var address = (sheet.Name, row.RowIndex);
                if (row.IsHidden)
                {
                    continue;
                }

                if (!claimedSources.Contains(address) &&
                    extractedRowAddresses.Contains(address))
                {
                    throw new ScannerClassificationIntegrityException(
                        $"Gate-passed source row {sheet.Name}!{row.RowIndex} was not claimed before classification.");
                }
            }
        }
        // Collects the non-empty codes of special-aggregate items, compared case-insensitively;
        // the dictionary only serves as a set of those codes.
        var specialByCode = items.Where(i => i.IsSpecialAggregate)
            .GroupBy(i => i.Code, System.StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Key.Length > 0)
            .ToDictionary(g => g.Key, g => g.Key);
        // A non-aggregate item whose visible parent code or one of its actual parent refs is a
        // special-aggregate code is excluded from the grand total. The reason names the first
        // matching code.
        items = items.Select(i =>
        {
            if (specialByCode.Count == 0) return i;
            if (i.ParentCode.IsNotNullOrWhiteSpace() && specialByCode.ContainsKey(i.ParentCode!) && !i.IsSpecialAggregate)
                return i with { ExcludedFromGrandTotal = true, ExclusionReason = "Member of special/agg section " + i.ParentCode };
            if (ActualParentRefs(i).Any(specialByCode.ContainsKey) && !i.IsSpecialAggregate)
                return i with { ExcludedFromGrandTotal = true, ExclusionReason = "Member of special/agg section " + ActualParentRefs(i).First(specialByCode.ContainsKey) };
            return i;
        }).ToArray();
        // All full-sheet captures across sheets, later linked into the captured-row inventory and
        // given lineage for the header claim checks.
        var linkedCaptures = extractions.SelectMany(extraction => extraction.Value).ToArray();
        // One captured-row record per source row id; when an unclassified row and a linked capture
        // share an id, the later linked capture replaces it.
        var capturedSourceRows = CandidateScanGate.EnrichSourceLineage(
            scannerUnclassifiedItems
                .Select(row => new CapturedSourceRow(
                    row.SourceRowRef,
                    row.SourceSheet,
                    row.SourceRow,
                    row.Text,
                    row.Kind == UnclassifiedSourceItemKind.BoqLine
                        ? SourceCaptureStatus.PRESENT_UNCLASSIFIED
                        : SourceCaptureStatus.UNSUPPORTED_ZONE,
                    row.Reason)
                {
                    LineageResolved = row.LineageResolved,
                    MissingLineageFields = row.MissingLineageFields,
                    ColumnStructureRefs = row.ColumnStructureRefs,
                    SelectedDataRegionStart = row.SelectedDataRegionStart,
                    SelectedDataRegionEnd = row.SelectedDataRegionEnd,
                    SelectedDataRegionRef = row.SelectedDataRegionRef,
                    SelectedDataRegionDecision = row.SelectedDataRegionDecision,
                    SelectedDataRegionEvidence = row.SelectedDataRegionEvidence,
                    SelectedRegionExcludesTotalOrSummaryRows = row.SelectedRegionExcludesTotalOrSummaryRows,
                    PreviewContractVersion = row.PreviewContractVersion,
                    InsertedBlankCount = row.InsertedBlankCount
                })
                .Concat(linkedCaptures.Select(capture => new CapturedSourceRow(
                    capture.SourceRowId,
                    capture.Sheet,
                    capture.RowIndex,
                    capture.Description,
                    SourceCaptureStatus.ITEM_LINKED,
                    "Extracted as BoQ line item")
                {
                    LineageResolved = capture.LineageResolved,
                    MissingLineageFields = capture.MissingLineageFields,
                    ColumnStructureRefs = capture.ColumnStructureRefs,
                    SelectedDataRegionStart = capture.SelectedDataRegionStart,
                    SelectedDataRegionEnd = capture.SelectedDataRegionEnd,
                    SelectedDataRegionRef = capture.SelectedDataRegionRef,
                    SelectedDataRegionDecision = capture.SelectedDataRegionDecision,
                    SelectedDataRegionEvidence = capture.SelectedDataRegionEvidence,
                    SelectedRegionExcludesTotalOrSummaryRows = capture.SelectedRegionExcludesTotalOrSummaryRows,
                    PreviewContractVersion = capture.PreviewContractVersion,
                    InsertedBlankCount = capture.InsertedBlankCount
                })))
            .GroupBy(
                row => row.SourceRowId,
                StringComparer.Ordinal)
            .Select(group => group.Last())
            .ToArray();
        // Rows that any item maps to, taken before the exclusion filter below, so rows behind
        // dropped items also stay out of the unclassified list.
        var mappedRows = items
            .SelectMany(i => i.SourceOccurrences)
            .Select(s => (s.SourceSheet, s.SourceRow))
            .ToHashSet();
        // Hidden flags come from the unfiltered snapshot, so rows set aside by tender decisions
        // are still known to be hidden.
        var originallyHidden = snapshot.Sheets.SelectMany(sheet => sheet.Rows.Where(row => row.IsHidden)
            .Select(row => (Sheet: sheet.Name, Row: row.RowIndex))).ToHashSet();
        // Only rows with the excluded non-priced source status; rows with the tender-sum evidence
        // status are handled separately below.
        var excludedAddresses = tenderDecisions
            .Where(pair => pair.Value.Status == TenderRowStatus.EXCLUDED_NON_PRICED_SOURCE_ROW)
            .Select(pair => pair.Key)
            .ToHashSet();

        // Each occurrence inside a known section records that section's row span. Scope is
        // confirmed and its discipline replaced only when the section is authoritative, a
        // structural heading and of known discipline. Because && binds tighter than ||, an already
        // confirmed scope stays confirmed.
        items = items.Select(item => item with
        {
            SourceOccurrences = item.SourceOccurrences.Select(source =>
            {
                if (!TryPrimarySection((source.SourceSheet, source.SourceRow), out var section)) return source;
                return source with
                {
                    SourceSectionStartRow = section.StartRow,
                    SourceSectionEndRow = section.EndRow,
                    IsConfirmedMepScope = source.IsConfirmedMepScope
                        || section.IsAuthoritative
                        && section.IsStructuralHeading
                        && section.Discipline != MepDiscipline.Unknown,
                    MepScopeDiscipline = section.IsAuthoritative
                        && section.IsStructuralHeading
                        && section.Discipline != MepDiscipline.Unknown
                        ? section.Discipline
                        : source.MepScopeDiscipline,
                    MepScopeEvidence = section.IsAuthoritative
                        && section.IsStructuralHeading
                        && section.Discipline != MepDiscipline.Unknown
                        ? "Accepted source range: " + section.Heading
                        : source.MepScopeEvidence
                };
            }).ToArray()
        }).ToArray();
        // Marks each occurrence whose sheet and row were hidden in the original snapshot.
        items = items.Select(item => item with
        {
            SourceOccurrences = item.SourceOccurrences
                .Select(source => source with
                {
                    SourceOriginallyHidden = originallyHidden
                        .Contains((source.SourceSheet, source.SourceRow))
                })
                .ToArray()
        }).ToArray();
        // A preserved source row can never participate in an item totals path; items drawing
        // on such a row are dropped.
        items = items
            .Where(item => !item.SourceOccurrences.Any(source => excludedAddresses.Contains(
                (source.SourceSheet, source.SourceRow))))
            .ToArray();
        // The unclassified output joins three sources. First come scanner rows with no item and no
        // exclusion. Next come tender-sum evidence decisions recorded as non-priced source items.
        // Last come item-like rows left unconsumed by header detection on the original sheets,
        // each given a blocking manual-check reference.
        unclassifiedItems =
            scannerUnclassifiedItems
            .Where(r => !mappedRows.Contains((r.SourceSheet, r.SourceRow)))
            .Where(r => !excludedAddresses.Contains((r.SourceSheet, r.SourceRow)))
            .Concat(tenderDecisions.Values
                .Where(decision => decision.Status == TenderRowStatus.EXCLUDED_TENDER_SUM_NON_PRICED_EVIDENCE)
                .Select(decision => new UnclassifiedSourceItem(
                    decision.Sheet,
                    decision.RowIndex,
                    decision.DescriptionSnippet,
                    "Priced row outside the exact MVP scope; preserved as non-priced source evidence.",
                    UnclassifiedSourceItemKind.ExcludedZ635NonPricedSource,
                    decision.StatusReason)))
            .Concat(snapshot.Sheets.SelectMany(sheet => BoqHierarchyGuardrails.UnconsumedItemLikeRows(
                    DetectHeader(sheet.Rows), sheet.Rows)
                .Where(row => !mappedRows.Contains((sheet.Name, row.RowIndex)) &&
                    !excludedAddresses.Contains((sheet.Name, row.RowIndex)) &&
                    DetectHeader(sheet.Rows).UnconsumedItemLikeRows.Contains(row))
                .Select(row =>
                {
                    var eventId = "summary.outside_row." + sheet.Name + "." + row.RowIndex;
                    // Uses the first decoded cell text in column order, or an empty string when no
                    // cell has any.
                    var text = row.Cells.OrderBy(c => c.ColumnIndex).Select(c => c.Text).FirstDecodedText() ?? "";
                    // The evidence reference always points at column A of the row, whichever cell
                    // supplied the text.
                    var summaryRef = EvidenceRef.SourceCell(sheet.Name, row.RowIndex, "A");
                    var reason = "Summary-looking row preserved from discovery: " + text;
                    return new UnclassifiedSourceItem(
                        sheet.Name, row.RowIndex, text, reason,
                        UnclassifiedSourceItemKind.SummaryOutsideRow,
                        ReviewRowRef: ReviewRowEvidenceFactory.Create(
                            sourceRef: summaryRef,
                            text: text,
                            eventId: eventId,
                            reason: reason,
                            kind: ReviewRowKind.BlockingManualReview,
                            code: "summary_outside_row",
                            workbookName: snapshot.WorkbookName));
                })))
            .ToArray();
        // The label passed with the claim-integrity check depends on whether the knowledge bundle
        // id equals the published bundle id under ordinal comparison.
        var claimIntegrityReview = new DeclaredSelectedRegionReview(
            "scanner.claim.completeness",
            "Scanner claim integrity",
            string.Equals(knowledge.BundleId, KnowledgeConfig.PublishedV7BundleId, StringComparison.Ordinal)
                ? "V7.2"
                : "V7.2 scanner claim integrity");
        // Lineage is added to the linked captures before the header claim assertions, which check
        // against these enriched captures.
        linkedCaptures = CandidateScanGate.EnrichSourceLineage(linkedCaptures, claimIntegrityReview);
        foreach (var sheet in includedSnapshot.Sheets)
        {
            var headerResult = DetectHeader(sheet.Rows);
            foreach (var header in headerResult.SourceHeaderRows)
            {
                // A selected refinement cannot acquire an earlier plain-header capture;
                // ordinary visible-header input remains directly claimable.
                var headerAddress = (sheet.Name, header.StartRow);
                // Only header rows inside an authoritative section that was heading-inferred or
                // built by hierarchy refinement must be claimed. Headers outside any section, or
                // in other section kinds, are skipped.
                if (!sectionsBySheet.TryGetValue(headerAddress.Name, out var sections)
                    || !BoqSectionRanges.TryPrimarySection(
                        sections, headerAddress.StartRow, out var selectedSection)
                    || !selectedSection.IsAuthoritative
                    || selectedSection.Source is not SectionRangeSource.HeadingInferred
                        and not SectionRangeSource.HierarchyRefinement)
                {
                    continue;
                }

                CandidateScanGate.AssertSourceRowsClaimed(
                    [DeclaredSelectedRegionIntegrity.AuthorityHeaderRow(sheet.Name, header)],
                    linkedCaptures);
            }
        }
        // The captured-row inventory must match exactly the row addresses of the reduced snapshot.
        CandidateScanGate.AssertExactSourceRowAddresses(
            includedSnapshot.Sheets.SelectMany(sheet => sheet.Rows.Select(row => (sheet.Name, row.RowIndex))),
            capturedSourceRows);
        // The same inventory is also checked against the full original snapshot under its own
        // label, so the tender-decided rows must be covered as well.
        CandidateScanGate.AssertExactSourceRowAddresses(
            snapshot.Sheets.SelectMany(sheet => sheet.Rows.Select(row => (sheet.Name, row.RowIndex))),
            capturedSourceRows,
            "original-discipline source inventory");

        // Items are returned only after every assertion above has passed, since a failed assertion
        // throws instead.
        return items;
    }

    private static BoqItem? Classify(
        string sheet,
        CaptureBlock captureBlock,
        KnowledgeConfig knowledge,
        TaxonomyRuleSet rules,
        IReadOnlyList<MepDiscipline>? importDisciplines)
    {
        // The taxonomy result is used only when the capture carries no discipline of its own.
        var d = captureBlock.Description; var disc = rules.Classify(d);
        // A structured or line total is taken as given. Otherwise the amount comes from
        // Formula.LineTotal, with a missing quantity or unit price passed as zero.
        var amount = captureBlock.HasStructuredTotal
            ? captureBlock.Total
            : captureBlock.HasLineTotal
                ? captureBlock.Total
                : Formula.LineTotal(captureBlock.Quantity ?? 0m, captureBlock.UnitPrice ?? 0m);
        var model = ImportPipeline.ExtractModel(captureBlock.Description + " " + captureBlock.Code);
        // Confidence falls through in order. A parent candidate is LOW; a structured or non-zero
        // total is HIGH; a row with only a unit price is LOW; anything else is MEDIUM.
        var extractionConfidence = captureBlock.IsParentCandidate
            ? ConfidenceLevel.LOW
            : captureBlock.HasStructuredTotal
                ? ConfidenceLevel.HIGH
                : captureBlock.Total != 0m
                    ? ConfidenceLevel.HIGH
                    : captureBlock.UnitPrice is not null
                        ? ConfidenceLevel.LOW
                        : ConfidenceLevel.MEDIUM;
        // EXTRACTED needs HIGH confidence, no unit price and an amount that SourceAmountClassifier
        // does not call aggregate. A LOW row with a quantity and no unit price needs adoption, and
        // every other row takes the remaining status. A parent candidate with quantity 3 and no
        // unit price therefore needs adoption.
        var extractionStatus = extractionConfidence == ConfidenceLevel.HIGH &&
                               captureBlock.UnitPrice is null &&
                               !SourceAmountClassifier.Classify(amount, captureBlock.Total).IsAggregate
            ? ExtractionStatus.EXTRACTED
            : extractionConfidence == ConfidenceLevel.LOW && captureBlock.Quantity is not null && captureBlock.UnitPrice is null
                ? ExtractionStatus.NEEDS_ADOPTION
                : ExtractionStatus.NEEDS_REVIEW;
        // An ambiguous structured total wins over an authoritative absence of amount, which wins
        // over a plain zero total. Any non-zero total means no stop reason.
        var extractionReasonClass = captureBlock.StructuredTotalAmbiguous
            ? BoqRowStopReason.Uncertain
            : captureBlock.HasAuthoritativeAmountAbsence()
                ? BoqRowStopReason.AuthoritativeAmountAbsence
                : captureBlock.Total != 0m
                    ? BoqRowStopReason.None
                    : BoqRowStopReason.AmountAbsence;
        // Warnings go into the occurrence only when code-normalization warnings are present or the
        // structured total is ambiguous; otherwise the occurrence carries none.
        IReadOnlyList<string> itemWarnings =
            BoqCodeNormalizationWarningRules.Contains(captureBlock.ExtractionWarnings)
            || captureBlock.StructuredTotalAmbiguous
                ? [.. captureBlock.ExtractionWarnings]
                : [];
        // Metadata-only captures store their row index negated, so row 42 becomes -42 in the
        // occurrence.
        var occ = new SourceOccurrence(
            sheet,
            captureBlock.MetadataOnly ? -captureBlock.RowIndex : captureBlock.RowIndex,
            captureBlock.Description,
            captureBlock.Code,
            captureBlock.Quantity,
            captureBlock.Unit,
            captureBlock.UnitPrice,
            captureBlock.Total,
            AmountSource.NONE,
            extractionStatus,
            itemWarnings,
            captureBlock.Discipline ?? disc,
            kind: model.Kind == ItemKind.UNKNOWN ? ItemKind.IMPORTED_ROW : model.Kind,
            require: model.Require,
            unitFamily: model.UnitFamily,
            comparabilityClass: model.ComparabilityClass,
            sizeMinMm: model.SizeMinMm,
            sizeMaxMm: model.SizeMaxMm,
            diameterMm: model.DiameterMm,
            materialFamily: model.MaterialFamily,
            service: model.ServiceFamily,
            stationMin: model.StationMin,
            stationMax: model.StationMax,
            matchKey: ItemModelExtractor.BuildMatchKey(model),
            sourceRowType: extractionStatus,
            sourceConfidence: extractionConfidence,
            sourceReasonClass: extractionReasonClass,
            confidence: captureBlock.StructuredTotalAmbiguous ? "0.4" : null,
            sourceRowId: captureBlock.SourceRowId,
            lineageResolved: captureBlock.LineageResolved,
            missingLineageFields: captureBlock.MissingLineageFields,
            columnStructureRefs: captureBlock.ColumnStructureRefs,
            structureRegionStart: captureBlock.StructureRegionStart,
            structureRegionEnd: captureBlock.StructureRegionEnd,
            structureRegionRef: captureBlock.StructureRegionRef,
            structureRegionDecision: captureBlock.StructureRegionDecision,
            structureRegionEvidence: captureBlock.StructureRegionEvidence,
            structureRegionExcludesTotalRows: captureBlock.StructureRegionExcludesTotalRows,
            previewContractVersion: captureBlock.PreviewContractVersion,
            insertedBlankCount: captureBlock.InsertedBlankCount);
        // Rows whose total was read from text keep only their own warnings. Other rows get the
        // amount-source warnings that Guardrails infers from the occurrence, placed before them.
        var rowHasTextTotal = captureBlock.HasStructuredTotal || captureBlock.HasLineTotal;
        IReadOnlyList<string> warnings = rowHasTextTotal
            ? [.. captureBlock.ExtractionWarnings]
            : [.. Guardrails.InferAmountSource(occ), .. captureBlock.ExtractionWarnings];
        // Code is passed for both identity positions and ParentCode appears twice. An ambiguous
        // structured total overrides the taxonomy status reason.
        return new BoqItem(captureBlock.Code, captureBlock.Code, captureBlock.ParentCode, captureBlock.Description, captureBlock.Unit,
            captureBlock.Quantity ?? 0m,
            captureBlock.UnitPrice ?? 0m,
            amount, AmountSource.NONE, extractionStatus, warnings, [occ], captureBlock.Discipline ?? disc, captureBlock.ResolvedParentCode, captureBlock.HasOwnIdentity, captureBlock.ParentCode,
            ExtractionConfidence: extractionConfidence,
            reason: captureBlock.StructuredTotalAmbiguous ? BoqItemStatusReasonRules.StructuredTotalAmbiguous : captureBlock.TaxonomyStatusReason,
            frozenSource: captureBlock.FrozenSource);
    }
}
