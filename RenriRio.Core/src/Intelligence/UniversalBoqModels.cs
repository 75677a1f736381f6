/*
 * Immutable records describe a spreadsheet workbook as sheets, rows and cells, keeping each cell's
 * indent, hidden flag and comment alongside hidden columns and merged ranges.
 */
namespace RenriRio.Core.Intelligence;

public sealed record UniversalBoqCell(
    int Column,
    string Value,
    int Indent = 0,
    bool IsHidden = false,
    string? Comment = null);

public sealed record UniversalBoqRow(
    int Row,
    IReadOnlyDictionary<int, UniversalBoqCell> Cells,
    bool IsHidden = false)
{
    /// <summary>
    /// Cells is keyed by column number and may skip columns, so a missing column reads as an empty
    /// string here and as indent 0 below.
    /// </summary>
    public string ValueAt(int column) => Cells.TryGetValue(column, out var cell) ? cell.Value : string.Empty;
    public int IndentAt(int column) => Cells.TryGetValue(column, out var cell) ? cell.Indent : 0;
}

public sealed record UniversalBoqMergedRange(int StartRow, int EndRow, int StartColumn, int EndColumn);

/// <summary>
/// HiddenColumns and MergedRanges default to null rather than empty collections.
/// </summary>
public sealed record UniversalBoqSheet(
    string Name,
    bool IsVisible,
    IReadOnlyList<UniversalBoqRow> Rows,
    IReadOnlySet<int>? HiddenColumns = null,
    IReadOnlyList<UniversalBoqMergedRange>? MergedRanges = null);

public sealed record UniversalBoqWorkbook(
    string Workbook,
    string SourcePath,
    IReadOnlyList<UniversalBoqSheet> Sheets);
