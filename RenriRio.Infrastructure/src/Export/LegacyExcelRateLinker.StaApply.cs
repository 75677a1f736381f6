/*
 * Links rate cells in a generated binary Excel copy to rate cells in external breakdown workbooks,
 * driving the spreadsheet application over COM. The copy is opened writable and snapshotted. Each
 * breakdown workbook is then opened read-only. Link formulas are written one contiguous run at a
 * time, and each calculated value is checked against the cached rate before any missing line-total
 * formula is added. The snapshot must still match before the copy is saved in its own format, its
 * external link paths are rewritten for .xls or .xlsb, and the file is reopened read-only to
 * verify the snapshot and every link again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using RenriRio.Core.Diagnostics;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class LegacyExcelRateLinker
{
    private static IReadOnlyList<ManagedBoqRateLink> ApplySta(
        string source, string copy, IReadOnlyList<Patch> patches, CancellationToken token)
    {
        // Times the whole transaction; each nested Measure below times one phase inside it.
        using var complete = PipelineTiming.Measure("Legacy Excel complete link transaction");
        RemoveGeneratedCopyZoneIdentifier(copy);
        // One path scope covers the copy and every breakdown workbook, so every path handed to COM
        // goes through Map.
        using var pathScope = ExcelComPathScope.Create([copy, .. patches.Select(patch => patch.Target.WorkbookPath)], token);
        var mappedCopy = pathScope.Map(copy);
        // GetTypeFromProgID returns null when the ProgID is not registered, which is turned into a
        // user-facing error before any application is started.
        var progId = Type.GetTypeFromProgID("ket.Application") ?? throw new InvalidOperationException(
            "This XLSB BOQ requires WPS Spreadsheets automation, which is unavailable. " +
            "Save a separate XLSX copy in WPS and import it; the original and incomplete package are preserved.");
        using var retained = new ComScope();
        // Every COM object obtained from here on is passed through retained, so the using scope
        // owns it until the method exits.
        dynamic app = retained.Keep(Activator.CreateInstance(progId)!);
        dynamic? workbook = null;
        try
        {
            app.Visible = false;
            app.DisplayAlerts = false;
            app.EnableEvents = false;
            // Disables macros, events, alerts and link prompts so that opening the workbooks
            // cannot run code or block on a dialog.
            app.AutomationSecurity = 3;
            app.AskToUpdateLinks = false;
            dynamic books = retained.Keep(app.Workbooks);
            using (PipelineTiming.Measure("Legacy Excel initial open"))
                workbook = retained.Keep(books.Open(
                    mappedCopy, UpdateLinks: 0, ReadOnly: false,
                    IgnoreReadOnlyRecommended: true, AddToMru: false));
            // A read-only copy could not be saved back in place, so it is rejected before any
            // cells are changed.
            if ((bool)workbook.ReadOnly) throw new IOException($"Generated binary Excel copy is read-only: {copy}");
            // Manual calculation (-4135) keeps the workbook from recalculating on every write;
            // ranges and cells are calculated explicitly below instead.
            app.Calculation = -4135;
            // The baseline snapshot is taken before any edits and is compared twice: before saving
            // and after reopening the saved file.
            var original = Snapshot((object)workbook, patches, retained);
            var completed = new List<ManagedBoqRateLink>();
            // Despite its name, this list holds the opened breakdown workbooks, which stay open
            // until the copy is saved so that the external references can be calculated.
            var initialSheets = new List<dynamic>();
            // Patches are grouped case-insensitively by breakdown path, so each breakdown workbook
            // is opened only once.
            foreach (var group in patches.GroupBy(p => p.Target.WorkbookPath, StringComparer.OrdinalIgnoreCase))
            {
                token.ThrowIfCancellationRequested();
                var mappedBreakdown = pathScope.Map(group.Key);
                dynamic sources = retained.Keep(books.Open(mappedBreakdown, UpdateLinks: 0, ReadOnly: true,
                    IgnoreReadOnlyRecommended: true, AddToMru: false));
                initialSheets.Add(sources);
                // This is the copy's worksheet collection; the sheets edited below belong to the
                // copy, not to the breakdown.
                dynamic sourceSheets = retained.Keep(workbook.Worksheets);
                foreach (var sheetGroup in group.GroupBy(p => p.Source.SourceSheet, StringComparer.OrdinalIgnoreCase))
                {
                    dynamic target = retained.Keep(sourceSheets[sheetGroup.Key]);
                    // Only one header is written for each distinct (row, column) pair, even if
                    // several patches carry the same added header row.
                    foreach (var header in sheetGroup.Where(p => p.AddedHeaderRow > 0).DistinctBy(p => (p.AddedHeaderRow, p.AmountColumn)))
                        target.Cells[header.AddedHeaderRow, header.AmountColumn].Value2 = "Total Amount";
                    // A contiguous run is written with a single range assignment, which cuts down
                    // the number of COM round trips.
                    foreach (var run in ContiguousRuns(sheetGroup))
                    {
                        using var writeMeasure = PipelineTiming.Measure("Legacy Excel assign calculate and read rate");
                        token.ThrowIfCancellationRequested();
                        var column = OpenXmlWorkbookProbeService.ColumnName(run[0].Column);
                        var first = column + run[0].Source.SourceRow;
                        dynamic sourceRange = retained.Keep(target.Range[first + ":" + column + run[^1].Source.SourceRow]);
                        var formulas = new object[run.Length, 1];
                        for (var i = 0; i < run.Length; i++)
                        {
                            var rate = run[i].Target.Target;
                            // Makes the row absolute, turning "D12" into "D$12"; the "$" added at
                            // the next step makes it "$D$12".
                            var relative = string.Concat(rate.CellReference.TakeWhile(char.IsLetter)) + "$" +
                                string.Concat(rate.CellReference.SkipWhile(char.IsLetter));
                            var workbookText = Path.GetDirectoryName(mappedBreakdown) + "\\[" + Path.GetFileName(mappedBreakdown) + "]" + rate.SheetName;
                            var escaped = workbookText.Replace("'", "''", StringComparison.Ordinal);
                            // For example, breakdown C:\x\Rates.xlsx and sheet Bob's give
                            // 'C:\x\[Rates.xlsx]Bob''s'!$D$12, with quotes doubled inside the
                            // quoted name.
                            var reference = "'" + escaped + "'!$" + relative;
                            // When the cached rate is blank, the formula passes numbers through,
                            // shows an empty string for a blank source, and turns any other value
                            // into text.
                            formulas[i, 0] = rate.CachedRateIsBlank
                                ? $"=IF(ISNUMBER({reference}),{reference},IF(ISBLANK({reference}),\"\",{reference}&\"\"))"
                                : "=" + reference;
                        }
                        // A one-cell range takes a scalar formula, while a longer run takes the
                        // n-by-1 array.
                        sourceRange.Formula = run.Length == 1 ? formulas[0, 0] : formulas;
                        sourceRange.Calculate();
                        // Values and formulas are read back after calculation; RangeValue picks
                        // element i from whatever shape the range returns.
                        object cells = sourceRange.Value2;
                        object formulasRead = sourceRange.Formula;
                        for (var i = 0; i < run.Length; i++)
                        {
                            var patch = run[i];
                            var rate = patch.Target.Target;
                            var address = column + patch.Source.SourceRow;
                            // If the target has no cached rate, the item's final unit rate is used
                            // as the expected value.
                            var cached = rate.CachedRate ?? patch.Item.FinalUnitRate;
                            // A blank cached rate must evaluate to empty text; otherwise the value
                            // must parse as a decimal equal to the expected rate, so "12.50"
                            // matches a cached 12.5.
                            if (rate.CachedRateIsBlank
                                    ? !string.IsNullOrEmpty(Convert.ToString(RangeValue(cells, i), CultureInfo.InvariantCulture))
                                    : !decimal.TryParse(Convert.ToString(RangeValue(cells, i), CultureInfo.InvariantCulture),
                                        NumberStyles.Any, CultureInfo.InvariantCulture, out var sourceRate) || sourceRate != cached)
                                throw new InvalidDataException($"Native binary Excel rate cache differs: {patch.Source.SourceSheet}!{address}.");
                            dynamic formulaCell = retained.Keep(target.Cells[patch.Source.SourceRow, patch.AmountColumn]);
                            // An existing amount formula is handed to patch.Amount and left in
                            // place; a formula is written only into a cell that has none.
                            string? sourceTableFormula = formulaCell.HasFormula ? (string)formulaCell.Formula : null;
                            var amount = patch.Amount(sourceTableFormula);
                            if (!formulaCell.HasFormula) formulaCell.Formula = "=" + amount.Formula;
                            formulaCell.Calculate();
                            // The formula recorded is the one read back from the workbook, not the
                            // string built above.
                            completed.Add(new ManagedBoqRateLink(source, copy, "", patch.Source.SourceSheet, address,
                                Convert.ToString(RangeValue(formulasRead, i), CultureInfo.InvariantCulture), rate.SheetName, rate.CellReference,
                                rate.Discipline, patch.Item.Id, cached, group.Key, amount, null)
                            { CachedRateIsBlank = rate.CachedRateIsBlank });
                        }
                    }
                }
            }
            // If anything other than the intended cells changed, the copy fails here before it is
            // saved.
            if (!original.SequenceEqual(Snapshot((object)workbook, patches, retained)))
                throw new InvalidDataException("Binary Excel content, format, hierarchy or print settings changed outside intended rate cells.");
            using (PipelineTiming.Measure("Legacy Excel native save"))
            {
                // Saving in the workbook's own FileFormat keeps the copy in its original binary
                // format.
                workbook.SaveAs(mappedCopy, FileFormat: (int)workbook.FileFormat);
                workbook.Close(false);
                workbook = null;
            }
            // The breakdown workbooks are closed without saving only after the copy has been
            // written.
            foreach (var sources in initialSheets) sources.Close(false);
            // The rewrite works on the saved file on disk, using a map from each distinct
            // breakdown path to its mapped form.
            if (Path.GetExtension(copy).Equals(".xls", StringComparison.OrdinalIgnoreCase))
                NativeExcelExternalLinkPaths.RewriteXls(copy,
                    patches.Select(p => p.Target.WorkbookPath).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(path => path, pathScope.Map, StringComparer.OrdinalIgnoreCase));
            else if (Path.GetExtension(copy).Equals(".xlsb", StringComparison.OrdinalIgnoreCase))
                NativeExcelExternalLinkPaths.RewriteXlsb(copy,
                    patches.Select(p => p.Target.WorkbookPath).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(path => path, pathScope.Map, StringComparer.OrdinalIgnoreCase));
            // The saved copy is reopened read-only, so the checks below run against what was
            // actually written.
            workbook = retained.Keep(books.Open(mappedCopy, UpdateLinks: 0, ReadOnly: true,
                IgnoreReadOnlyRecommended: true, AddToMru: false));
            var final = Snapshot((object)workbook, patches, retained);
            if (!original.AsSpan().SequenceEqual(final.AsSpan()))
                throw new InvalidDataException("Saved binary Excel source preservation check failed.");
            foreach (var link in completed)
            {
                dynamic sheets = retained.Keep(workbook.Worksheets);
                dynamic sheet = retained.Keep(sheets[link.SourceSheet]);
                dynamic linked = retained.Keep(sheet.Range[link.SourceCell]);
                var f = Convert.ToString((object)linked.Formula, CultureInfo.InvariantCulture) ?? "";
                // The formula must name the bracketed breakdown file and sheet, and contain the
                // absolute cell, for example "!$D$12" for target D12.
                var target = ("[" + Path.GetFileName(link.BreakdownPath) + "]" + link.TargetSheet).Replace("'", "''", StringComparison.Ordinal);
                var relativeRef = "$" + string.Concat(link.TargetCell.TakeWhile(char.IsLetter)) + "$" + string.Concat(link.TargetCell.SkipWhile(char.IsLetter));
                if (!f.Contains(target, StringComparison.OrdinalIgnoreCase) ||
                    !f.Contains("!" + relativeRef, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Saved XLSB formula targets a different Breakdown workbook, sheet or rate.");
                if (link.Amount is { } amount)
                {
                    dynamic formulaCell = retained.Keep(sheet.Range[amount.Cell]);
                    // The saved amount formula is compared without its leading "=" and ignoring
                    // case.
                    if (!formulaCell.HasFormula || !string.Equals(((string)formulaCell.Formula).TrimStart('='), amount.Formula, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Saved XLSB line-total formula changed.");
                }
                // The reopened cell must still hold a formula, and its value must pass the same
                // blank or decimal check that was used before saving.
                if (!linked.HasFormula || (!link.CachedRateIsBlank &&
                    (!decimal.TryParse(Convert.ToString((object)linked.Value2, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var sourceRate) || sourceRate != link.CachedRate)) ||
                    (link.CachedRateIsBlank && !string.IsNullOrEmpty(Convert.ToString((object)linked.Value2, CultureInfo.InvariantCulture))))
                    throw new InvalidDataException("Saved binary Excel rate link or cached price failed verification.");
            }
            // The reopened workbook is still open here; the finally block closes it without saving
            // and quits the application even if that close throws.
            return completed;
        }
        finally { try { workbook?.Close(false); } finally { app.Quit(); } }
    }
}
