/*
 * Builds an xlsx workbook with NPOI from in-memory sheet models and writes it to disk through a
 * temporary file. Save creates every sheet up front, then fills each sheet's cells row by row,
 * giving each cell a style from the fixed table that Styles returns, plus an optional formula and
 * a value. After the cells, it applies row heights, column widths, hidden columns, merges, freeze
 * panes and the autofilter. Finally it asks for recalculation on open, stamps creator and company
 * from the identity, and moves the finished file over the target.
 */
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Writes <see cref="XlsxSheet"/> models as an xlsx workbook. Cells name one of the fixed styles below
/// by number; formulas keep the value given beside them as their cached result and the workbook
/// recalculates on open.
/// </summary>
internal static class SimpleXlsxWriter
{
    public static void Save(string path, IEnumerable<XlsxSheet> sheets, EngineerIdentity identity)
    {
        // Materialised once because the models are walked twice, by the Select and by the index
        // loop, and the two must line up index for index.
        var models = sheets.ToArray();
        using var workbook = new XSSFWorkbook();
        var styles = Styles(workbook);
        // Every sheet exists before any formula is parsed, so a formula may point at a later sheet.
        var created = models.Select(model => workbook.CreateSheet(model.Name)).ToArray();
        for (int index = 0; index < models.Length; index++)
        {
            var model = models[index];
            var sheet = created[index];
            // SetSheetHidden takes a sheet index; it matches the model index because the sheets
            // were created in model order.
            if (model.Hidden) workbook.SetSheetHidden(index, SheetState.Hidden);
            sheet.DisplayGridlines = model.ShowGridLines;
            for (int r = 0; r < model.Rows.Count; r++)
            {
                var row = sheet.CreateRow(r);
                for (int c = 0; c < model.Rows[r].Count; c++)
                {
                    var value = model.Rows[r][c];
                    var cell = row.CreateCell(c);
                    // Out-of-range style numbers are clamped rather than rejected: -1 falls to 0
                    // (plain) and 99 to 15 (note).
                    cell.CellStyle = styles[Math.Clamp(value.Style, 0, styles.Length - 1)];
                    // NPOI takes the formula without its leading '='. Because the formula is set
                    // first, the value written below becomes its cached result.
                    if (value.Formula is { Length: > 0 } formula) cell.SetCellFormula(formula.TrimStart('='));
                    switch (value.Value)
                    {
                        case null: break;
                        case string text: cell.SetCellValue(text); break;
                        case bool flag: cell.SetCellValue(flag); break;
                        case DateTime date: cell.SetCellValue(date); break;
                        // Only the DateTime part is kept, so the offset is dropped.
                        case DateTimeOffset date: cell.SetCellValue(date.DateTime); break;
                        // Every numeric type is stored as a double, so long, ulong and decimal
                        // values beyond double precision are rounded.
                        case sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal:
                            cell.SetCellValue(Convert.ToDouble(value.Value, System.Globalization.CultureInfo.InvariantCulture)); break;
                        // Any other type is written as invariant-culture text.
                        default: cell.SetCellValue(Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture)); break;
                    }
                }
            }
            // Row and column numbers in these lists are 1-based. Row 3 sets index 2, and a row
            // with no cells yet is created.
            foreach (var (row, height) in model.RowHeights)
                (sheet.GetRow(row - 1) ?? sheet.CreateRow(row - 1)).HeightInPoints = (float)height;
            // Widths are in characters, capped at 255, and scaled by 256 to NPOI's units: 12.5
            // gives 3200.
            foreach (var (column, width) in model.ColumnWidths)
                sheet.SetColumnWidth(column - 1, (int)Math.Round(Math.Min(255, width) * 256));
            foreach (int column in model.HiddenColumns) sheet.SetColumnHidden(column - 1, true);
            // The single MergeRange is joined to the list, a null is dropped by OfType, and
            // case-insensitive duplicates are removed so no region is added twice.
            foreach (string range in model.MergeRanges.Append(model.MergeRange).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                sheet.AddMergedRegion(CellRangeAddress.ValueOf(range));
            // Freezes the top FreezeRows rows with no frozen columns.
            if (model.FreezeRows > 0) sheet.CreateFreezePane(0, model.FreezeRows);
            // The filter covers the header row's columns down to the last row of the sheet.
            if (model.AutoFilterRow > 0 && model.AutoFilterRow <= model.Rows.Count && model.Rows[model.AutoFilterRow - 1].Count > 0)
                sheet.SetAutoFilter(new CellRangeAddress(model.AutoFilterRow - 1, model.Rows.Count - 1, 0, model.Rows[model.AutoFilterRow - 1].Count - 1));
        }
        // Cached values may be stale or absent, so Excel is told to recalculate when the file
        // opens.
        workbook.SetForceFormulaRecalculation(true);
        var properties = workbook.GetProperties();
        properties.CoreProperties.Creator = identity.FullName;
        properties.ExtendedProperties.GetUnderlyingProperties().Company = identity.CompanyName;

        // The temporary file sits beside the target under a unique name, so the move is a rename
        // in the same folder. CreateNew fails rather than overwrite a clashing file.
        string full = Path.GetFullPath(path), temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
                workbook.Write(stream, leaveOpen: false);
            // The target is replaced only after a complete write, so a failed write leaves any
            // earlier file untouched.
            File.Move(temporary, full, overwrite: true);
        }
        finally
        {
            // Cleans up a temporary file left by a failed write or move; after a successful move
            // it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// 0 plain, 1 column header, 2 bold label, 3 amount, 4 percentage, 5 whole number, 6 sheet title,
    /// 7 wrapped text, 8 band heading, 9 right-hand title block, 10 bold amount, 11 date,
    /// 12 editable percentage, 13 editable amount, 14 calculated amount, 15 note.
    /// Editable inputs are pale yellow, as the breakdown's instruction line tells the reader.
    /// </summary>
    static ICellStyle[] Styles(XSSFWorkbook workbook)
    {
        var format = workbook.CreateDataFormat();
        // Each call makes a new font. Styles share a font only when they are passed the same
        // instance, as with plain and bold.
        IFont Font(bool bold = false, double size = 10, bool italic = false)
        {
            var font = workbook.CreateFont();
            font.IsBold = bold;
            font.IsItalic = italic;
            font.FontHeightInPoints = size;
            font.FontName = "Calibri";
            return font;
        }
        ICellStyle Style(IFont font, string? numberFormat = null, bool border = false, bool wrap = false,
            short? fill = null, HorizontalAlignment align = HorizontalAlignment.General)
        {
            var style = workbook.CreateCellStyle();
            style.SetFont(font);
            style.VerticalAlignment = VerticalAlignment.Center;
            style.Alignment = align;
            style.WrapText = wrap;
            // GetFormat returns the index of the format string, adding it to the workbook when it
            // is new.
            if (numberFormat is not null) style.DataFormat = format.GetFormat(numberFormat);
            if (border) style.BorderTop = style.BorderBottom = style.BorderLeft = style.BorderRight = BorderStyle.Thin;
            if (fill is { } color)
            {
                style.FillForegroundColor = color;
                style.FillPattern = FillPattern.SolidForeground;
            }
            return style;
        }
        // Array order is the style numbering that cells use, so inserting or reordering entries
        // changes how existing sheets look.
        var plain = Font();
        var bold = Font(bold: true);
        return
        [
            Style(plain),
            Style(bold, border: true, wrap: true, fill: HSSFColor.Grey25Percent.Index, align: HorizontalAlignment.Center),
            Style(bold),
            Style(plain, "#,##0.00", border: true),
            Style(plain, "0.00%", border: true),
            Style(plain, "0", border: true, align: HorizontalAlignment.Center),
            Style(Font(bold: true, size: 14)),
            Style(plain, border: true, wrap: true),
            Style(Font(bold: true, size: 11), wrap: false),
            Style(Font(bold: true, size: 16), wrap: true, align: HorizontalAlignment.Right),
            Style(bold, "#,##0.00", border: true),
            Style(plain, "yyyy-mm-dd", border: true),
            Style(plain, "0.00%", border: true, fill: HSSFColor.LightYellow.Index),
            Style(plain, "#,##0.00", border: true, fill: HSSFColor.LightYellow.Index),
            Style(plain, "#,##0.00", border: true),
            Style(Font(italic: true), wrap: true),
        ];
    }
}
