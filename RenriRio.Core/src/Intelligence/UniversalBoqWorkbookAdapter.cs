/*
 * Converts a loaded WorkbookData into the UniversalBoqWorkbook shape the detector reads, copying
 * sheets, rows, cells and merged ranges one for one. The workbook name keeps only the file name,
 * while the full source path is passed on separately.
 */
using System.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Intelligence;

public static class UniversalBoqWorkbookAdapter
{
    public static UniversalBoqWorkbook From(WorkbookData workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var path = System.IO.Path.GetFileName(workbook.SourcePath);
        var sheets = workbook.Sheets.Select(sheet => new UniversalBoqSheet(
            sheet.Name,
            sheet.IsVisible,
            sheet.Rows.Select(row => new UniversalBoqRow(
                row.RowIndex,
                row.Cells.ToDictionary(cell => cell.Key,
                    cell => new UniversalBoqCell(cell.Value.ColumnIndex, cell.Value.Value, cell.Value.Indent,
                        false, cell.Value.Comment)),
                row.IsHidden)).ToArray(),
            MergedRanges: (sheet.MergedRanges ?? Array.Empty<WorkbookMergedRange>()).Select(range =>
                new UniversalBoqMergedRange(range.StartRow, range.EndRow, range.StartColumn, range.EndColumn)).ToArray()))
            .ToArray();
        return new UniversalBoqWorkbook(path, workbook.SourcePath, sheets);
    }
}
