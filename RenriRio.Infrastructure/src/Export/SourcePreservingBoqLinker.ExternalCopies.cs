/*
 * Copies every original BOQ workbook that the project's Mechanical and Electrical items point to,
 * plus any listed originals, into the output folder. In each copy, base-tender rate cells are
 * replaced with formulas that read a Final Unit Rate cell in an external breakdown workbook.
 * Legacy .xls/.xlsb copies are patched through LegacyExcelRateLinker using a probe of the source.
 * OOXML copies are edited directly as a zip package, one worksheet at a time, adding one
 * external-link part per target workbook. Each occurrence gets a validation row saying whether it
 * was linked or why its source rate was kept, and managed link records are collected. An optional
 * transaction journal lets a rerun reuse copies it already recorded, and repair mode rebuilds a
 * single copy at a fixed destination.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Copies each reviewed BOQ and makes formula-only edits on its exact worksheet/row.
/// The original BOQ is never saved/modified; missing formats falls back to source values.
/// </summary>
internal static partial class SourcePreservingBoqLinker
{
    /// <summary>Optional exact-occurrence target resolver, e.g. the visible Fixture/Device
    /// Variant row selected before export. When null, the canonical item's stored link remains
    /// the only BOQ target.</summary>
    public static ExternalBoqExportResult ExportExternalLinkedCopies(ProjectState state, IReadOnlyCollection<string> originalBoqFiles,
        string outputRoot, string projectRoot, string breakdownPath,
        IReadOnlyDictionary<Guid, BreakdownRateTarget> rateTargets, CancellationToken cancellationToken = default, PackageExportTransaction? transaction = null,
        string? journalScope = null,
        Func<BoqItem, SourceOccurrence, OccurrenceRateTarget?>? resolveTarget = null,
        IReadOnlyDictionary<string, string>? sourceRelativePaths = null,
        (string Source, string Destination)? repair = null)
    {
        // The timing scope stays open until the method returns, so it covers every file, including
        // the final checks.
        using var timing = PipelineTiming.Measure("BOQ copy and link patching");
        // The returned scope is held for the whole method, so all validation and patching below
        // run inside it.
        using var _ = ItemDisciplineFirewall.BeginImportEvaluation();
        OperationExecution.Report("Validating BOQ ownership", "Checking source and Mechanical / Electrical identities", 0, 0, 0, "steps");
        // Project-wide validation runs before the output folder or any copy is created, so a
        // failure leaves nothing written.
        DisciplineIntegrityGuard.ValidateProjectState(state, cancellationToken);
        Directory.CreateDirectory(outputRoot);
        var validation = new List<OriginalBoqValidationRow>();
        var outputs = new List<string>();
        // Maps each processed source path to its final copy path; returned to callers as the
        // old-to-new path table.
        var oldToNew = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var totalLinkedRows = 0;
        var managed = new List<ManagedBoqRateLink>();
        var probe = new OpenXmlWorkbookProbeService();
        // One pair per item occurrence: an item with three source occurrences contributes three
        // pairs.
        var pairs = state.MechanicalItems.Concat(state.ElectricalItems)
            .SelectMany(item => item.SourceOccurrences.Select(source => (Item: item, Source: source))).ToArray();
        // This check runs before the repair filter, so a missing source anywhere in the project
        // also stops a repair run.
        foreach (var pair in pairs.Where(p => !File.Exists(p.Source.SourceFile)))
            throw new InvalidDataException($"Required BOQ link source is unavailable: {pair.Source.SourceFile} · {pair.Source.SourceSheet}!{pair.Source.SourceRow}. Restore or relink that original workbook before exporting.");
        // In repair mode, only occurrences whose full path matches the repaired source are kept.
        if (repair.HasValue) pairs = pairs.Where(p => string.Equals(Path.GetFullPath(p.Source.SourceFile), Path.GetFullPath(repair.Value.Source), StringComparison.OrdinalIgnoreCase)).ToArray();
        var rowsByFile = pairs.ToLookup(p => p.Source.SourceFile, StringComparer.OrdinalIgnoreCase);
        // Listed originals with no occurrences are still included, so they are copied unchanged;
        // in repair mode only the repaired original is kept. The case-insensitive sort fixes the
        // processing order, which also fixes how destination collisions are resolved.
        var selectedFiles = originalBoqFiles.Where(File.Exists).Select(Path.GetFullPath)
            .Where(path => !repair.HasValue || string.Equals(path, Path.GetFullPath(repair.Value.Source), StringComparison.OrdinalIgnoreCase))
            .Concat(pairs.Select(p => p.Source.SourceFile)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        // Only the first candidate for a path is used later, as a fallback relative path when a
        // file has no occurrences.
        var candidatesByFile = state.Candidates.ToLookup(c => c.File.FullPath, StringComparer.OrdinalIgnoreCase);
        var processed = 0;
        // With no resolver, the target comes from rateTargets by item id and always points at
        // breakdownPath; an item missing from rateTargets yields null, which callers report as
        // unmatched.
        OccurrenceRateTarget? ResolveRateTarget(BoqItem item, SourceOccurrence source) =>
            resolveTarget is null
                ? (rateTargets.TryGetValue(item.Id, out var target) ? new OccurrenceRateTarget(breakdownPath, target) : null)
                : resolveTarget(item, source);
        foreach (var sourcePath in selectedFiles)
        {
            // The counter is incremented after its value is read, so with four files the reported
            // progress is 0, 25, 50 and 75 percent.
            OperationExecution.Report("Linking BOQ copies", Path.GetFileName(sourcePath), 100.0 * processed++ / Math.Max(1, selectedFiles.Length), processed - 1, selectedFiles.Length, "files");
            cancellationToken.ThrowIfCancellationRequested();
            // Appending the scope after the U+001F separator gives the same source a separate
            // journal entry under each scope.
            var journalKey = journalScope is null ? sourcePath : sourcePath + "\u001f" + journalScope;
            var sourceRows = rowsByFile[sourcePath].ToArray();
            var candidate = candidatesByFile[sourcePath].FirstOrDefault();
            var candidatePath = candidate?.File.RelativePath ?? string.Empty;
            // The first occurrence's relative path wins; a file with no occurrences falls back to
            // its candidate's path, or empty if there is none.
            var rowPath = sourceRows.Length == 0 ? candidatePath : sourceRows[0].Source.SourceRelativePath;
            // When an explicit map is given, it must contain every selected path, or the indexer
            // throws.
            var relative = sourceRelativePaths is null
                ? ResolveBoqRelativePath(sourcePath, rowPath, projectRoot, preserveContainers: false)
                : sourceRelativePaths[sourcePath];
            var destination = SafeDestination(outputRoot, relative);
            // Destination precedence: the repair destination comes first, then the single file
            // already journaled under this key. Otherwise the collision rule applies, unless that
            // path is already pending in the staging folder, in which case it is kept as is.
            if (repair.HasValue) destination = repair.Value.Destination;
            else if (transaction?.Journal.Boqs.TryGetValue(journalKey, out var repairable) == true) destination = repairable.Files.Single();
            else if (transaction is null || !transaction.Journal.Pending.Contains(Path.GetRelativePath(transaction.Journal.StagingFolder, destination), StringComparer.OrdinalIgnoreCase))
                destination = ResolveCollision(destination, sourcePath);
            // A journaled copy is reused as it stands: its recorded outputs, validation and links
            // are merged, and the file is not copied or patched again.
            if (transaction?.ReuseBoq(journalKey, sourcePath, destination, out var repaired) == true)
            {
                outputs.AddRange(repaired.Files); validation.AddRange(repaired.Validation); managed.AddRange(repaired.ManagedLinks);
                totalLinkedRows += repaired.LinkedRows; oldToNew[sourcePath] = destination;
                continue;
            }
            // The source is hashed before any work so the journal can later detect whether the
            // original changed; without a transaction the hash is empty.
            var sourceHashBeforePatch = transaction is null ? "" : PackageExportTransaction.Hash(sourcePath);
            transaction?.Prepare(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // A file already at the destination is not overwritten; it is patched as found.
            if (!File.Exists(destination)) File.Copy(sourcePath, destination, overwrite: false);
            // These start indexes mark where this file's validation and link entries begin, so
            // RecordBoqRows journals only this file's slice.
            var validationStart = validation.Count;
            var managedStart = managed.Count;
            oldToNew[sourcePath] = destination;
            if (!outputs.Contains(destination, StringComparer.OrdinalIgnoreCase)) outputs.Add(destination);
            // Every branch below ends by calling this: the copy is checked against its source,
            // then this file's slice is journaled. Its linked-row count is the number of managed
            // links added for this file.
            void RecordBoqRows()
            {
                SourceIntegrity.ValidateCopy(sourcePath, destination, journalKey);
                transaction?.RecordBoq(journalKey, sourcePath, destination, new ExternalBoqExportResult([destination], validation.Skip(validationStart).ToArray(),
                    managed.Count - managedStart, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [sourcePath] = destination }, managed.Skip(managedStart).ToArray()), sourceHashBeforePatch);
            }
            // A listed original with no occurrences stays an unchanged copy.
            if (sourceRows.Length == 0) { RecordBoqRows(); continue; }
            var extension = Path.GetExtension(sourcePath);
            // Mixed-discipline items can only be added in an OOXML copy, so this check throws
            // before any binary patching touches the destination.
            if (sourceRows.Any(p => p.Item.Discipline == MepDiscipline.Mixed) && !Supported.Contains(extension, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("Manual BOQ additions require an OOXML export destination (.xlsx/.xlsm). The original binary workbook has not been changed.");
            if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase) || extension.Equals(".xlsb", StringComparison.OrdinalIgnoreCase))
            {
                // The probe reads every sheet (null selection). The two limits equal Excel's
                // maximum row and column counts. The async read is awaited synchronously.
                var probeResult = probe.ReadAsync(sourcePath, null, 1_048_576, 16_384, cancellationToken).GetAwaiter().GetResult();
                if (!probeResult.Succeeded) throw new InvalidDataException("Cannot validate legacy BOQ: " + sourcePath);
                var patches = new List<LegacyExcelRateLinker.Patch>();
                // Detected columns are reduced by one for the legacy linker. LastRow is the
                // highest probed row index minus one, or 0 when no rows were read; for example,
                // rows 1 to 40 give 39.
                var layouts = probeResult.Sheets.ToDictionary(sheet => sheet.Name, sheet => (
                    Qty: sheet.DetectedQuantityColumn - 1, OriginalAmount: sheet.DetectedAmountColumn - 1, LastAmount: sheet.DetectedAmountColumn - 1,
                    LastRow: Math.Max(0, sheet.Rows.Select(row => row.RowIndex - 1).DefaultIfEmpty(-1).Max())), StringComparer.OrdinalIgnoreCase);
                // Each sheet and row location must belong to exactly one item id. Several
                // occurrences of the same item at one cell collapse into one patch, but two items
                // sharing a cell abort the export.
                foreach (var sheetGroup in sourceRows.GroupBy(p => (p.Source.SourceSheet, p.Source.SourceRow)))
                {
                    var source = sheetGroup.Select(p => p.Item.Id).Distinct().Count() == 1 ? sheetGroup.First().Source
                        : throw new InvalidDataException($"Ambiguous binary Excel source owner: {sourcePath} · {sheetGroup.Key}.");
                    var group = sheetGroup.First().Item;
                    // A default source discipline means unspecified and passes; any explicit value
                    // must equal the item's discipline.
                    if (source.SourceDiscipline != default && source.SourceDiscipline != group.Discipline) throw new InvalidDataException("Binary Excel source discipline conflicts with its pricing item.");
                    // Items outside the base tender keep their source rate and get a review row
                    // instead of a patch.
                    if (!group.IsBaseTenderScope)
                    {
                        validation.Add(Row((group, source), "Commercial scope review", "Source rate preserved", "Optional or excluded commercial scope is not linked."));
                        continue;
                    }
                    // This uses the same selection rule as ResolveRateTarget.
                    var resolved = resolveTarget is null
                        ? (rateTargets.TryGetValue(group.Id, out var target) ? new OccurrenceRateTarget(breakdownPath, target) : null)
                        : resolveTarget(group, source);
                    var sheet = probeResult.Sheets.SingleOrDefault(candidate => candidate.Name.Equals(source.SourceSheet, StringComparison.OrdinalIgnoreCase));
                    // The occurrence's own rate column wins; otherwise it is detected from the
                    // sheet. A missing sheet gives 0, which the next check turns into an error.
                    var destinationColumn = source.SourceRateColumn > 0 ? source.SourceRateColumn : sheet is null ? 0 : DetectRateColumn(sheet);
                    // Unlike the OOXML path, which records a preserved-rate row, an unresolved
                    // binary destination aborts the whole export.
                    if (resolved is null || resolved.Target.Discipline != group.Discipline || destinationColumn <= 0 || sheet is null) throw new InvalidDataException($"Missing deterministic binary Excel price destination: {sourcePath} · {source.SourceSheet}!{source.SourceRow}.");
                    var layout = layouts[sheet.Name];
                    var sourceQty = source.SourceQuantityColumn > 0 ? source.SourceQuantityColumn : layout.Qty;
                    var sourceAmount = source.SourceAmountColumn > 0 ? source.SourceAmountColumn : layout.OriginalAmount;
                    // A quantity column is required and must differ from the rate column it would
                    // multiply.
                    if (sourceQty <= 0 || sourceQty == destinationColumn) throw new InvalidDataException($"Quantity column requires review: {sourcePath} · {sheet.Name}.");
                    // When no usable amount column exists, or it collides with the quantity or
                    // rate column, one column past the layout's last amount column is used and a
                    // header row is recorded. For example, if LastAmount is 6, the new column is
                    // 7.
                    var addedHeader = sourceAmount <= 0 || sourceAmount == sourceQty || sourceAmount == destinationColumn;
                    if (addedHeader) sourceAmount = layout.LastAmount + 1; // add one source-sheet column
                    patches.Add(new(group, source, resolved, destinationColumn) { QuantityColumn = sourceQty, AmountColumn = sourceAmount, AddedHeaderRow = addedHeader ? layout.LastRow : 0 });
                }
                if (patches.Count > 0)
                {
                    // The links returned by the legacy linker count as linked rows and join the
                    // managed links.
                    var appended = LegacyExcelRateLinker.Apply(sourcePath, destination, patches, cancellationToken);
                    managed.AddRange(appended); totalLinkedRows += appended.Count;
                    foreach (var patch in patches) validation.Add(Row((patch.Item, patch.Source), "Exact occurrence", "External formula linked", "Native binary Excel rate link verified with preserved source layout."));
                }
                RecordBoqRows();
                continue;
            }
            // Any other format outside the supported OOXML set is kept as an unchanged copy, and
            // each occurrence is marked preserved.
            if (!Supported.Contains(Path.GetExtension(sourcePath), StringComparer.OrdinalIgnoreCase))
            {
                foreach (var pair in sourceRows)
                    validation.Add(Row(pair, "Exact source", "Source rate preserved", "Original workbook format cannot be safely formula-patched; the binary source was copied unchanged."));
                RecordBoqRows();
                continue;
            }
            // Only the sheets named by this file's occurrences are probed.
            var workbook = probe.ReadAsync(sourcePath, rowsByFile[sourcePath]
                .Select(pair => pair.Source.SourceSheet).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), 1_048_576, 16_384, cancellationToken).GetAwaiter().GetResult();
            if (!workbook.Succeeded)
            {
                foreach (var pair in sourceRows) validation.Add(Row(pair, "Unavailable", "Source rate preserved", workbook.FailureReason ?? "Workbook could not be inspected."));
                RecordBoqRows();
                continue;
            }
            // The package is disposed explicitly before RecordBoqRows, so the copy check reads the
            // finished file. The using declaration still closes it if an exception is thrown.
            using var archive = ZipFile.Open(destination, ZipArchiveMode.Update);
            var workbookXml = Load(archive, "xl/workbook.xml");
            var workbookRelationships = Load(archive, "xl/_rels/workbook.xml.rels");
            var contentTypes = Load(archive, "[Content_Types].xml");
            // Maps internal relationship ids to normalized part paths; external targets are
            // excluded, so a sheet pointing outside the package fails the relationship check
            // below.
            var sourceRelationships = workbookRelationships.Root!.Elements(PackageRelationships + "Relationship")
                .Where(node => (string?)node.Attribute("TargetMode") != "External")
                .ToDictionary(node => (string)node.Attribute("Id")!, node => NormalizeWorksheetTarget((string)node.Attribute("Target")!), StringComparer.Ordinal);
            var sourceSheetTargets = workbookXml.Descendants(Main + "sheet")
                .ToDictionary(node => (string)node.Attribute("name")!, StringComparer.OrdinalIgnoreCase);
            // Collects, per external workbook, every rate target this file resolves to, so the
            // single link part created for that workbook covers all cells this file references.
            var externalTargets = rowsByFile[sourcePath]
                .Select(pair => ResolveRateTarget(pair.Item, pair.Source))
                .OfType<OccurrenceRateTarget>().GroupBy(target => target.WorkbookPath, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Select(item => item.Target).ToArray(), StringComparer.OrdinalIgnoreCase);
            // Caches each external workbook's link index. A link is created lazily, only when the
            // first row that needs that workbook is linked.
            var externalBookIndexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var linkProcessed = 0;
            foreach (var sheetGroup in rowsByFile[sourcePath].GroupBy(p => p.Source.SourceSheet, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var sheet = workbook.Sheets.FirstOrDefault(s => s.Name.Equals(sheetGroup.Key, StringComparison.OrdinalIgnoreCase));
                // A sheet must be found both by the probe and in workbook.xml, or all of its
                // occurrences keep their source rates.
                if (sheet is null || !sourceSheetTargets.TryGetValue(sheetGroup.Key, out var sheetNode))
                {
                    foreach (var pair in sheetGroup) validation.Add(Row(pair, "Unavailable", "Source rate preserved", "Exact source worksheet was not found."));
                    continue;
                }
                var relationship = (string?)sheetNode.Attribute(OfficeRelationships + "id");
                // The relationship id must exist, map to an internal target, and name a part
                // present in the package.
                if (relationship is null || !sourceRelationships.TryGetValue(relationship, out var target)
                    || archive.GetEntry(target) is null)
                {
                    foreach (var pair in sheetGroup) validation.Add(Row(pair, "Unavailable", "Source rate preserved", "Source worksheet relationship is invalid."));
                    continue;
                }
                var sheetManagedStart = managed.Count;
                var sheetXml = Load(archive, target);
                var pricing = new PricingSheet(sheetXml, sheet);
                var key = DetectRateColumn(sheet);
                using (PipelineTiming.Measure("BOQ worksheet formula patching"))
                {
                    // Mixed-discipline items are left to the manual overlay below. Rows are
                    // processed in ascending order.
                    foreach (var sourceRowGroup in sheetGroup.Where(p => p.Item.Discipline != MepDiscipline.Mixed).GroupBy(p => p.Source.SourceRow).OrderBy(g => g.Key))
                    {
                        OperationExecution.Checkpoint(cancellationToken);
                        // Reports on the first row and every 128th row after it. For example, with
                        // four files, halfway through the second file the overall progress is 100
                        // × (1 + 0.5) / 4 = 37.5 percent.
                        if (linkProcessed++ % 128 == 0) OperationExecution.Report("Linking BOQ copies", $"{Path.GetFileName(sourcePath)} · {sheetGroup.Key} · {linkProcessed:N0} / {sourceRows.Length:N0}", 100.0 * (processed - 1 + (double)linkProcessed / Math.Max(1, sourceRows.Length)) / Math.Max(1, selectedFiles.Length), linkProcessed, sourceRows.Length, "rows");
                        // Occurrences whose explicit discipline conflicts with their item are
                        // reported here and excluded from linking.
                        var rowGroup = sourceRowGroup.Where(p => p.Source.SourceDiscipline == default || p.Source.SourceDiscipline == p.Item.Discipline).ToArray();
                        foreach (var conflict in sourceRowGroup.Except(rowGroup))
                            validation.Add(Row(conflict, "Discipline blocked", "Source rate preserved", "Source occurrence discipline conflicts with the canonical item."));
                        var distinctItems = rowGroup.Select(pair => pair.Item).DistinctBy(item => item.Id).ToArray();
                        // Zero items (every occurrence conflicted) or several items means the row
                        // is not linked. When rowGroup is empty, no ambiguity row is added,
                        // because the conflicts were already reported.
                        if (distinctItems.Length != 1) { foreach (var ambiguous in rowGroup) validation.Add(Row(ambiguous, "Ambiguous", "Source rate preserved", "The exact source row does not resolve to one canonical Breakdown item.")); continue; }
                        var item = distinctItems[0];
                        DisciplineIntegrityGuard.ValidatePriceLink(item, item.Discipline, item.Description);
                        if (!item.IsBaseTenderScope)
                        {
                            foreach (var optional in rowGroup)
                                validation.Add(Row(optional, "Commercial scope review", "Source rate preserved", "Optional, alternative, excluded or by-others scope is not linked into the base tender. Review its original commercial structure."));
                            continue;
                        }
                        // The target is resolved from the first remaining occurrence on the row.
                        var rateTarget = ResolveRateTarget(item, rowGroup[0].Source);
                        var rate = rateTarget?.Target;
                        if (rate is null || rate.Discipline != item.Discipline)
                        {
                            foreach (var unmatched in rowGroup)
                                validation.Add(Row(unmatched, "Unmatched", "Source rate preserved", "No same-discipline Final Unit Rate target exists."));
                            continue;
                        }
                        // Holds the distinct explicit rate columns from the row's occurrences.
                        // Exactly one is used directly; with none, the sheet's "Unit Rate" pricing
                        // column is looked up.
                        var qtyColumns = rowGroup.Select(p => p.Source.SourceRateColumn).Where(c => c > 0).Distinct().ToArray();
                        var qtyColumn = qtyColumns.Length == 1 ? qtyColumns[0] : pricing.PricingColumn(key, "Unit Rate");
                        // Several explicit columns are reported as ambiguous; a missing column is
                        // reported under the exact-occurrence label.
                        if (qtyColumn <= 0 || qtyColumns.Length > 1)
                        {
                            foreach (var ambiguous in rowGroup) validation.Add(Row(ambiguous, qtyColumns.Length > 1 ? "Ambiguous" : "Exact occurrence", "Source rate preserved", "A deterministic Unit Rate column was not available."));
                            continue;
                        }
                        int activeExternalIndex;
                        var workbookPath = rateTarget!.WorkbookPath;
                        if (!externalBookIndexes.TryGetValue(workbookPath, out activeExternalIndex))
                        {
                            activeExternalIndex = EnsureExternalWorkbookLink(archive, workbookXml, workbookRelationships, contentTypes,
                                destination, workbookPath, externalTargets[workbookPath]);
                            externalBookIndexes.Add(workbookPath, activeExternalIndex);
                        }
                        string formula = ExternalFormula(activeExternalIndex, rate);
                        // The cached value shown before recalculation is the target's cached rate,
                        // falling back to the item's final unit rate. A blank cached target writes
                        // no value.
                        var activeRate = rate.CachedRate ?? item.FinalUnitRate;
                        // A row missing from the parsed sheet aborts the whole export rather than
                        // leaving a partial link.
                        if (!pricing.Rows.ContainsKey(sourceRowGroup.Key)) throw new InvalidDataException($"Required source row is missing: {sourcePath} · {sheetGroup.Key}!{sourceRowGroup.Key}.");
                        SetFormula(pricing, sourceRowGroup.Key, qtyColumn, formula, rate.CachedRateIsBlank ? null : activeRate);
                        // The returned line-total record is stored on the managed link so its
                        // cached value can be updated after subtotals are finalized.
                        var sourceAmount = SetSourceLineTotal(pricing, sourceRowGroup.Key, qtyColumn, rowGroup[0].Source, rate.CachedRateIsBlank ? null : activeRate);
                        var destinationAddress = $"{OpenXmlWorkbookProbeService.ColumnName(qtyColumn)}{sourceRowGroup.Key}";
                        managed.Add(new(sourcePath, destination, target, sheetGroup.Key, destinationAddress, formula, rate.SheetName,
                            rate.CellReference, rate.Discipline, item.Id, activeRate, workbookPath, sourceAmount) { CachedRateIsBlank = rate.CachedRateIsBlank });
                        foreach (var pair in rowGroup) validation.Add(Row(pair, "Exact occurrence", "External formula linked", $"{pair.Source.SourceSheet}!{destinationAddress} → [{Path.GetFileName(workbookPath)}]{rate.SheetName}!${rate.CellReference}"));
                        // Counts one per linked source row, however many occurrences share that
                        // row.
                        totalLinkedRows++;
                    }
                    // These are the links created for this worksheet only.
                    var sheetManaged = managed.GetRange(sheetManagedStart, managed.Count - sheetManagedStart);
                    if (sheetManaged.Count > 0)
                    {
                        // Cache invalidations for the whole sheet, and any added pricing headers,
                        // are stored only on the sheet's first link.
                        var sheetInvalidations = InvalidateMonetaryCaches(sheetXml, sheetGroup.Key, sheetManaged.SelectMany(link => link.InvalidatedCaches ?? []).Where(value => value.Length > 0));
                        managed[sheetManagedStart] = sheetManaged[0] with { InvalidatedCaches = sheetInvalidations, Amount = sheetManaged[0].Amount with { AddedHeaders = AddedPricingHeaders(sheetXml, sheet) } };
                        // After subtotals are recomputed, each of this worksheet's links whose
                        // amount cell appears among the totals takes the final total as its cached
                        // value.
                        var finalizedTotals = pricing.FinalizeSubtotals();
                        if (finalizedTotals.Count > 0)
                            for (var managedIndex = sheetManagedStart; managedIndex < managed.Count; managedIndex++)
                                if (managed[managedIndex].WorksheetPart == target && managed[managedIndex].Amount is { } sourceAmount
                                    && finalizedTotals.TryGetValue(sourceAmount.Cell, out var finalTotal))
                                    managed[managedIndex] = managed[managedIndex] with { Amount = sourceAmount with { CachedValue = finalTotal } };
                    }
                    // Persist this exact worksheet once, after every selected row has been staged.
                    Replace(archive, target, sheetXml);
                }
            }
            // Adds the Mixed-discipline manual rows. Their rates come from rateTargets by item id,
            // which throws for an id that is missing. They always link to breakdownPath, sharing
            // the link index cache with the rows above.
            totalLinkedRows += ApplyManualOverlay(archive, workbookXml, workbookRelationships, state, sourcePath, destination,
                item =>
                {
                    var target = rateTargets[item.Id];
                    if (!externalBookIndexes.TryGetValue(breakdownPath, out var index))
                        externalBookIndexes.Add(breakdownPath, index = EnsureExternalWorkbookLink(archive, workbookXml, workbookRelationships, contentTypes, destination, breakdownPath, [target]));
                    return new AdditionRate(ExternalFormula(index, target), target.CachedRate ?? item.FinalUnitRate, target.SheetName, target.CellReference, breakdownPath, target.CachedRateIsBlank);
                },
                managed, validation, sourceRows.Select(p => p.Item.Id).ToHashSet());
            // workbook.xml, its relationships and the content types may have been changed by every
            // added external link, so they are written once, after all sheets and the overlay.
            ForceRecalculation(workbookXml, workbookRelationships, contentTypes, archive);
            Replace(archive, "xl/workbook.xml", workbookXml);
            Replace(archive, "xl/_rels/workbook.xml.rels", workbookRelationships);
            Replace(archive, "[Content_Types].xml", contentTypes);
            // Closing the package writes the updated parts to disk before the copy is checked and
            // journaled.
            archive.Dispose();
            RecordBoqRows();
        }
        // Runs once after every file, over the validation rows from all of them.
        ThrowOnMissingRequiredLinks(validation, outputRoot);
        // RegenerateCopy reruns this method in repair mode for one source, with no transaction or
        // journal scope, so it is offered only outside repair mode. RecordRepairedCopy checks a
        // repaired copy and journals it against the current source hash.
        var result = new ExternalBoqExportResult(outputs, validation, totalLinkedRows, oldToNew, managed)
        { RegenerateCopy = repair is null ? (source, destination) => ExportExternalLinkedCopies(state, [source], outputRoot, projectRoot, breakdownPath, rateTargets, cancellationToken, null, null, resolveTarget, repair: (source, destination)) : null,
          RecordRepairedCopy = transaction is null ? null : (source, destination) => { SourceIntegrity.ValidateCopy(source, destination); transaction.Record(destination, source, PackageExportTransaction.Hash(source)); } };
        // Binary copies get a verification hash: computed now without a transaction, or taken from
        // the journal's recorded output hash, keyed by the path relative to the staging folder.
        foreach (var (binary, destination) in oldToNew.Where(pair => Path.GetExtension(pair.Value).Equals(".xls", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(pair.Value).Equals(".xlsb", StringComparison.OrdinalIgnoreCase)))
            result.VerifiedBinaryCopies[destination] = transaction is null ? PackageExportTransaction.Hash(destination)
                : transaction.Journal.Files[Path.GetRelativePath(transaction.Journal.StagingFolder, destination)].OutputHash;
        return result;
    }
}
