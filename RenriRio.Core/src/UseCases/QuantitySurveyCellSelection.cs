using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using RenriRio.Core.Classification;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Cell address in the Spalten-Studio grid. A drag gesture produces one
/// rectangular range of cells; ctrl-drag adds further ranges.
/// </summary>
public readonly record struct QsCell(int Row, int Column);

/// <summary>Stable row identity independent of grid order or current category filter.</summary>
public readonly record struct QsItemKey(string PackageId, Guid ItemId);

public sealed class QuantitySurveyCellSelection
{
    private readonly List<(QsCell A, QsCell B)> _ranges = new();
    private readonly HashSet<QsCell> _excluded = new();
    private QsCell? _anchor;
    private int _gesture = -1;

    public QsCell? Active { get; private set; }
    public bool IsEmpty => _ranges.Count == 0;

    public QuantitySurveyCellSelection Snapshot()
    {
        var snapshot = new QuantitySurveyCellSelection();
        snapshot.Restore(this);
        return snapshot;
    }

    public void Restore(QuantitySurveyCellSelection source)
    {
        // Clear would otherwise empty the source before its ranges are copied.
        if (ReferenceEquals(this, source))
            return;
        Clear();
        // Tuples of record structs are copied by value, so the snapshot does not change when this
        // instance is edited later.
        _ranges.AddRange(source._ranges);
        _excluded.UnionWith(source._excluded);
        Active = source.Active;
        _anchor = source._anchor;
        _gesture = source._gesture;
    }

    public void Clear()
    {
        _ranges.Clear();
        _excluded.Clear();
        _anchor = null;
        Active = null;
        _gesture = -1;
    }

    public void Begin(QsCell cell, bool extend = false, bool additive = false)
    {
        if (extend && _anchor is not null)
        {
            if (!additive)
            {
                _ranges.Clear();
                _excluded.Clear();
            }
            // The new range starts at the old anchor, and the anchor stays in place, so repeated
            // shift-clicks all pivot on the same cell.
            _ranges.Add((_anchor.Value, cell));
            _gesture = _ranges.Count - 1;
        }
        else
        {
            // A Windows-table ctrl-click toggles an already selected cell off;
            // it must not append a redundant hidden range and merely re-add it.
            if (additive && Contains(cell))
            {
                // The toggled-off cell keeps its range. Its exclusion is cleared again only when a
                // later plain or ctrl-click begins on that cell.
                _excluded.Add(cell);
                // No range is being dragged, so Extend ignores movement until the next Begin.
                _gesture = -1;
                Active = cell;
                return;
            }
            if (!additive)
            {
                _ranges.Clear();
                _excluded.Clear();
            }
            _excluded.Remove(cell);
            _anchor = cell;
            _ranges.Add((cell, cell));
            _gesture = _ranges.Count - 1;
        }
        Active = cell;
    }

    public void Extend(QsCell cell)
    {
        if (_gesture < 0)
            return;
        // Corner A stays fixed and only corner B follows the pointer. Ranges may be stored in
        // reverse order, so readers normalise them with Min and Max.
        _ranges[_gesture] = (_ranges[_gesture].A, cell);
        Active = cell;
    }

    public void All(int rowCount, int columns) => All(rowCount, columns, 0);

    /// <summary>Select every cell from the first selectable column to the last column.</summary>
    public void All(int rowCount, int columns, int firstColumn)
    {
        Clear();
        if (rowCount <= 0 || columns <= 0)
            return;
        // Clear has already removed the anchor, so this Begin starts a fresh single-cell range
        // that Extend then stretches to the grid corner.
        Begin(new QsCell(0, firstColumn));
        Extend(new QsCell(rowCount - 1, columns - 1));
    }

    public bool Contains(QsCell cell) => !_excluded.Contains(cell)
        && _ranges.Any(r => cell.Row >= Math.Min(r.A.Row, r.B.Row) && cell.Row <= Math.Max(r.A.Row, r.B.Row)
            && cell.Column >= Math.Min(r.A.Column, r.B.Column) && cell.Column <= Math.Max(r.A.Column, r.B.Column));

    public IReadOnlyList<QsCell> Cells(int rows, int columns) => Cells(rows, columns, 0);

