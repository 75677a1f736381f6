/*
 * Recovers description and unit text for bill-of-quantities rows from merged cell ranges,
 * classifies each row, and splices a standalone size into the item just above it. The constructor
 * indexes merges under every column they cover and keeps only the rows that anchor a merge.
 * ResolveMergedCell searches that index and falls back to the anchor cell's value. Recover must be
 * called once per row in sheet order, because the _previous fields carry the last stored item from
 * one call to the next.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>Recovers merged section context that sparse spreadsheet readers may omit.</summary>
public sealed partial class BOQContextInheritanceEngine
{
    /// <summary>
    /// Holds only rows whose index is some merge's start row, keyed by row index. It is empty when
    /// the sheet has no merges.
    /// </summary>
    private readonly Dictionary<int, WorkbookRow> _rows;
    /// <summary>
    /// Each column maps to every merge covering it, sorted by StartRow, so a binary search can find
    /// the latest merge starting at or above a row.
    /// </summary>
    private readonly Dictionary<int, WorkbookMergedRange[]> _mergesByColumn;
    /// <summary>
    /// This is the last row stored as an item or spliced size variant. After any other row it is
    /// reset to 0 and the two strings below are emptied.
    /// </summary>
    private int _previousRow;
    private string _previousDescription = "";
    private string _previousUnit = "";

    public BOQContextInheritanceEngine(WorkbookSheetData sheet)
    {
        // Skip the full-sheet materialisation when no merge anchors a row.
        var anchors = (sheet.MergedRanges ?? [])
            .Select(range => range.StartRow).ToHashSet();
        _rows = anchors.Count == 0 ? [] : sheet.Rows
            .Where(row => anchors.Contains(row.RowIndex))
            .ToDictionary(row => row.RowIndex);
        // A merge spanning columns 2 to 4 is listed under columns 2, 3 and 4.
        _mergesByColumn = (sheet.MergedRanges ?? [])
            .SelectMany(range => Enumerable.Range(range.StartColumn, range.EndColumn - range.StartColumn + 1)
                .Select(column => (Column: column, Range: range)))
            .GroupBy(entry => entry.Column, entry => entry.Range)
            .ToDictionary(group => group.Key, group => group
                .OrderBy(range => range.StartRow).ToArray());
    }

    public BoqRecoveredContext Recover(
        WorkbookRow row,
        int descriptionColumn,
        int unitColumn,
        int quantityColumn)
    {
        List<string> references = new(2);
        var description = ResolveMergedCell(row, descriptionColumn, references).Trim();
        var described = references.Count;
        var unit = ResolveMergedCell(row, unitColumn, references).Trim();
        // A merge laid across the description and unit columns carries the description, not a unit.
        if (references.Count > described && references.Take(described).Contains(references[^1]))
        {
            unit = row.ValueAt(unitColumn).Trim();
        }
        var raw = row.ValueAt(descriptionColumn);
        // The note appears only when the merge supplied text the cell lacked. It lists every
        // reference collected, including any from the unit column.
        var note = description == raw.Trim() || description.Length == 0
            ? ""
            : "Merged description: " + string.Join(", ", references);
        var hasMeasurement = quantityColumn > 0 && !string.IsNullOrWhiteSpace(row.ValueAt(quantityColumn));
        var hasUnit = unit.Length > 0;
        var normalized = TextNormalizer.Normalize(description).Trim();
        // Totals and subtotals are tested first, so a measured "Total" row is still GrandTotal.
        BoqSourceRowKind kind = description.Length == 0
            ? BoqSourceRowKind.Unknown
            : TotalPattern().IsMatch(normalized)
                ? BoqSourceRowKind.GrandTotal
                : SubtotalPattern().IsMatch(normalized)
                    ? BoqSourceRowKind.Subtotal
                    : NotePattern().IsMatch(description)
                        ? BoqSourceRowKind.Note
                        : hasMeasurement || hasUnit
                            ? BoqSourceRowKind.ItemDescription
                            : BoqSourceRowKind.HeadingText;
        // Only a standalone size immediately after an item with the same unit
        // may take over that item's explicit size.
        if (kind == BoqSourceRowKind.ItemDescription &&
            SizeOnlyPattern().IsMatch(TextNormalizer.WesternizeDigits(description)))
        {
            kind = BoqSourceRowKind.SizeVariant;
            if (_previousRow + 1 == row.RowIndex && _previousDescription.Length > 0 &&
                string.Equals(UnitKey(unit), UnitKey(_previousUnit), StringComparison.Ordinal))
            {
                var western = TextNormalizer.WesternizeDigits(_previousDescription);
                var sizes = ExplicitSizePattern().Matches(western);
                if (sizes.Count == 1 && HasSubject(_previousDescription))
                {
                    // This swaps the one size in the previous description for this row's size:
                    // after "PVC pipe 50 mm", a row reading "75 mm" becomes "PVC pipe 75 mm", with
                    // westernized digits.
                    description = western[..sizes[0].Index] +
                        TextNormalizer.WesternizeDigits(description) +
                        western[(sizes[0].Index + sizes[0].Length)..];
                    note = $"Adjacent size variant: row {_previousRow}";
                }
            }
        }
        // A size variant that could not be spliced counts as a continuation. So does an
        // undescribed row that still has a quantity or unit.
        var continuation = kind == BoqSourceRowKind.Unknown && (hasMeasurement || hasUnit) ||
                           kind == BoqSourceRowKind.SizeVariant &&
                           !note.StartsWith("Adjacent size variant", StringComparison.Ordinal);
        // A spliced variant is stored too, so a following "100 mm" row chains on to "PVC pipe 75
        // mm".
        if (kind is BoqSourceRowKind.ItemDescription or BoqSourceRowKind.SizeVariant && !continuation)
        {
            _previousDescription = description;
            _previousUnit = unit;
            _previousRow = row.RowIndex;
        }
        else
        {
            _previousDescription = "";
            _previousUnit = "";
            _previousRow = 0;
        }
        return new BoqRecoveredContext(
            description,
            unit,
            kind,
            note,
            [.. references.Distinct()],
            continuation);
    }

    private string ResolveMergedCell(WorkbookRow row, int column, List<string> references)
    {
        if (column <= 0)
        {
            return "";
        }
        var value = row.ValueAt(column);
        if (!_mergesByColumn.TryGetValue(column, out var candidates))
        {
            return value;
        }
        var lower = 0;
        var upper = candidates.Length - 1;
        var match = -1;
        while (lower <= upper)
        {
            // This finds the last candidate whose StartRow is at or before this row. Only that
            // merge is checked for containment below.
            var middle = lower + (upper - lower) / 2;
            if (candidates[middle].StartRow <= row.RowIndex)
            {
                match = middle;
                lower = middle + 1;
            }
            else
            {
                upper = middle - 1;
            }
        }
        if (match < 0 || candidates[match].EndRow < row.RowIndex)
        {
            return value;
        }
        var merge = candidates[match];
        // The reference is recorded even when the cell holds its own text.
        references.Add(merge.Reference);
        if (value.Length > 0)
        {
            return value;
        }
        // An empty cell inside the merge takes the value of the merge's top-left cell.
        return _rows.TryGetValue(merge.StartRow, out var anchor)
            ? anchor.ValueAt(merge.StartColumn)
            : "";
    }

    /// <summary>
    /// With sizes removed, the text must still contain a letter and not be a bare size, so "50 mm"
    /// alone has no subject.
    /// </summary>
    private static bool HasSubject(string value)
    {
        var subject = ExplicitSizePattern().Replace(TextNormalizer.WesternizeDigits(value), "").Trim();
        return subject.Any(char.IsLetter) && !SizeOnlyPattern().IsMatch(subject);
    }

    private static string UnitKey(string value) =>
        TextNormalizer.Normalize(value).Replace(" ", "", StringComparison.Ordinal).Trim('.');

    /// <summary>
    /// Each pattern has a 100 ms timeout. The whitespace-or-end check keeps "totally" from
    /// matching.
    /// </summary>
    [GeneratedRegex(@"^(?:grand\s+total|total|اجمالي|الإجمالي|المجموع)(?:\s|$)", RegexOptions.IgnoreCase, 100)]
    private static partial Regex TotalPattern();

    [GeneratedRegex(@"^(?:sub\s*total|carried\s+forward|brought\s+forward)(?:\s|$)", RegexOptions.IgnoreCase, 100)]
    private static partial Regex SubtotalPattern();

    [GeneratedRegex(@"^(?:note|notes|ملاحظة|ملاحظات)\s*[:：]", RegexOptions.IgnoreCase, 100)]
    private static partial Regex NotePattern();

    /// <summary>
    /// The whole text must be one size: DN, NB or OD with a number, or a number with mm, inch, in
    /// or a quote mark.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:(?:DN|NB|OD)\s*\d+(?:\.\d+)?|\d+(?:\.\d+)?\s*(?:mm|مم|inch|in|\x22))\s*$", RegexOptions.IgnoreCase, 100)]
    private static partial Regex SizeOnlyPattern();

    [GeneratedRegex(@"(?:\b(?:DN|NB|OD)\s*\d+(?:\.\d+)?\b|\b\d+(?:\.\d+)?\s*(?:mm\b|مم|inch\b|in\b|\x22))", RegexOptions.IgnoreCase, 100)]
    private static partial Regex ExplicitSizePattern();
}
