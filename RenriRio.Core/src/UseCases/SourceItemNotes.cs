/*
 * Gathers note text from each worksheet row and attaches it to the items that came from that
 * workbook. Notes come from cells in note-labelled columns (English or Arabic headers) and from
 * cell comments, and a note cell merged down over several rows also counts for the rows below its
 * start. Each item occurrence then gets the notes of its own row, plus those of an earlier parent
 * row or enclosing section row. Capture rewrites items' occurrences in place, and Texts reads back
 * the distinct note text.
 */
using RenriRio.Core.Domain;
using System.IO;

namespace RenriRio.Core.UseCases;

public static class SourceItemNotes
{
    /// <summary>
    /// Header text is matched ignoring case, after trimming and dropping trailing colons.
    /// </summary>
    static readonly HashSet<string> Headers = new(
        new[] { "note", "notes", "remark", "remarks", "comment", "comments", "ملاحظات", "الملاحظات", "ملاحظة" },
        StringComparer.OrdinalIgnoreCase);

    public static void Capture(
        WorkbookData workbook,
        IEnumerable<BoqItem> items)
    {
        var notes = new Dictionary<(string Sheet, int Row), IReadOnlyList<SourceItemNote>>();
        foreach (var sheet in workbook.Sheets)
        {
            var columns = new HashSet<int>();
            // Keeps only merges spanning more than one row, keyed by their top-left cell.
            var mergedStarts = (sheet.MergedRanges ?? Array.Empty<WorkbookMergedRange>())
                .Where(range => range.EndRow > range.StartRow)
                .Select(range => (range.StartRow, range.StartColumn))
                .ToHashSet();
            var mergedCells = new Dictionary<(int Row, int Column), WorkbookCell>();
            // This catches a repeated row index only when it directly follows the previous one.
            int? seenRow = null;
            foreach (var row in BoqItemExtractor.OrderedRows(sheet.Rows))
            {
                // Fail visibly on duplicate row coordinates rather than build notes
                // from a dictionary that would shadow one source row with another.
                if (seenRow == row.RowIndex)
                    throw new InvalidDataException("Duplicate source worksheet row address.");
                seenRow = row.RowIndex;

                // Stores the top-left cell of each multi-row merge so that rows further down the
                // range can reuse its value.
                if (mergedStarts.Count > 0)
                    foreach (var cell in row.Cells.Values)
                        if (mergedStarts.Contains((row.RowIndex, cell.ColumnIndex)))
                            mergedCells.Add((row.RowIndex, cell.ColumnIndex), cell);

                // A row holding a description or quantity label counts as a header row. It
                // replaces the note columns, which then apply to the rows after it until the next
                // header row.
                if (row.Cells.Values.Any(cell =>
                    cell.Value.Trim().ToLowerInvariant() is "description" or "item description" or "quantity" or "qty" or "الوصف" or "البيان" or "الكمية"))
                {
                    columns.Clear();
                    foreach (var cell in row.Cells.Values)
                        if (Headers.Contains(cell.Value.Trim().TrimEnd(':')))
                            columns.Add(cell.ColumnIndex);
                }

                var cells = row.Cells.Values.ToList();
                // For a note merged over rows 5 to 7, rows 6 and 7 also receive the cell from row
                // 5, including its reference.
                foreach (var range in sheet.MergedRanges ?? Array.Empty<WorkbookMergedRange>())
                {
                    if (range.StartRow < row.RowIndex
                        && range.EndRow >= row.RowIndex
                        && columns.Contains(range.StartColumn)
                        && mergedCells.TryGetValue((range.StartRow, range.StartColumn), out var merged))
                    {
                        cells.Add(merged);
                    }
                }

                // The header label cell itself is skipped. Distinct uses record equality, so a
                // note repeated with the same text, reference and kind is kept once.
                var rowNotes = cells
                    .Where(cell => columns.Contains(cell.ColumnIndex)
                        && !string.IsNullOrWhiteSpace(cell.Value)
                        && !Headers.Contains(cell.Value.Trim().TrimEnd(':')))
                    .Select(cell => new SourceItemNote(cell.Value, cell.Reference, "Explicit note column"))
                    .Concat(cells.Where(cell => !string.IsNullOrWhiteSpace(cell.Comment))
                        .Select(cell => new SourceItemNote(cell.Comment!, cell.Reference, "Source cell comment")))
                    .Distinct()
                    .ToArray();
                if (rowNotes.Length > 0) notes[(sheet.Name, row.RowIndex)] = rowNotes;
            }
        }
        // When no row has notes, items are left untouched.
        if (notes.Count == 0) return;
        foreach (var item in items)
            item.SourceOccurrences = item.SourceOccurrences.Select(source =>
            {
                // Occurrences from other source files are returned unchanged.
                if (!string.Equals(source.SourceFile, workbook.SourcePath, StringComparison.OrdinalIgnoreCase))
                    return source;
                var merged = new List<SourceItemNote>();
                if (notes.TryGetValue((source.SourceSheet, source.SourceRow), out var exact))
                    merged.AddRange(exact);

                var parentRows = new HashSet<int>();
                // A parent row counts only if it lies before the item row. The set keeps a row
                // that is both parent and section start from being added twice. For example, an
                // item on row 12 with parent row 10 and section 8 to 20 gains the notes of rows 10
                // and 8.
                if (source.ParentSourceRow is > 0 and var directParent && directParent < source.SourceRow)
                    parentRows.Add(directParent);
                if (source.SourceSectionStartRow is > 0 and var sectionParent
                    && sectionParent < source.SourceRow
                    && source.SourceSectionEndRow >= source.SourceRow)
                {
                    parentRows.Add(sectionParent);
                }
                foreach (var parent in parentRows)
                    if (notes.TryGetValue((source.SourceSheet, parent), out var parentNotes))
                        merged.AddRange(parentNotes.Select(note => note with
                        {
                            Kind = $"{note.Kind} · Explicit parent scope row {parent}"
                        }));

                return merged.Count == 0
                    ? source
                    : source with { SourceNotes = merged.Distinct().ToArray() };
            }).ToList();
    }

    /// <summary>
    /// Missing note lists count as empty, and duplicate text is removed with an ordinal comparison.
    /// </summary>
    public static string[] Texts(BoqItem item) => item.SourceOccurrences
        .SelectMany(source => source.SourceNotes ?? Array.Empty<SourceItemNote>())
        .Select(note => note.Text)
        .Distinct(StringComparer.Ordinal)
        .ToArray();
}