    public IReadOnlyList<QsCell> Cells(int rows, int columns, int firstColumn)
    {
        var cells = new HashSet<QsCell>();
        foreach (var range in _ranges)
        {
            // Ranges are clamped to the current grid size, so stale coordinates from a larger grid
            // produce no cells outside it.
            int r0 = Math.Max(0, Math.Min(range.A.Row, range.B.Row));
            int r1 = Math.Min(rows - 1, Math.Max(range.A.Row, range.B.Row));
            // Columns before firstColumn are never returned, even when a range covers them.
            int c0 = Math.Max(firstColumn, Math.Min(range.A.Column, range.B.Column));
            int c1 = Math.Min(columns - 1, Math.Max(range.A.Column, range.B.Column));
            for (int row = r0; row <= r1; row++)
                for (int column = c0; column <= c1; column++)
                {
                    var cell = new QsCell(row, column);
                    if (!_excluded.Contains(cell)) cells.Add(cell);
                }
        }
        // The HashSet removes duplicate cells where ranges overlap. The result is ordered
        // row-major.
        return cells.OrderBy(c => c.Row).ThenBy(c => c.Column).ToArray();
    }

    /// <summary>
    /// Selection summary for count/sum/average. Strings are ignored; numeric
    /// values are grouped by their normalized unit so mixed units are never averaged together.
    /// </summary>
    public static IReadOnlyList<QsNumericSummary> Summarize(IEnumerable<QsSelectionValue> values) => values
        .Where(v => v.Number is not null)
        .GroupBy(v => CostTechnicalNormalizer.NormalizeUnit(v.Unit), StringComparer.Ordinal)
        .Select(g => new QsNumericSummary(g.Key, g.Count(), g.Sum(v => v.Number!.Value)))
        .ToArray();

    /// <summary>Tab-delimited clipboard text (text or numeric value supplied by the caller's delegate).</summary>
    public static string Clipboard(IReadOnlyList<QsCell> cells, Func<QsCell, QsSelectionValue> value, bool wholeRows = false, int columns = 5)
    {
        if (cells.Count == 0) return "";
        int firstColumn = wholeRows ? 0 : cells.Min(c => c.Column);
        // When whole rows are copied, every column from 0 to columns − 1 is written, including
        // cells that are not selected.
        int lastColumn = wholeRows ? columns - 1 : cells.Max(c => c.Column);
        var selected = cells.ToHashSet();
        var text = new StringBuilder();
        foreach (int row in cells.Select(c => c.Row).Distinct().Order())
        {
            if (text.Length > 0) text.Append("\r\n");
            for (int column = firstColumn; column <= lastColumn; column++)
            {
                if (column > firstColumn) text.Append('\t');
                var address = new QsCell(row, column);
                // Unselected cells inside the bounding box still get their tab separators, so
                // every row has the same column count and pasted columns line up.
                if (!wholeRows && !selected.Contains(address)) continue;
                var source = value(address);
                string field = source.Number?.ToString(CultureInfo.InvariantCulture) ?? source.Text;
                // Only text fields starting with '=', '+', '-' or '@' get the leading apostrophe;
                // numbers are written with the invariant culture and left unchanged.
                if (source.Number is null && field.IndexOfAny(['=', '+', '-', '@']) == 0) field = "'" + field; // prevent spreadsheet formula interpretation
                // Quoting happens after the apostrophe is added. A field with tabs, line breaks or
                // quotes is wrapped in quotes with inner quotes doubled, e.g. a"b becomes "a""b".
                if (field.IndexOfAny(['\t','\r','\n','"']) >= 0)
                    field = "\"" + field.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
                text.Append(field);
            }
        }
        return text.ToString();
    }
}

/// <summary>Numeric selection status; display remains language independent.</summary>
public sealed record QsNumericSummary(string Unit, int Count, decimal Sum)
{
    /// <summary>
    /// An empty group gives an average of 0 instead of throwing a division by zero.
    /// </summary>
    public decimal Average => Count == 0 ? 0m : Sum / Count;
}

public sealed record QsSelectionValue(string Text, decimal? Number = null, string Unit = "");
