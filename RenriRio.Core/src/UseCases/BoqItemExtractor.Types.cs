/*
 * Nested helper types for the extractor: a column map for a detected header row, an anchor that
 * points to a row inline or by position, and two read-only list views that read lazily from an
 * existing row source.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed partial class BoqItemExtractor
{
    private sealed partial record StructuralCapture;

    private sealed class HeaderMap(int rowIndex)
    {
        public int RowIndex { get; } = rowIndex;
        public int DescriptionColumn { get; set; }
        public int ItemNameColumn { get; set; }
        public bool DescriptionFirst { get; set; }
        public int UnitColumn { get; set; }
        public HashSet<int> UnitColumns { get; } = [];
        /// <summary>
        /// When there are two or more unit columns and the chosen one is blank on this row, it
        /// moves to the lowest filled unit column, but only if every filled one normalizes to the
        /// same unit. For example, with UnitColumns {4,6}, column 4 blank and column 6 "m2", it
        /// returns a copy with UnitColumn 6.
        /// </summary>
        public HeaderMap WithAvailableUnit(WorkbookRow row)
        {
            if (UnitColumns.Count < 2 || !string.IsNullOrWhiteSpace(row.ValueAt(UnitColumn))) return this;
            var present = UnitColumns.Where(c => !string.IsNullOrWhiteSpace(row.ValueAt(c))).ToArray();
            if (present.Length == 0 || present.Select(c => NormalizeUnit(row.ValueAt(c))).Distinct(StringComparer.Ordinal).Count() != 1) return this;
            // The clone is shallow, so the copy shares the UnitColumns set and the original map
            // stays unchanged for later rows.
            var copy = (HeaderMap)MemberwiseClone(); copy.UnitColumn = present.Min(); return copy;
        }
        public int QuantityColumn { get; set; }
        public bool AmbiguousQuantity { get; set; }
        public int RateColumn { get; set; }
        public int AmountColumn { get; set; }
        public int ItemNumberColumn { get; set; }
        public int WorkStageColumn { get; set; }
        public int Score { get; set; }
    }

    private readonly record struct CaptureAnchor(IReadOnlyList<WorkbookRow> Rows, int Position, WorkbookRow? Inline)
    {
        public IReadOnlyList<WorkbookRow> Rows { get; init; } = Rows;
        public int Position { get; init; } = Position;
        public WorkbookRow? Inline { get; init; } = Inline;
        /// <summary>
        /// A non-null Inline row takes precedence over Rows[Position].
        /// </summary>
        public WorkbookRow Value => Inline ?? Rows[Position];
    }

    private sealed class PagedCells(IReadOnlyList<WorkbookRow> rows, int position, int count) : IReadOnlyList<WorkbookCell>
    {
        public int Count => count;
        /// <summary>
        /// Each index access sorts the row's cells again. Count comes from the constructor, not
        /// from the number of cells.
        /// </summary>
        public WorkbookCell this[int index] => Ordered().ElementAt(index);
        private IOrderedEnumerable<WorkbookCell> Ordered() => rows[position].Cells.Values.OrderBy(cell => cell.ColumnIndex);
        public IEnumerator<WorkbookCell> GetEnumerator() => Ordered().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    private sealed class SelectedRows(IPagedWorkbookRows source, int[] positions, IReadOnlyDictionary<int, WorkbookRow>? replacements) : IPagedWorkbookRows
    {
        public int Count => positions.Length;
        public bool IsInRowOrder => source.IsInRowOrder;
        /// <summary>
        /// Replacements are looked up by the row's RowIndex, not by position. A row with no entry
        /// falls back to the source row.
        /// </summary>
        public WorkbookRow this[int index] { get { var row = source[positions[index]]; return replacements?.GetValueOrDefault(row.RowIndex) ?? row; } }
        public IEnumerator<WorkbookRow> GetEnumerator() { for (var i = 0; i < Count; i++) yield return this[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// EndRow is mutable and is not set by the constructor.
    /// </summary>
    private sealed record NumberedSourceHeading(int Row, string Code, string Text) { public int EndRow { get; set; } }
}
