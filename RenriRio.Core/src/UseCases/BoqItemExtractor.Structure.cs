/*
 * Classifies every non-empty row of each sheet into a source row with a status and reason, builds
 * capture blocks from the rows that stay ambiguous, and returns the workbook with absorbed rows
 * filtered out. Per sheet, a first pass marks headers, titles above the header, section captions,
 * totals, notes and repeated headers; the rest stay AMBIGUOUS_CANDIDATE. A second pass seeds one
 * block per unclaimed candidate and may join neighbours into it: a measured caption with the
 * numbered row below, description fragments above a payable row, and following inclusion clauses.
 * A third pass relabels unpriced prose that leads into payable rows and drops its blocks. The
 * shared `claimed` and `retained` collections decide which rows the captured sheet keeps.
 */
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

public sealed partial class BoqItemExtractor
{
    /// <summary>
    /// headers must hold an entry for every sheet name or the indexer throws, though the entry may
    /// be null, which turns off every map-based rule. The captions dictionary throws if two
    /// authoritative sections of one sheet start on the same row.
    /// </summary>
    private static StructuralCapture CaptureStructure(WorkbookData workbook, ScannedBoqCandidate candidate, IReadOnlyList<BoqSectionRange> sections, IReadOnlyDictionary<string, HeaderMap> headers, CancellationToken token)
    {
        using var timing = PipelineTiming.Measure("Structural capture");
        // Upper-casing the path gives one group id for paths that differ only in letter case.
        var fileGroup = BoqCompleteCaptureAudit.Id([candidate.File.FullPath.ToUpperInvariant()]);
        var sourceRows = new List<CapturedSourceRow>();
        var blocks = new List<CaptureBlock>();
        var captured = new List<WorkbookSheetData>();
        foreach (var sheet in workbook.Sheets)
        {
            token.ThrowIfCancellationRequested();
            // sourceRows is shared across sheets; sheetStart marks where this sheet's entries
            // begin so later lookups can be restricted to them while keeping workbook-wide
            // positions.
            var sheetStart = sourceRows.Count;
            var map = headers[sheet.Name];
            var captions = sections.Where(s => s.Sheet == sheet.Name && s.IsAuthoritative)
                .ToDictionary(s => s.StartRow, s => s.Heading);
            var sheetId = BoqCompleteCaptureAudit.Id([fileGroup, sheet.Name]);
            var ordered = OrderedRows(sheet.Rows);
            var retained = new Dictionary<int, WorkbookRow>();
            var claimed = new HashSet<int>();
            var sourceOrdinal = -1;
            foreach (var row in ordered)
            {
                sourceOrdinal++;
                // Checkpoints on ordinals 0, 256, 512 and so on, since (n & 255) is zero only on
                // multiples of 256.
                if ((sourceOrdinal & 255) == 0) OperationExecution.Checkpoint(token);
                // Rows with no value or formula get no source row, so the later passes find no
                // seed for them and skip them.
                if (!row.Cells.Values.Any(c => !string.IsNullOrWhiteSpace(c.Value) || !string.IsNullOrWhiteSpace(c.Formula))) continue;
                var rowId = RowId(row.RowIndex);
                var text = CellsText(row).Trim();
                // Every row starts ambiguous; the checks below are tried in order and the first
                // that matches sets the status.
                var status = SourceCaptureStatus.AMBIGUOUS_CANDIDATE;
                var reason = "Cannot prove source block is a non-item.";
                // A row at or above the header row counts as a column header when any cell equals
                // one of the description, unit or quantity header words, ignoring case.
                if (map is not null && row.RowIndex <= map.RowIndex && row.Cells.Values.Any(c => DescriptionHeaders.Concat(UnitHeaders).Concat(QuantityHeaders).Any(h => string.Equals(c.Value.Trim(), h, StringComparison.OrdinalIgnoreCase))))
                { status = SourceCaptureStatus.NON_ITEM; reason = "Detected table column header."; }
                // Blocks on or above the header row are dropped below, so a title line there is
                // explained here rather than left a candidate no block owns.
                else if (map is not null && row.RowIndex <= map.RowIndex)
                { status = SourceCaptureStatus.NON_ITEM; reason = "Title line on or above the table header; no item is read there."; }
                else if (map is not null && row.RowIndex > map.RowIndex && captions.TryGetValue(row.RowIndex, out var caption) && string.Equals(text, caption, StringComparison.Ordinal) && !HasMappedValue(row, map.UnitColumn) && !HasMappedValue(row, map.ItemNumberColumn))
                { status = SourceCaptureStatus.SECTION_HEADER; reason = "Explicit source section boundary; no payable unit or item number."; }
                else if (map is null || (!HasMappedValue(row, map.ItemNumberColumn) && !HasMappedValue(row, map.UnitColumn)))
                {
                    // Only reached when there is no map, or the row has neither item number nor
                    // unit.
                    var normaliz = TextNormalizer.Normalize(text).Trim();
                    // Matches a whole label such as "Total", "Sub Total:" or "Grand total" and the
                    // Arabic total words; the subtotal test reads the raw text, so every match not
                    // starting with "sub" becomes GRAND_TOTAL.
                    if (Regex.IsMatch(normaliz, @"^(?:(?:grand|sub)\s*)?total\s*[:：]?$|^(?:الإجمالي|الاجمالي|المجموع)\s*[:：]?$", RegexOptions.IgnoreCase))
                    { status = text.StartsWith("sub", StringComparison.OrdinalIgnoreCase) ? SourceCaptureStatus.SUBTOTAL : SourceCaptureStatus.GRAND_TOTAL; reason = "Exact total label; source retained."; }
                    else if ((map is null || (!HasMappedValue(row, map.UnitColumn) && !HasMappedValue(row, map.RateColumn) && !HasMappedValue(row, map.AmountColumn) && !HasMappedValue(row, map.ItemNumberColumn))) && Regex.IsMatch(text, @"^(?:notes?|ملاحظات|ملاحظة)\s*[:：]", RegexOptions.IgnoreCase))
                    { status = SourceCaptureStatus.NOTE; reason = "Explicit note marker without payable fields."; }
                }
                // Runs after the chain above, so a repeated header overrides any status already
                // chosen, including totals and notes.
                if (map is not null && IsRepeatedMappedHeader(
                        sheet,
                        row,
                        map))
                {
                    status = SourceCaptureStatus.NON_ITEM;
                    reason = "Repeated mapped column header; original merged references preserved.";
                }
                // Paged sources get a PagedCells view located by ordinal and cell count; otherwise
                // the cells are stored sorted by column index.
                sourceRows.Add(new(rowId, rowId, sheetId, sheet.Name, row.RowIndex, status, reason, ordered is IPagedWorkbookRows ? new PagedCells(ordered, sourceOrdinal, row.Cells.Count) :
                    [.. row.Cells.Values.OrderBy(c=>c.ColumnIndex)], row.IsHidden, sheet.IsVisible));
            }
            // Keyed by row index; ToDictionary throws if two ordered rows share an index.
            var sourceRowsByNumber=sourceRows.Skip(sheetStart).ToDictionary(r=>r.Row);
            // Maps each source row id to its absolute index in sourceRows so the third pass can
            // replace an entry in place.
            var startsBySource=sourceRows.Skip(sheetStart).Select((r,i)=>(r.SourceRowId,i:sheetStart+i)).ToDictionary(r=>r.SourceRowId,r=>r.i);
            for (var rowOrdinal = 0; rowOrdinal < ordered.Count; rowOrdinal++)
            {
                if ((rowOrdinal & 255) == 0) OperationExecution.Checkpoint(token);
                var row = ordered[rowOrdinal];
                // Only unclaimed ambiguous candidates seed a block; rows joined into an earlier
                // block are skipped.
                if (!sourceRowsByNumber.TryGetValue(row.RowIndex, out var seed) || seed.Status != SourceCaptureStatus.AMBIGUOUS_CANDIDATE || claimed.Contains(row.RowIndex)) continue;
                var description = CellsText(row);
                var ids = new List<string> { seed.SourceRowId };
                var item = map is null ? "" : row.ValueAt(map.ItemNumberColumn);
                var unit = map is null ? "" : row.ValueAt(map.UnitColumn);
                // anchor is never reassigned here, so every block is keyed on its seed row.
                var anchor = row;
                var reason = "Unresolved structural source candidate retained before classification.";
                // Applies to a row below the header with no item number that the measured-caption
                // test accepts, when another row follows.
                if (map is not null && row.RowIndex > map.RowIndex && rowOrdinal + 1 < ordered.Count &&
                    string.IsNullOrWhiteSpace(item) && IsMeasuredCaption(row, map))
                {
                    var detail = ordered[rowOrdinal + 1];
                    // The next row must be physically adjacent (index + 1), unclaimed, still
                    // ambiguous, not inside one merged range spanning both rows, and an unmeasured
                    // specification compatible with the caption.
                    if (detail.RowIndex == row.RowIndex + 1 && !claimed.Contains(detail.RowIndex) &&
                        sourceRowsByNumber.TryGetValue(detail.RowIndex, out var detailSource) &&
                        detailSource.Status == SourceCaptureStatus.AMBIGUOUS_CANDIDATE &&
                        !(sheet.MergedRanges ?? []).Any(m => m.StartRow <= row.RowIndex && m.EndRow >= detail.RowIndex) &&
                        IsUnmeasuredSpecification(detail, map) &&
                        IsCompatibleMeasuredSpecification(row, detail, map))
                    {
                        // For example a caption on row 20 and "In rock" on row 21 carrying item
                        // "1.2" give description "caption\nIn rock", item "1.2" and ids for rows
                        // 20 and 21.
                        description = CellsText(row).TrimEnd() + "\n" + CellsText(detail).Trim();
                        item = detail.ValueAt(map.ItemNumberColumn);
                        ids.Add(sourceRowsByNumber[detail.RowIndex].SourceRowId);
                        claimed.Add(detail.RowIndex);
                        // Only the description and item cells are replaced, with no formula; unit,
                        // quantity, rate and amount stay as on the caption row.
                        var mergedCells=row.Cells.ToDictionary(c=>c.Key,c=>c.Value);
                        mergedCells[map.DescriptionColumn]=new(map.DescriptionColumn,row.Cells.GetValueOrDefault(map.DescriptionColumn)?.Reference??"",description,null);
                        mergedCells[map.ItemNumberColumn]=new(map.ItemNumberColumn,row.Cells.GetValueOrDefault(map.ItemNumberColumn)?.Reference??"",item,null);
                        retained[row.RowIndex] = row with { Cells = mergedCells };
                        reason = "Measured caption and adjacent numbered specification reconstructed; original payable row and raw cells retained.";
                    }
                }
                // Backward scan: a payable row with no description looks up to 8 contiguous
                // earlier rows for text, stopping at a gap, a claimed row, a quantity, a non-candidate
                // status, or a row with neither text nor unit.
                if (map is not null && row.RowIndex > map.RowIndex && HasPayableShape(row))
                {
                    reason = "Payable column evidence, independent of item vocabulary and discipline.";
                    // Fragments are only sought when the payable row has no text of its own and is
                    // not the first row.
                    if (string.IsNullOrWhiteSpace(description) && rowOrdinal>0)
                    {
                        var fragments = new List<WorkbookRow>();
                        // Looks at most 8 rows back: ordinals rowOrdinal - 1 down to rowOrdinal -
                        // 8, clamped at 0.
                        for (var fragmentOrdinal = rowOrdinal - 1; fragmentOrdinal >= Math.Max(0, rowOrdinal - 8); fragmentOrdinal--)
                        {
                            var candidateFragment = ordered[fragmentOrdinal];
                            if (candidateFragment.RowIndex != ordered[fragmentOrdinal + 1].RowIndex - 1 || claimed.Contains(candidateFragment.RowIndex) || HasMappedValue(candidateFragment, map.QuantityColumn) ||
                                !sourceRowsByNumber.TryGetValue(candidateFragment.RowIndex, out var fragmentSource) ||
                                fragmentSource.Status != SourceCaptureStatus.AMBIGUOUS_CANDIDATE || (string.IsNullOrWhiteSpace(CellsText(candidateFragment)) && !HasMappedValue(candidateFragment, map.UnitColumn))) break;
                            // Inserting at the front keeps fragments in top-to-bottom order.
                            fragments.Insert(0, candidateFragment);
                            // The walk only merges when it reaches a row with an item number; if
                            // none appears within 8 rows nothing is joined. E.g. row 30 "2.1
                            // Supply pipe", row 31 "DN100", row 32 with unit m and quantity 12
                            // give description "Supply pipe\nDN100", item "2.1" and ids for rows
                            // 30 to 32.
                            if (HasMappedValue(candidateFragment, map.ItemNumberColumn))
                            {
                                var units = fragments.Select(fragment => fragment.ValueAt(map.UnitColumn)).Append(unit).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                                // Fragments and the payable row naming different units (ignoring
                                // case) abandon the join.
                                if (units.Length > 1) break;
                                description = string.Join("\n", fragments.Select(CellsText).Where(t => !string.IsNullOrWhiteSpace(t)));
                                item = candidateFragment.ValueAt(map.ItemNumberColumn);
                                unit = units.FirstOrDefault() ?? unit;
                                ids.InsertRange(0, fragments.Select(fragment => RowId(fragment.RowIndex)));
                                foreach (var fragment in fragments) claimed.Add(fragment.RowIndex);
                                // Fragments come earlier in order, so they already seeded blocks
                                // of their own; those blocks are removed now that the rows are
                                // claimed.
                                blocks.RemoveAll(b => b.SheetId == sheetId && fragments.Any(fragment => fragment.RowIndex == b.RowIndex));
                                var mergedCells=row.Cells.ToDictionary(cell=>cell.Key,cell=>cell.Value);
                                mergedCells[map.DescriptionColumn]=new(map.DescriptionColumn,row.Cells.GetValueOrDefault(map.DescriptionColumn)?.Reference??"",description,null);
                                mergedCells[map.ItemNumberColumn]=new(map.ItemNumberColumn,row.Cells.GetValueOrDefault(map.ItemNumberColumn)?.Reference??"",item,null);
                                // The unit cell is written only when a unit column is mapped.
                                if(map.UnitColumn>0) mergedCells[map.UnitColumn]=new(map.UnitColumn,row.Cells.GetValueOrDefault(map.UnitColumn)?.Reference??"",unit,null);
                                retained[row.RowIndex]=row with{Cells=mergedCells};
                                reason="Explicit numbered multiline item reconstructed; quantity remains at original payable row.";
                                break;
                            }
                        }
                    }
                }
                // Preserve explicit document text that starts on a following source row,
                // but do not let prose swallow later independently payable BoQ lines.
                if (map is not null && HasPayableShape(row) &&
                    description.Trim().Length > 0 && ids.Count == 1)
                {
                    // Examines at most 8 following rows: ordinals rowOrdinal + 1 to rowOrdinal +
                    // 8.
                    for (var next = rowOrdinal + 1;
                         next < Math.Min(ordered.Count, rowOrdinal + 9);
                         next++)
                    {
                        var detail = ordered[next];
                        // Stops at a gap in row numbers, a claimed or non-ambiguous row, or any
                        // mapped item, unit, quantity, rate or amount value.
                        if (detail.RowIndex != ordered[next - 1].RowIndex + 1 ||
                            claimed.Contains(detail.RowIndex) || !sourceRowsByNumber.TryGetValue(detail.RowIndex, out var extra) ||
                            extra.Status != SourceCaptureStatus.AMBIGUOUS_CANDIDATE ||
                            new[] { map.ItemNumberColumn, map.UnitColumn, map.QuantityColumn, map.RateColumn, map.AmountColumn }
                                .Any(c => c > 0 && HasMappedValue(detail, c)))
                            break;
                        // Stops at any merged range that covers the row.
                        if ((sheet.MergedRanges ?? []).Any(m =>
                                m.StartRow <= detail.RowIndex && m.EndRow >= detail.RowIndex))
                            break;
                        var extraText = CellsText(detail).Trim();
                        // Only lines starting with "including", "complete with", "inclusive of" or
                        // the Arabic equivalents are joined; the 100 ms limit makes a slow match
                        // throw RegexMatchTimeoutException.
                        if (!Regex.IsMatch(extraText,
                                @"^(?:including\b|complete with\b|inclusive of\b|شامل(?:ة|ه)?\s|بما في ذلك\s)",
                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                                TimeSpan.FromMilliseconds(100))) break;
                        description = description.TrimEnd() + "\n" + extraText;
                        ids.Add(sourceRowsByNumber[detail.RowIndex].SourceRowId);
                        claimed.Add(detail.RowIndex);
                    }
                    // The payable row is rewritten only when at least one clause was joined; only
                    // its description cell changes.
                    if (ids.Count > 1)
                    {
                        var cells = row.Cells.ToDictionary(c => c.Key, c => c.Value);
                        cells[map.DescriptionColumn] = new(map.DescriptionColumn, row.Cells.GetValueOrDefault(map.DescriptionColumn)?.Reference ?? "", description, null);
                        retained[row.RowIndex] = row with { Cells = cells };
                        reason = "Explicit unmeasured inclusion clauses joined to preceding payable item; original cells and quantity retained.";
                    }
                }
                // Null when there is no map or the quantity cell does not parse.
                decimal? quantity = map is not null && TryParseQuantity(row.ValueAt(map.QuantityColumn), out var qty) ? qty : null;
                // When paged, the block refers to the row by ordinal in the paged source;
                // otherwise it holds the row object.
                blocks.Add(new(sheet.Name, sheetId, sourceRowsByNumber[anchor.RowIndex].SourceRowId,
                    ordered is IPagedWorkbookRows && ReferenceEquals(anchor, row) ? new(ordered, rowOrdinal, null) : new(null,0,anchor),
                    anchor.RowIndex, map?.DescriptionColumn ?? 0, item, description,
                    unit, quantity, ids, reason));
            }
            // Drops blocks at or above the header row; with no map the limit is 0.
            blocks.RemoveAll(b => b.SheetId == sheetId && b.RowIndex <= (map?.RowIndex ?? 0));
            // Initially captured ambiguous prose that already has a following payable row is SOURCE BINDING,
            // not unresolved meaning. Children stay beside their parent instead of swamping the queue.
            if (map is not null) {
                // The tracker is fed only the rows that qualify below, in sheet order, so each
                // role depends on those observed before it.
                var tracker = new BoqHierarchyTracker(sheet, map.DescriptionColumn, map.QuantityColumn, map.UnitColumn, 0);
                var parentRows = new HashSet<int>();
                // A qualifying row is an unclaimed ambiguous candidate below the header with text
                // but no payable shape or item number, followed within the next 4 rows by a
                // payable one. It stays ambiguous when all of these hold: under 100 characters, no
                // item number in those rows, no letters or some lowercase letter, no following
                // guidance, and no merged range over the description column starting in the next 3
                // rows. Otherwise the tracker role gives GENERAL_DESCRIPTION, SECTION_HEADER or
                // ANNOTATION, written back at its workbook-wide position.
                for(var ordinal=0;ordinal<ordered.Count;ordinal++){var row=ordered[ordinal]; if(sourceRowsByNumber.TryGetValue(row.RowIndex,out var old)&&old.Status==SourceCaptureStatus.AMBIGUOUS_CANDIDATE&&!claimed.Contains(row.RowIndex)&&row.RowIndex>map.RowIndex&&!HasPayableShape(row)&&!HasMappedValue(row,map.ItemNumberColumn)){var text=CellsText(row).Trim(); if(text.Length==0)continue; var following=Enumerable.Range(ordinal+1,Math.Min(4,ordered.Count-ordinal-1)).Select(visible=>ordered[visible]).ToArray(); if(!following.Any(HasPayableShape))continue; if(text.Length<100&&!following.Any(v=>HasMappedValue(v,map.ItemNumberColumn))&&(!text.Any(char.IsLetter)||!text.Where(char.IsLetter).All(c=>!char.IsLower(c)))&&!following.Any(v=>LooksLikeGuidance(TextNormalizer.Normalize(CellsText(v))))&&!(sheet.MergedRanges ?? []).Any(m=>m.StartRow>row.RowIndex&&m.StartRow<=row.RowIndex+3&&m.StartColumn<=map.DescriptionColumn&&m.EndColumn>=map.DescriptionColumn))continue; var role=tracker.Observe(row,text); var status=role is StructuralBoqRole.MajorBranch or StructuralBoqRole.Child ? SourceCaptureStatus.GENERAL_DESCRIPTION : role==StructuralBoqRole.Subsection?SourceCaptureStatus.SECTION_HEADER:SourceCaptureStatus.ANNOTATION; var parent=old with{Status=status,Reason="Unpriced structural parent with following payable child rows; source context retained."}; sourceRows[startsBySource[old.SourceRowId]]=parent; parentRows.Add(row.RowIndex);}}
                // Relabelled parents lose their blocks so they do not enter the block queue.
                blocks.RemoveAll(b=>b.SheetId==sheetId&&parentRows.Contains(b.RowIndex));
            }
            // Untouched sheets keep the ordered rows as they are. map! holds because only
            // map-guarded branches fill claimed and retained; otherwise SelectRows keeps unclaimed
            // rows or those RetainRow anchors and is given the rewritten rows.
            captured.Add(sheet with { Rows = claimed.Count == 0 && retained.Count == 0 ? ordered : SelectRows(ordered, r => !claimed.Contains(r.RowIndex) || RetainRow(r, map!, sections, sheet.Name), retained) });

            // Source row ids are unique across the workbook because they hash the sheet id.
            string RowId(int rowIndex) => BoqCompleteCaptureAudit.Id(sheetId, rowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The row's text in column order, without the mapped item number and payable columns
            // (unit, quantity, rate, amount); with no map every cell counts.
            string CellsText(WorkbookRow candidateRow) => string.Join(" ", candidateRow.Cells.Values
                .Where(c => map is null || !new[] { map.ItemNumberColumn, map.UnitColumn, map.QuantityColumn, map.RateColumn, map.AmountColumn }.Contains(c.ColumnIndex))
                .OrderBy(c => c.ColumnIndex).Select(c => c.Value.Trim()).Where(v => v.Length > 0));
            // Payable evidence: a non-zero quantity, or a unit together with a quantity, rate or
            // amount cell.
            bool HasPayableShape(WorkbookRow candidateRow) => map is not null &&
                ((TryParseQuantity(candidateRow.ValueAt(map.QuantityColumn), out var payableQuantity) && payableQuantity != 0) ||
                 (HasMappedValue(candidateRow, map.UnitColumn) && (HasMappedValue(candidateRow, map.QuantityColumn) || HasMappedValue(candidateRow, map.RateColumn) || HasMappedValue(candidateRow, map.AmountColumn))));
        }
        // The source rows and blocks span all sheets, in sheet order.
        return new(workbook with { Sheets = captured }, fileGroup, sourceRows, blocks);
    }

    /// <summary>A mapped column counts as filled when its cell holds a value or a formula.</summary>
    private static bool HasMappedValue(WorkbookRow row, int column) => column > 0 && row.Cells.TryGetValue(column, out var cell)
        && (!string.IsNullOrWhiteSpace(cell.Value) || !string.IsNullOrWhiteSpace(cell.Formula));

    /// <summary>
    /// Normalized text that reads as guidance rather than a heading: inclusion clauses, notes,
    /// references to drawings or specifications, and obligations on the contractor.
    /// </summary>
    private static bool LooksLikeGuidance(string normalized) => Regex.IsMatch(normalized,
        @"^\s*(?:including|complete with|inclusive of|notes?|refer|as per|as shown|as specified|in accordance)\b|\b(?:shall|should|must|contractor)\b|^\s*(?:شامل|ملاحظ|حسب|طبقا|وفقا|بما في ذلك)|يجب|المقاول",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// A row absorbed into another block is still kept when it is at or above the header row or
    /// opens an authoritative section, so the section map stays anchored on it.
    /// </summary>
    private static bool RetainRow(WorkbookRow row, HeaderMap map, IReadOnlyList<BoqSectionRange> sections, string sheet) =>
        row.RowIndex <= map.RowIndex || sections.Any(s => s.Sheet == sheet && s.IsAuthoritative && s.StartRow == row.RowIndex);
}
