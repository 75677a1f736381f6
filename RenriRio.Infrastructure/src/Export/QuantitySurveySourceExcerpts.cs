/*
 * Builds trimmed copies of each source workbook referenced by a quantity-survey package, keeping
 * only the mapped rows and their context, and writes a provenance JSON beside each copy. Export
 * groups row sources by file and checks the file's SHA-256 against valid saved fingerprints. It
 * then walks the sheets, dropping unmapped sheets, blanking and hiding unselected rows, removing
 * merges that reach outside the selection, and freezing formulas to their cached values before
 * writing package quantities into the quantity cells. Every source file yields one Report,
 * including failures, and all reports are saved to a summary JSON.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenriRio.Infrastructure.Export;

public static class QuantitySurveySourceExcerpts
{
    /// <summary>
    /// Output is empty whenever no excerpt was written; SelectedRows counts distinct mapped rows
    /// per sheet that exist in the workbook.
    /// </summary>
    public sealed record Report(string Source, string Output, int SelectedRows, string[] Warnings);

    public static IReadOnlyList<Report> Export(QuantitySurveyPackage package, string folder, CancellationToken token = default)
    {
        var reports = new List<Report>(); var directory = Path.Combine(folder, "Source excerpts"); Directory.CreateDirectory(directory);
        // Paths are grouped case-insensitively, so two spellings of one path share a single
        // excerpt under the first spelling seen.
        foreach (var group in package.Rows.SelectMany(r => r.Sources).GroupBy(s => s.SourceFile, StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested(); var warnings = new List<string>(); var source = group.Key;
            if (!File.Exists(source)) { reports.Add(new(source, "", 0, ["Source workbook unavailable. Standardized QS and saved trace remain available; source appearance was not reconstructed."])); continue; }
            try
            {
                using var stream = File.OpenRead(source);
                // Only well-formed 64-character hex fingerprints are checked; if there are none,
                // the workbook is opened without any hash check.
                var expectedHashes = group.Select(s => s.SourceFileFingerprint)
                    .Where(h => h.Length == 64 && h.All(Uri.IsHexDigit)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (expectedHashes.Length > 0)
                {
                    var actual = Convert.ToHexString(SHA256.HashData(stream));
                    // Hashing read the stream to its end, and WorkbookFactory reads from the
                    // current position, so it must be rewound.
                    stream.Position = 0;
                    if (expectedHashes.Any(h => !h.Equals(actual, StringComparison.OrdinalIgnoreCase)))
                    {
                        reports.Add(new(source, "", 0, ["Source workbook changed after import. Original row mapping cannot be trusted for a faithful excerpt; reimport/review the source. Saved standardized QS remains unchanged."]));
                        continue;
                    }
                }
                using var workbook = WorkbookFactory.Create(stream);
                var formatter = new DataFormatter();
                // DistinctBy keeps the first source per row, so a later duplicate's quantity is
                // not written into the sheet; sheet names match case-sensitively.
                var selected = group.GroupBy(s => s.SourceSheet, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.DistinctBy(s => s.SourceRow).ToArray());
                int visibleRows = 0; var omittedFormula = new Dictionary<string, string>();
                // Going backwards keeps RemoveSheetAt from shifting the indices still to visit, so
                // si stays valid for SetSheetHidden.
                for (int si = workbook.NumberOfSheets - 1; si >= 0; si--)
                {
                    token.ThrowIfCancellationRequested(); var sheet = workbook.GetSheetAt(si);
                    if (!selected.TryGetValue(sheet.SheetName, out var rows)) { workbook.RemoveSheetAt(si); continue; }
                    // SourceRow is 1-based and NPOI rows are 0-based: SourceRow 12 becomes index
                    // 11; non-positive rows are ignored.
                    var keep = rows.Where(s => s.SourceRow > 0).Select(s => s.SourceRow - 1).ToHashSet();
                    var expectedWords = rows.SelectMany(s => (s.OriginalHierarchy ?? Array.Empty<string>()).Append(s.InheritedDescriptionContext))
                        .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToHashSet(StringComparer.Ordinal);
                    var evidenceRows = rows.Select(s => s.ParentSourceRow).Where(r => r > 0).Select(r => r - 1).ToHashSet();
                    var quantityCols = rows.Select(s => s.SourceQuantityColumn - 1).Where(c => c >= 0).Distinct().ToArray();
                    var unitCols = rows.Select(s => s.SourceUnitColumn - 1).Where(c => c >= 0).Distinct().ToArray();
                    // Matches a row that looks like another priced item: some quantity column
                    // holds a number, a formula or parsable text, and some unit column is
                    // non-blank. Such rows are never added as context.
                    bool Related(IRow row) => quantityCols.Any(c => { var x = row.GetCell(c); return x is not null && (x.CellType == CellType.Numeric || x.CellType == CellType.Formula || decimal.TryParse(formatter.FormatCellValue(x), out _)); }) && unitCols.Any(c => !string.IsNullOrWhiteSpace(formatter.FormatCellValue(row.GetCell(c))));
                    // Context is only searched up to the highest mapped row; with no mapped rows
                    // the bound is 0.
                    for (int r = sheet.FirstRowNum; r <= Math.Min(keep.DefaultIfEmpty(0).Max(), sheet.LastRowNum); r++)
                    {
                        var row = sheet.GetRow(r); if (row is null || Related(row)) continue;
                        // A row is kept as context when it is a parent row or any cell's trimmed
                        // text exactly equals a hierarchy or inherited description string.
                        if (evidenceRows.Contains(r) || row.Cells.Any(c => expectedWords.Contains(formatter.FormatCellValue(c).Trim()))) keep.Add(r);
                    }
                    foreach (var mapped in rows)
                    {
                        var exact = sheet.GetRow(mapped.SourceRow - 1);
                        if (exact is null) { warnings.Add($"Missing mapped row {sheet.SheetName}!{mapped.SourceRow}."); continue; }
                        // Mapped rows are unhidden even if hidden in the source; their original
                        // hidden state is recorded in the provenance JSON.
                        visibleRows++; exact.ZeroHeight = false;
                    }
                    // A merge survives only if all its rows are kept; a partial overlap is removed
                    // with a warning, and a merge wholly outside is removed silently.
                    for (int m = sheet.NumMergedRegions - 1; m >= 0; m--)
                    { var merge = sheet.GetMergedRegion(m); if (Enumerable.Range(merge.FirstRow, merge.LastRow - merge.FirstRow + 1).All(keep.Contains)) continue; if (Enumerable.Range(merge.FirstRow, merge.LastRow - merge.FirstRow + 1).Any(keep.Contains)) warnings.Add($"Cross-selection merge {sheet.SheetName}!{merge.FormatAsString()} omitted to avoid importing unselected rows."); sheet.RemoveMergedRegion(m); }
                    for (int r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
                    {
                        var row = sheet.GetRow(r); if (row is null) continue;
                        // Unselected rows are emptied and hidden rather than deleted, so kept rows
                        // keep their source row numbers.
                        if (!keep.Contains(r)) { foreach (var c in row.Cells.ToArray()) row.RemoveCell(c); row.ZeroHeight = true; continue; }
                        foreach (var c in row.Cells.Where(c => c.CellType == CellType.Formula).ToArray())
                        {
                            var address = $"{sheet.SheetName}!{c.Address}"; omittedFormula[address] = c.CellFormula;
                            var type = c.CachedFormulaResultType;
                            // Cached results are read before SetCellType, because changing the
                            // cell type discards them.
                            double number = type == CellType.Numeric ? c.NumericCellValue : 0; string text = type == CellType.String ? c.StringCellValue : ""; bool boolean = type == CellType.Boolean && c.BooleanCellValue;
                            c.SetCellType(CellType.Blank);
                            // Error or missing cached results leave the cell blank and add a
                            // warning.
                            if (type == CellType.Numeric) c.SetCellValue(number); else if (type == CellType.String) c.SetCellValue(text); else if (type == CellType.Boolean) c.SetCellValue(boolean); else warnings.Add("Unresolved formula cache: " + address);
                        }
                    }
                    foreach (var occurrence in rows.Where(s => s.SourceQuantityColumn > 0))
                    {
                        var c = sheet.GetRow(occurrence.SourceRow - 1)?.GetCell(occurrence.SourceQuantityColumn - 1); if (c is null) continue;
                        // Runs after formula freezing so the package quantity, converted from
                        // decimal to double, is the final value.
                        c.SetCellValue((double)occurrence.Quantity);
                    }
                    workbook.SetSheetHidden(si, SheetState.Visible);
                }
                // Reached when no sheet name matched any mapped sheet, since every sheet was then
                // removed.
                if (workbook.NumberOfSheets == 0) { reports.Add(new(source, "", 0, ["Mapped source sheets were not found."])); continue; }
                // Only defined names containing "Print_" are kept; the backward loop keeps removal
                // from shifting the remaining indices.
                for (int i = workbook.NumberOfNames - 1; i >= 0; i--)
                    if (!workbook.GetNameAt(i).NameName.Contains("Print_", StringComparison.OrdinalIgnoreCase)) workbook.RemoveName(i);
                workbook.SetActiveSheet(0);
                // The first 12 hex characters of a hash over package id and full path keep names
                // stable per package while separating same-named files from different folders.
                var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(package.Id + "|" + Path.GetFullPath(source)))).Substring(0, 12);
                var safeBase = new string(Path.GetFileNameWithoutExtension(source).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                var extension = workbook is HSSFWorkbook ? ".xls" : Path.GetExtension(source).Equals(".xlsm", StringComparison.OrdinalIgnoreCase) ? ".xlsm" : ".xlsx";
                var output = Path.Combine(directory, $"{safeBase} [{digest}] - Selected source{extension}");
                var temp = $"{output}.{Guid.NewGuid():N}.tmp";
                // Writing to a temp file and moving it means the output is replaced only by a
                // finished file; the finally block removes a leftover temp.
                try { using (var write = File.Create(temp)) workbook.Write(write, true); File.Move(temp, output, overwrite: true); }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                if (omittedFormula.Count > 0) warnings.Add("Source excerpts are quantity snapshots, not live BOQs. Original formula text is retained in the adjacent provenance JSON; originals are unchanged.");
                // The provenance lists every source in the group, including duplicates skipped
                // when writing quantities.
                File.WriteAllText(output + ".provenance.json", JsonSerializer.Serialize(new { workbook = source, package = package.Id, rows = group.Select(s => new { s.SourceSheet, s.SourceRow, s.Quantity, s.SourceOriginallyHidden }), omittedFormula, warnings }, new JsonSerializerOptions { WriteIndented = true }));
                reports.Add(new(source, output, visibleRows, warnings.ToArray()));
            }
            catch (Exception exc) when (exc is IOException or ArgumentException or InvalidOperationException) { reports.Add(new(source, "", 0, ["Source appearance not exported: " + exc.Message])); }
        }
        // The summary is named from the package id alone and is written only if the loop finishes
        // without cancellation or an uncaught exception.
        File.WriteAllText(Path.Combine(directory, "source-fidelity-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(package.Id))).Substring(0, 12) + ".json"), JsonSerializer.Serialize(reports, new JsonSerializerOptions { WriteIndented = true }));
        return reports;
    }
}
