/*
 * Links rate cells in a legacy .xls copy to cells in external QS workbooks with NPOI, then proves
 * that nothing else changed. A snapshot of everything except the rate, amount and added header
 * cells is taken first. Each target workbook is then registered as an external link, and formulas
 * with cached values are written. The SUPBOOK records added during the run are rewritten to
 * relative paths. The saved bytes are checked against the snapshot and the original non-workbook
 * streams, then reparsed and verified before they replace the copy through a temporary file.
 */
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static class HeadlessXlsRateLinker
{
    internal static IReadOnlyList<ManagedBoqRateLink> Apply(string source, string copy, IReadOnlyList<LegacyExcelRateLinker.Patch> patches, CancellationToken token)
    {
        // Everything is read from the copy; the source path is only recorded in the returned
        // links. These bytes are kept for the auxiliary stream comparison after saving.
        byte[] sourceBytes = System.IO.File.ReadAllBytes(copy);
        using var input = new System.IO.MemoryStream(sourceBytes);
        using var book = new NPOI.HSSF.UserModel.HSSFWorkbook(input, true);
        System.Collections.IList original = book.Workbook.Records;
        // Holds the SUPBOOK records present before any linking, so the rewrite loop after saving
        // only touches records added during this run.
        HashSet<NPOI.HSSF.Record.SupBookRecord> externalLinkTables = original.OfType<NPOI.HSSF.Record.SupBookRecord>().ToHashSet();
        // Taken before any edit and compared after editing and again after reparsing the saved
        // bytes.
        string[] before = Snapshot(book, patches);
        // AddedHeaderRow is 1-based, with 0 meaning no header. DistinctBy writes each header cell
        // once even when many patches share it.
        foreach (var patch in patches.Where(p => p.AddedHeaderRow > 0).DistinctBy(p => (p.Source.SourceSheet, p.AddedHeaderRow, p.AmountColumn)))
        {
            var sheet = book.GetSheet(patch.Source.SourceSheet); var row = sheet.GetRow(patch.AddedHeaderRow - 1) ?? sheet.CreateRow(patch.AddedHeaderRow - 1);
            (row.GetCell(patch.AmountColumn - 1) ?? row.CreateCell(patch.AmountColumn - 1)).SetCellValue("Total Amount");
        }
        var links = new List<ManagedBoqRateLink>();
        foreach (var group in patches.GroupBy(patch => patch.Target.WorkbookPath, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            // The stub workbook gets only the target's sheet names, which is enough for NPOI to
            // resolve sheet names in the external formulas; no cell data is copied.
            var target = RenriRio.Infrastructure.Export.IndustrialQs.QsWorkbookPackage.Open(group.Key);
            using var targetBook = new NPOI.HSSF.UserModel.HSSFWorkbook();
            foreach (var (name, _) in target.Sheets)
                targetBook.CreateSheet(name);
            // Made relative to the copy's folder: a copy in C:\out with a target of
            // C:\out\rates\qs.xls gives rates\qs.xls.
            string relative = System.IO.Path.GetRelativePath(System.IO.Path.GetDirectoryName(copy)!, group.Key);
            book.LinkExternalWorkbook(relative, targetBook);
            foreach (var patch in group)
            {
                token.ThrowIfCancellationRequested();
                // A missing sheet or row throws instead of being created, because a rate can only
                // be linked on an existing item row.
                var hostRow = (book.GetSheet(patch.Source.SourceSheet) ?? throw new System.IO.InvalidDataException("XLS source worksheet is missing.")).GetRow(patch.Source.SourceRow - 1) ?? throw new System.IO.InvalidDataException("XLS source row is missing.");
                var rateCell = hostRow.GetCell(patch.Column - 1) ?? hostRow.CreateCell(patch.Column - 1);
                var reference = patch.Target.Target; var sheetRef =
                    $"${QsWorkbookPackage.Column(reference.CellReference)}${QsWorkbookPackage.AddressRow(reference.CellReference)}";
                // Single quotes in the path and sheet name are doubled, as Excel quoting requires,
                // so the whole prefix stays one quoted token.
                string formula = $"'[{relative.Replace("'", "''", StringComparison.Ordinal)}]{reference.SheetName.Replace("'", "''", StringComparison.Ordinal)}'!{sheetRef}";
                rateCell.SetCellFormula(formula);
                // The cached value lets readers that do not recalculate see a price. A blank
                // cached rate is stored as an empty string; otherwise the cached rate is used,
                // falling back to the item's final unit rate.
                decimal rate = reference.CachedRate ?? patch.Item.FinalUnitRate;
                if (reference.CachedRateIsBlank) rateCell.SetCellValue(string.Empty);
                else rateCell.SetCellValue((double)rate);
                var amountCell = hostRow.GetCell(patch.AmountColumn - 1) ?? hostRow.CreateCell(patch.AmountColumn - 1);
                // An existing amount formula is passed to Amount and left in place; only a
                // non-formula cell receives the planned formula.
                var amount = patch.Amount(amountCell.CellType == NPOI.SS.UserModel.CellType.Formula ? amountCell.CellFormula : null);
                if (amountCell.CellType != NPOI.SS.UserModel.CellType.Formula)
                    amountCell.SetCellFormula(amount.Formula);
                if (amount.CachedValue is decimal cachedAmount) amountCell.SetCellValue((double)cachedAmount);
                else amountCell.SetCellValue(string.Empty);
                // The source cell is recorded as a column letter plus the 1-based row, for example
                // column 5, row 12 gives E12; verification later looks patches up by this key.
                links.Add(new(source, copy, string.Empty, patch.Source.SourceSheet, $"{OpenXmlWorkbookProbeService.ColumnName(patch.Column)}{patch.Source.SourceRow}", rateCell.CellFormula, reference.SheetName, reference.CellReference, reference.Discipline, patch.Item.Id, rate, group.Key, amount) { CachedRateIsBlank = reference.CachedRateIsBlank });
            }
        }
        // The rate, amount and added header cells are excluded from the snapshot, so any other
        // difference aborts the run before anything is saved.
        if (!before.SequenceEqual(Snapshot(book, patches))) throw new System.IO.InvalidDataException("XLS content or layout changed outside authorized rate cells; package retained.");
        // Only external-reference records not seen before linking are rewritten.
        for (int i = 0; i < original.Count; i++) if (original[i] is NPOI.HSSF.Record.SupBookRecord external && external.IsExternalReferences && !externalLinkTables.Contains(external))
            {
                string target = external.URL;
                if (System.IO.Path.IsPathRooted(target)) throw new System.IO.InvalidDataException("Expected a package-relative XLS link.");
                string abstractPath = "\u0001" + string.Join('\u0003', target.Split('\\', '/'));
                if (abstractPath.Length > 255) throw new System.IO.InvalidDataException("Relative workbook link exceeds the XLS format limit.");
                // The record is replaced at the same index, so the order of the record list is
                // unchanged.
                original[i] = NPOI.HSSF.Record.SupBookRecord.CreateExternalReferences(abstractPath, external.SheetNames);
            }
        // The cached rates and amounts are only planned values, so Excel is told to recalculate on
        // open.
        book.ForceFormulaRecalculation = true;
        using var output = new System.IO.MemoryStream();
        book.Write(output, true);
        // Any change to VBA, property sets or other streams outside the main workbook stream fails
        // the export.
        if (!NonWorkbookStreams(sourceBytes).SequenceEqual(NonWorkbookStreams(output.ToArray())))
            throw new System.IO.InvalidDataException("XLS auxiliary streams, metadata or VBA changed; original source and partial export retained.");
        // Rewound so the saved bytes can be parsed again for verification.
        output.Position = 0;
        using (var verify = new NPOI.HSSF.UserModel.HSSFWorkbook(output, true))
        {
            if (!before.SequenceEqual(Snapshot(verify, patches)))
                throw new System.IO.InvalidDataException("Saved XLS content, formatting or print settings changed; package retained.");
            // ToDictionary throws if two patches share the same item, sheet and cell.
            var patchByCellIdentity = patches.ToDictionary(p => (p.Item.Id, p.Source.SourceSheet, OpenXmlWorkbookProbeService.ColumnName(p.Column) + p.Source.SourceRow));
            foreach (var link in links)
            {
                var patch = patchByCellIdentity[(link.ItemId, link.SourceSheet, link.SourceCell)];
                var hostAmount = verify.GetSheet(link.SourceSheet).GetRow(patch.Source.SourceRow - 1).GetCell(patch.AmountColumn - 1);
                var plannedAmount = link.Amount;
                // The amount must be a formula matching the planned one, ignoring case. A planned
                // number must equal the cached numeric result; otherwise the cached result must be
                // an empty string.
                if (hostAmount.CellType != NPOI.SS.UserModel.CellType.Formula || !string.Equals(hostAmount.CellFormula, plannedAmount.Formula, StringComparison.OrdinalIgnoreCase) ||
                    ((plannedAmount.CachedValue is decimal savedAmount ? (decimal)hostAmount.NumericCellValue != savedAmount : hostAmount.CachedFormulaResultType != NPOI.SS.UserModel.CellType.String || hostAmount.StringCellValue != string.Empty)))
                    throw new System.IO.InvalidDataException("Saved XLS line total failed verification.");
                var hostCell = verify.GetSheet(link.SourceSheet).GetRow(patch.Source.SourceRow - 1).GetCell(patch.Column - 1);
                // The rate formula must match exactly, and the cached value must be an empty
                // string or equal the planned rate.
                if (hostCell.CellType != NPOI.SS.UserModel.CellType.Formula || hostCell.CellFormula != link.Formula ||
                    (link.CachedRateIsBlank ? hostCell.CachedFormulaResultType != NPOI.SS.UserModel.CellType.String || hostCell.StringCellValue != string.Empty : (decimal)hostCell.NumericCellValue != link.CachedRate))
                    throw new System.IO.InvalidDataException("Saved XLS external rate formula or cached price failed verification.");
            }
        }
        // The temporary file sits beside the copy. Cancellation is checked after writing and
        // before the move, and the finally block deletes the temporary file whenever the move did
        // not happen.
        input.Dispose(); string temporary = copy + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { System.IO.File.WriteAllBytes(temporary, output.ToArray()); token.ThrowIfCancellationRequested(); System.IO.File.Move(temporary, copy, true); }
        finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
        return links;
    }

    /// <summary>
    /// Lists every stream in the compound file as its path plus a SHA-256 hash, skipping only a
    /// top-level Workbook or Book stream. The result is sorted so two files can be compared
    /// regardless of entry order.
    /// </summary>
    private static string[] NonWorkbookStreams(byte[] data)
    {
        using var input = new System.IO.MemoryStream(data);
        var poi = new NPOI.POIFS.FileSystem.POIFSFileSystem(input);
        var result = new List<string>();
        void Walk(NPOI.POIFS.FileSystem.DirectoryEntry directory, string prefix)
        {
            foreach (NPOI.POIFS.FileSystem.Entry entry in directory)
            {
                string path = prefix + entry.Name;
                if (entry is NPOI.POIFS.FileSystem.DirectoryEntry child) Walk(child, path + "/");
                else if (prefix.Length > 0 || entry.Name is not ("Workbook" or "Book"))
                {
                    using var stream = new NPOI.POIFS.FileSystem.DocumentInputStream((NPOI.POIFS.FileSystem.DocumentEntry)entry);
                    result.Add(path + "|" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)));
                }
            }
        }
        Walk(poi.Root!, string.Empty);
        return result.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Flattens names, styles, fonts, sheet visibility, print and page settings, columns, merges,
    /// rows and cell values into strings for comparison. The rate, amount and header cells of every
    /// patch are left out, so only those may differ.
    /// </summary>
    private static string[] Snapshot(NPOI.HSSF.UserModel.HSSFWorkbook book, IReadOnlyList<LegacyExcelRateLinker.Patch> patches)
    {
        // When AddedHeaderRow is 0 the header entry points at row -1, which never matches a real
        // row.
        var protectedCells = patches.SelectMany(p => new[] { (p.Source.SourceSheet, p.Source.SourceRow - 1, p.Column - 1), (p.Source.SourceSheet, p.Source.SourceRow - 1, p.AmountColumn - 1), (p.Source.SourceSheet, p.AddedHeaderRow - 1, p.AmountColumn - 1) }).ToHashSet();
        var headerRows = patches.Where(p => p.AddedHeaderRow > 0).Select(p => (p.Source.SourceSheet, p.AddedHeaderRow - 1)).ToHashSet();
        var result = new List<string>();
        for (int i = 0; i < book.NumberOfNames; i++)
        { var name = book.GetNameAt(i); result.Add($"name|{name.NameName}|{name.SheetIndex}|{name.RefersToFormula}"); }
        for (int i = 0; i < book.NumCellStyles; i++) result.Add($"style|{i}|{Scalars(book.GetCellStyleAt(i))}");
        for (int i = 0; i < book.NumberOfFonts; i++) result.Add($"font|{i}|{Scalars(book.GetFontAt((short)i))}");
        for (int s = 0; s < book.NumberOfSheets; s++)
        {
            var sheet = book.GetSheetAt(s);
            string prefix = sheet.SheetName + "|";
            result.Add(prefix + book.IsSheetHidden(s) + "|" + book.IsSheetVeryHidden(s) + "|" + book.GetPrintArea(s));
            result.Add(prefix + "print|" + Scalars(sheet.PrintSetup));
            result.Add(prefix + "header|" + sheet.Header.Left + "|" + sheet.Header.Center + "|" + sheet.Header.Right);
            result.Add(prefix + "footer|" + sheet.Footer.Left + "|" + sheet.Footer.Center + "|" + sheet.Footer.Right);
            result.Add(prefix + "breaks|" + string.Join(',', sheet.RowBreaks) + "|" + string.Join(',', sheet.ColumnBreaks));
            result.Add(prefix + "layout|" + sheet.FitToPage + "|" + sheet.HorizontallyCenter + "|" + sheet.VerticallyCenter + "|" + sheet.DefaultRowHeight + "|" + sheet.DefaultColumnWidth);
            foreach (var margin in new[] { NPOI.SS.UserModel.MarginType.LeftMargin, NPOI.SS.UserModel.MarginType.RightMargin, NPOI.SS.UserModel.MarginType.TopMargin, NPOI.SS.UserModel.MarginType.BottomMargin, NPOI.SS.UserModel.MarginType.HeaderMargin, NPOI.SS.UserModel.MarginType.FooterMargin })
                result.Add(prefix + margin + "|" + sheet.GetMargin(margin).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            // Covers all 256 columns an XLS sheet can hold, so width, hidden and style changes on
            // empty columns are caught too.
            for (int c = 0; c < 256; c++) result.Add(prefix + "column|" + c + "|" + sheet.GetColumnWidth(c) + "|" + sheet.IsColumnHidden(c) + "|" + sheet.GetColumnStyle(c)?.Index);
            for (int r = 0; r < sheet.NumMergedRegions; r++) result.Add(prefix + "merge|" + sheet.GetMergedRegion(r).FormatAsString());
            foreach (NPOI.SS.UserModel.IRow row in sheet)
            {
                // A header row holding only the added header cell may have been created by this
                // run, so its row entry is skipped.
                if (!headerRows.Contains((sheet.SheetName, row.RowNum)) || row.Cells.Any(c => !protectedCells.Contains((sheet.SheetName, row.RowNum, c.ColumnIndex))))
                    result.Add(prefix + "row|" + row.RowNum + "|" + row.Height + "|" + row.ZeroHeight + "|" + row.RowStyle?.Index);
                foreach (NPOI.SS.UserModel.ICell cell in row.Cells)
                {
                    if (protectedCells.Contains((sheet.SheetName, row.RowNum, cell.ColumnIndex))) continue;
                    string value = cell.CellType switch { NPOI.SS.UserModel.CellType.Formula => cell.CellFormula, NPOI.SS.UserModel.CellType.Numeric => cell.NumericCellValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture), NPOI.SS.UserModel.CellType.String => cell.StringCellValue, NPOI.SS.UserModel.CellType.Boolean => cell.BooleanCellValue.ToString(), NPOI.SS.UserModel.CellType.Error => cell.ErrorCellValue.ToString(), _ => string.Empty };
                    result.Add(prefix + cell.Address + "|" + cell.CellType + "|" + cell.CellStyle.Index + "|" + value);
                }
            }
        }
        return [.. result];
    }

    /// <summary>
    /// Reads every public, readable, non-indexed instance property of primitive, enum or string
    /// type, sorted by name and formatted with the invariant culture, so style, font and print
    /// objects compare by value.
    /// </summary>
    private static string Scalars(object value) => string.Join("|", value.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(p => p.CanRead && p.GetIndexParameters().Length == 0 &&
        (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string))).OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => p.Name + "=" + Convert.ToString(p.GetValue(value), System.Globalization.CultureInfo.InvariantCulture)));
}
