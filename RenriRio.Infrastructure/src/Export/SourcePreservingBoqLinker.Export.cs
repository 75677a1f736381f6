/*
 * Copies each original workbook that the selected items' source occurrences point to into the
 * output folder. It then edits each copy's OOXML package in place, so that exact source rows get a
 * formula linking to an added breakdown rate sheet. Occurrences are grouped by file, then by
 * sheet, then by row. Any group that cannot be linked gets a validation row explaining why, and
 * its original rate is kept. Manual additions are overlaid after the sheet pass, and the workbook,
 * relationship and content-type parts are written back last. The run ends by checking for missing
 * required links.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Produces complete copies of every original BOQ and writes pricing formulas only into
/// exact source rows.
/// </summary>
internal static partial class SourcePreservingBoqLinker
{
    public static SourcePreservingExportResult Export(
        ProjectState state,
        string outputRoot,
        MepDiscipline? discipline = null,
        WorkStage? workStage = null,
        CancellationToken token = default)
    {
        // The evaluation scope stays open for the whole export and is disposed when the method
        // returns.
        using var importEvidence = ItemDisciplineFirewall.BeginImportEvaluation();
        DisciplineIntegrityGuard.ValidateProjectState(state, token);
        // Validation runs before the snapshot and eligibility step, and all later reads use the
        // captured state rather than the caller's instance.
        state = ProjectSaveSnapshot.Capture(state);
        SourcePartitionRegistry.ApplyExportEligibility(state);
        Directory.CreateDirectory(outputRoot);
        var validations = new List<OriginalBoqValidationRow>();
        var warnings = new List<string>();
        var processed = 0;
        // Null discipline or stage filters mean no filtering. Each item is flattened into one
        // tuple per source occurrence. Files are grouped and sorted case-insensitively, so paths
        // that differ only in case form one group.
        var occurrenceGroups = state.MechanicalItems.Concat(state.ElectricalItems)
            .Where(item => discipline is null || item.Discipline == discipline)
            .Where(item => workStage is null || item.WorkStage == workStage)
            .SelectMany(item => item.SourceOccurrences.Select(occurrence => (Item: item, Occurrence: occurrence)))
            .GroupBy(row => row.Occurrence.SourceFile, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var generated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var prober = new OpenXmlWorkbookProbeService();
        var sourceIndex = 0;
        foreach (var bySource in occurrenceGroups)
        {
            OperationExecution.Checkpoint(token);
            // Progress runs from 5 to 95 percent across files. With 4 files, the third reports 5 +
            // 90 * 2 / 4 = 50. The post-increment makes sourceIndex - 1 the current file's
            // zero-based position.
            OperationExecution.Report("Exporting BOQ copies", Path.GetFileName(bySource.Key),
                5 + 90d * sourceIndex++ / Math.Max(1, occurrenceGroups.Length), sourceIndex - 1,
                occurrenceGroups.Length, "files");
            var source = bySource.Key;
            if (!File.Exists(source) || !Supported.Contains(Path.GetExtension(source), StringComparer.OrdinalIgnoreCase))
            {
                // Ordinary occurrences in an unreadable file are reported and skipped, but an
                // approved manual addition aborts the whole export instead.
                if (bySource.Any(row => row.Occurrence.ManualAdditionId is not null))
                    throw new InvalidDataException(
                        "An approved manual BOQ destination is unavailable or unsupported. " +
                        "No addition will be silently omitted.");
                foreach (var row in bySource)
                    validations.Add(Row(row, "Unavailable", "Source rate preserved",
                        "Source workbook is unavailable or is not an OOXML Excel workbook."));
                continue;
            }

            var destinationName = UniqueFileName(Path.GetFileName(source), generated);
            var destination = Path.Combine(outputRoot, destinationName);
            // File.Copy does not overwrite, so the name chosen against the generated set is what
            // keeps two sources with the same file name from colliding.
            File.Copy(source, destination);
            // Only the sheets this file's occurrences name are probed, and the probe reads the
            // untouched source. The limits equal Excel's maximum worksheet size, and the call
            // blocks on the asynchronous read.
            var probe = prober.ReadAsync(source,
                bySource.Select(r => r.Occurrence.SourceSheet).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                maximumRows: 1_048_576, maximumColumns: 16_384).GetAwaiter().GetResult();
            if (!probe.Succeeded)
            {
                if (bySource.Any(row => row.Occurrence.ManualAdditionId is not null))
                    throw new InvalidDataException(
                        "An approved manual BOQ destination is unavailable or unsupported. " +
                        "No addition will be silently omitted.");
                foreach (var row in bySource)
                    validations.Add(Row(row, "Unavailable", "Source rate preserved", probe.FailureReason ?? "Workbook could not be inspected."));
                // The copy has already been written at this point, so its path is recorded even
                // though nothing in it was linked.
                warnings.Add(destination);
                continue;
            }

            // The archive is disposed at the end of each file's iteration, which is when the
            // in-place edits are committed to the copy.
            using var archive = ZipFile.Open(destination, ZipArchiveMode.Update);
            var workbook = Load(archive, "xl/workbook.xml");
            var workbookRelationships = Load(archive, "xl/_rels/workbook.xml.rels");
            var contentTypes = Load(archive, "[Content_Types].xml");
            // Breakdown rate sheets are added once per distinct item in this file, keyed by item
            // id. Rows whose item is absent from this map are reported as unmatched.
            var breakdownRates = AddBreakdownRateSheets(archive, workbook, workbookRelationships, contentTypes,
                bySource.Select(row => row.Item).DistinctBy(item => item.Id).ToArray(),
                state.PricingCurrency);
            // Maps relationship id to a normalized part path. Relationships without an Id are
            // skipped, so ordinal lookup on a sheet's r:id resolves to an archive entry name.
            var relationships = workbookRelationships.Root!
                .Elements(PackageRelationships + "Relationship")
                .Where(relationship => relationship.Attribute("Id") is not null)
                .ToDictionary(relationship => (string)relationship.Attribute("Id")!,
                    relationship => NormalizeWorksheetTarget((string)relationship.Attribute("Target")!), StringComparer.Ordinal);
            var sheetsByName = workbook.Descendants(Main + "sheet")
                .ToDictionary(sheet => (string)sheet.Attribute("name")!, sheet => sheet, StringComparer.OrdinalIgnoreCase);
            foreach (var sheetGroup in bySource.GroupBy(row => row.Occurrence.SourceSheet, StringComparer.OrdinalIgnoreCase))
            {
                var sheetData = probe.Sheets.FirstOrDefault(candidate =>
                    string.Equals(candidate.Name, sheetGroup.Key, StringComparison.OrdinalIgnoreCase));
                // A sheet must be present both in the probe result and in workbook.xml, because
                // the probe supplies cell data and the XML supplies the part to edit.
                if (sheetData is null || !sheetsByName.TryGetValue(sheetGroup.Key, out var sheetElement))
                {
                    foreach (var row in sheetGroup)
                        validations.Add(Row(row, "Unavailable", "Source rate preserved", "Exact source sheet was not found."));
                    continue;
                }
                var relationshipId = (string?)sheetElement.Attribute(OfficeRelationships + "id");
                // The chain from sheet element to relationship id to target to archive entry must
                // be complete, or the sheet is reported invalid.
                if (relationshipId is null || !relationships.TryGetValue(relationshipId, out var part) ||
                    archive.GetEntry(part) is null)
                {
                    foreach (var row in sheetGroup)
                        validations.Add(Row(row, "Unavailable", "Source rate preserved", "Source worksheet relationship is invalid."));
                    continue;
                }

                var worksheet = Load(archive, part);
                var sheet = new PricingSheet(worksheet, sheetData);
                // Fallback rate column, used only when an occurrence carries no positive rate
                // column of its own.
                var rateColumn = DetectRateColumn(sheetData);
                // Only same-discipline, non-manual occurrences are linked here. Manual ones are
                // handled by the overlay. Rows are processed in ascending row number.
                foreach (var rowGroup in sheetGroup.Where(row =>
                    row.Occurrence.SourceDiscipline == row.Item.Discipline &&
                    row.Occurrence.ManualAdditionId is null)
                    .GroupBy(row => row.Occurrence.SourceRow).OrderBy(group => group.Key))
                {
                    OperationExecution.Checkpoint(token);
                    var mappedRows = rowGroup.Where(row => row.Occurrence.SourceDiscipline == row.Item.Discipline).ToArray();
                    if (mappedRows.Length != rowGroup.Count())
                    {
                        foreach (var row in rowGroup.Except(mappedRows))
                            validations.Add(Row(row, "Discipline blocked", "Source rate preserved", "Source occurrence discipline does not match its canonical item."));
                    }
                    var items = mappedRows.Select(r => r.Item).DistinctBy(item => item.Id).ToArray();
                    // Two distinct items on one source row would compete for the same cell, so
                    // neither is written.
                    if (items.Length != 1)
                    {
                        foreach (var row in mappedRows)
                            validations.Add(Row(row, "Ambiguous", "Source rate preserved", "More than one canonical item maps to the same exact source row."));
                        continue;
                    }

                    var item = items[0];
                    DisciplineIntegrityGuard.ValidatePriceLink(item, item.Discipline, item.Description);
                    if (!item.IsBaseTenderScope)
                    {
                        foreach (var row in mappedRows)
                            validations.Add(Row(row, "Commercial scope review", "Source rate preserved",
                                "Optional, alternative, excluded or by-others scope is not linked into the base tender. Review its original commercial structure."));
                        continue;
                    }
                    if (!breakdownRates.TryGetValue(item.Id, out var rateLink))
                    {
                        foreach (var row in mappedRows)
                            validations.Add(Row(row, "Unmatched", "Source rate preserved", "No same-discipline Breakdown rate row exists."));
                        continue;
                    }

                    // Use the first occurrence's exact rate column when it is known.
                    var rateCell = mappedRows[0].Occurrence.SourceRateColumn;
                    // A positive occurrence column wins. Otherwise the detected column is used,
                    // with "Unit Rate" passed as its header.
                    var targetColumn = sheet.PricingColumn(rateCell > 0 ? rateCell : rateColumn, "Unit Rate");
                    var targetCell = $"{OpenXmlWorkbookProbeService.ColumnName(targetColumn)}{rowGroup.Key}";
                    // A missing target row stops the entire export rather than producing a partial
                    // link.
                    if (!sheet.Rows.ContainsKey(rowGroup.Key))
                        throw new InvalidDataException(
                            $"Required source row is missing: {source} · {sheetGroup.Key}!{rowGroup.Key}.");
                    // Embedded apostrophes in the sheet name are doubled for a quoted reference,
                    // so sheet A'B, row 7 becomes 'A''B'!$D$7. The reference is absolute on column
                    // D.
                    SetFormula(sheet, rowGroup.Key, targetColumn,
                        $"'{rateLink.SheetName.Replace("'", "''", StringComparison.Ordinal)}'!$D${rateLink.Row}",
                        item.FinalUnitRate);
                    SetSourceLineTotal(sheet, rowGroup.Key, targetColumn, mappedRows[0].Occurrence, item.FinalUnitRate);
                    foreach (var row in mappedRows)
                        validations.Add(Row(row, "Exact occurrence", "Formula linked",
                            $"{row.Occurrence.SourceSheet}!{targetCell} → '{rateLink.SheetName}'!$D${rateLink.Row}"));
                    // Counts linked row groups, not occurrences, so three occurrences on one row
                    // add one.
                    processed++;
                }
                // Subtotals are finalized only after every row of the sheet is written, and before
                // the worksheet part replaces the original.
                sheet.FinalizeSubtotals();

                Replace(archive, part, worksheet);
            }
            // Overlay link counts are added to the same total. The id set limits the overlay to
            // items that occur in this source file.
            processed += ApplyManualOverlay(archive, workbook, workbookRelationships, state,
                source, destination, item => AdditionRateResolver(item, breakdownRates, destination), managed: null, validations,
                new HashSet<Guid>(bySource.Select(row => row.Item.Id)));
            // Recalculation may change workbook, relationships and content types, so those three
            // parts, already changed by the added rate sheets, are written back only after it.
            ForceRecalculation(workbook, workbookRelationships, contentTypes, archive);
            Replace(archive, "xl/workbook.xml", workbook);
            Replace(archive, "xl/_rels/workbook.xml.rels", workbookRelationships);
            Replace(archive, "[Content_Types].xml", contentTypes);
            warnings.Add(destination);
        }
        // Runs once after every file is copied, so a failure here leaves the copies already in the
        // output folder.
        ThrowOnMissingRequiredLinks(validations, outputRoot);
        // Unclassified items are appended after the required-link check and ignore the discipline
        // and stage filters. They are always reported as blocked with their rate preserved.
        foreach (var unclassified in state.UnclassifiedItems)
            validations.Add(new OriginalBoqValidationRow(Path.GetFileName(unclassified.SourceFile),
                unclassified.SourceSheet, unclassified.SourceRow, unclassified.DetectedDiscipline.ToString(),
                unclassified.Description, "Discipline blocked", "Source rate preserved", unclassified.Reason));
        // Warnings hold the paths of copied output files, including copies whose probe failed.
        return new SourcePreservingExportResult(warnings, validations, processed);
    }
}
