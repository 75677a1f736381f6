namespace RenriRio.Core.Domain;

/// <summary>One spreadsheet row by 1-based row index and 1-based column
/// index. Generic to the source workbook: no trigger word, rate-column
/// position, or amount interpretation lives here.</summary>
public sealed record WorkbookRow(
    int RowIndex,
    IReadOnlyDictionary<int, WorkbookCell> Cells,
    // Row-level visual hidden flag.
    bool IsHidden = false)
{
    /// <summary>Display string of one cell, empty when absent.</summary>
    public string ValueAt(int columnIndex)
    {
        // A missing column and a stored empty value both yield an empty string, so callers cannot
        // tell them apart here. The index is the 1-based column number, not a position in Cells.
        return Cells.TryGetValue(columnIndex, out WorkbookCell? cell) ? cell.Value : string.Empty;
    }
}
