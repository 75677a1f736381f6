/*
 * Edits a company breakdown workbook in place as a zip package, bringing in the source BOQ sheets
 * that hold priced rows. Append first clears the template's old project tabs and the references to
 * them. It then copies each new source sheet, rewriting formulas, styles and shared strings and
 * pointing each linkable rate cell at its breakdown target. Per-discipline amount formulas from
 * the copied tabs feed the summary rebuild. Finally it forces a full recalculation on open and
 * counts links, broken references and print-area issues for the result. AmountFormula builds the
 * per-sheet sums that the summary uses.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    /// <summary>
    /// Only these zip-package workbooks are copied part by part; a source with any other extension
    /// has all its priced rows counted as missing.
    /// </summary>
    private static readonly string[] PackageWorkbooks = [".xlsx", ".xlsm"];

    /// <summary>
    /// Brings the project's source BOQ tabs into a company breakdown workbook: the template's old
    /// project tabs go (permanent template sheets stay), each source sheet with priced rows is copied
    /// with its formatting, every priced row's rate cell is linked to its breakdown rate target, and
    /// the summary tab is rebuilt over the copied tabs. Binary sources are counted but not copied.
    /// </summary>
    public static CompanyBoqEmbeddingResult Append(
        string breakdownPath,
        ProjectState project,
        IReadOnlyList<string> sourceBoqs,
        IReadOnlyDictionary<Guid, CustomTemplateRateTarget> targets,
        CancellationToken token)
    {
        // Relative source paths resolve against the project root when one is set, else against the
        // current directory, so both lists compare as full paths.
        var root = string.IsNullOrWhiteSpace(project.RootFolder) ? null : Path.GetFullPath(project.RootFolder);
        string Full(string path) => root is null ? Path.GetFullPath(path) : Path.GetFullPath(path, root);
        // One entry per source occurrence, so an item priced in two places gives two entries;
        // occurrences without a file or a positive row are left out.
        var priced = project.MechanicalItems.Concat(project.ElectricalItems).Where(item => item.IsBaseTenderScope)
            .SelectMany(item => item.SourceOccurrences.Where(source => source.SourceRow > 0 && !string.IsNullOrWhiteSpace(source.SourceFile))
                .Select(source => (Item: item, Source: source, File: Full(source.SourceFile))))
            .ToArray();

        // Update mode: every Write goes back into the breakdown file itself when the archive is
        // disposed at the end of the method.
        using var zip = ZipFile.Open(breakdownPath, ZipArchiveMode.Update);
        var workbook = Load(zip, "xl/workbook.xml");
        var relationships = Load(zip, "xl/_rels/workbook.xml.rels");
        var contentTypes = Load(zip, "[Content_Types].xml");
        var shared = ReadSharedStrings(zip);
        var sheetsElement = workbook.Root!.Element(Main + "sheets") ?? throw new InvalidDataException("The company template has no sheets.");
        // Maps a sheet's relationship id to its part path through the workbook relationships;
        // Single throws when no relationship, or more than one, carries that id.
        string PartOf(XElement sheet) => ResolvePart("xl/workbook.xml", (string)relationships.Root!.Elements(Package + "Relationship")
            .Single(node => (string?)node.Attribute("Id") == (string?)sheet.Attribute(Office + "id")).Attribute("Target")!);
        var sheets = sheetsElement.Elements(Main + "sheet").ToArray();
        var documents = sheets.ToDictionary(sheet => (string)sheet.Attribute("name")!, sheet => Load(zip, PartOf(sheet)), StringComparer.OrdinalIgnoreCase);
        // Sheets that hold rate targets; the loop below always keeps them.
        var breakdownSheets = targets.Values.Select(target => target.SheetName).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // Old project tabs of the template: listed on its summary, or confirmed BOQs that are no
        // permanent template sheet.
        var summarySheet = FindSummarySheet(sheets, documents, shared, breakdownSheets);
        // Empty when the template has no summary sheet; the summary steps below then do nothing.
        var summaryName = (string?)summarySheet?.Attribute("name") ?? string.Empty;
        var context = new CompanyCleanupContext
        {
            SummaryName = summaryName,
            SummaryPart = summarySheet is null ? string.Empty : PartOf(summarySheet),
            SummaryDocument = summarySheet is null ? new XDocument() : documents[summaryName],
            SharedStrings = shared,
        };
        var summary = summarySheet is null ? null : context.SummaryDocument;
        if (summary is not null) context.SummaryBlocks.AddRange(CaptureSummaryBlocks(summary, shared));
        var listed = SummaryProjectSheetNames(summary, shared, context.SummaryBlocks, documents.Keys);
        // Counted from the summary as loaded, before any tab is removed.
        context.OldSummaryRowsRemoved = CountSummaryProjectRows(summary, shared, context.SummaryBlocks);
        var signatures = documents.ToDictionary(pair => pair.Key, pair => BoqStructureSignature(pair.Value, shared), StringComparer.OrdinalIgnoreCase);
        var remove = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The summary, target sheets and permanent template sheets are kept and counted. Any other
        // sheet is removed when the summary lists it or it is confirmed as an old project BOQ.
        foreach (var sheet in sheets)
        {
            var name = (string)sheet.Attribute("name")!;
            if (ReferenceEquals(sheet, summarySheet) || breakdownSheets.Contains(name, StringComparer.OrdinalIgnoreCase)
                || IsPermanentTemplateSheet(name, sheet, documents[name], shared))
            {
                context.PermanentSheetsPreserved++;
                continue;
            }
            // The count includes the sheet's own signature, so more than one means another sheet
            // has the same non-empty structure.
            var repeated = signatures[name].Length > 0 && signatures.Values.Count(signature => signature == signatures[name]) > 1;
            if (listed.Contains(name) || IsConfirmedOldProjectBoq(name, sheet, documents[name], shared, breakdownSheets, repeated))
            {
                context.OldProjectTabsDetected++;
                remove.Add(name);
            }
        }
        RemoveWorksheets(zip, workbook, relationships, contentTypes, remove, context.RemovedSheetNames);
        RemoveDeletedSheetReferences(zip, workbook, relationships, context.RemovedSheetNames);
        context.OldProjectTabsRemoved = context.RemovedSheetNames.Count;
        // Reads the summary part again, so later edits start from the part as it now stands in the
        // package, not the copy loaded before removal.
        if (summary is not null) summary = Load(zip, context.SummaryPart);

        var used = new HashSet<string>(sheetsElement.Elements(Main + "sheet").Select(sheet => (string)sheet.Attribute("name")!), StringComparer.OrdinalIgnoreCase);
        var relationshipIds = new HashSet<string>(relationships.Root!.Elements(Package + "Relationship").Select(node => (string)node.Attribute("Id")!), StringComparer.Ordinal);
        // Sheet ids 1, 2 and 5 give 6; with no sheets, DefaultIfEmpty gives 0 and the next id is
        // 1.
        var nextSheetId = sheetsElement.Elements(Main + "sheet").Select(sheet => (int?)sheet.Attribute("sheetId") ?? 0).DefaultIfEmpty().Max() + 1;
        var nextPart = 1;
        // File hashes of the sources copied so far, so one workbook reached through two paths is
        // copied once.
        var hashes = new HashSet<string>(StringComparer.Ordinal);
        var exported = new List<string>();
        int sourceWorkbooks = 0, relevantSheets = 0, copiedTabs = 0, expected = 0, written = 0, missing = 0, wrongDiscipline = 0, sourceIndex = 0;
        foreach (var path in sourceBoqs.Select(Full).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            // The breakdown file and missing files are skipped without counting, so their rows add
            // to neither expected nor missing.
            if (SamePath(path, breakdownPath) || !File.Exists(path)) continue;
            sourceWorkbooks++;
            var fileRows = priced.Where(row => SamePath(row.File, path)).ToArray();
            // The same workbook under two names is copied once; a binary workbook cannot be copied
            // part by part, so its priced rows stay unlinked here.
            if (!PackageWorkbooks.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) || !hashes.Add(FileHash(path)))
            {
                expected += fileRows.Length;
                missing += fileRows.Length;
                continue;
            }
            using var source = ZipFile.OpenRead(path);
            var sourceWorkbook = Load(source, "xl/workbook.xml");
            var sourceTypes = Load(source, "[Content_Types].xml");
            // External targets are left out, so this map holds only parts inside the source
            // package.
            var sourceTargets = Load(source, "xl/_rels/workbook.xml.rels").Root!.Elements(Package + "Relationship")
                .Where(node => (string?)node.Attribute("TargetMode") != "External")
                .ToDictionary(node => (string)node.Attribute("Id")!, node => (string)node.Attribute("Target")!, StringComparer.Ordinal);
            // A source with no shared-strings part gets an empty table.
            var sourceStrings = source.GetEntry("xl/sharedStrings.xml") is null ? []
                : Load(source, "xl/sharedStrings.xml").Root!.Elements(Main + "si").ToArray();
            var bySheet = fileRows.GroupBy(row => row.Source.SourceSheet, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
            var copiedSheets = sourceWorkbook.Descendants(Main + "sheet").Where(sheet => bySheet.ContainsKey((string)sheet.Attribute("name")!)).ToArray();
            var foundRows = copiedSheets.Sum(sheet => bySheet[(string)sheet.Attribute("name")!].Length);
            // Rows whose sheet is absent from the source are counted expected and missing here.
            // For example, 10 rows with 7 on sheets that exist adds 3 to each; the other 7 are
            // counted cell by cell below.
            expected += fileRows.Length - foundRows;
            missing += fileRows.Length - foundRows;
            if (copiedSheets.Length == 0) continue;
            relevantSheets += copiedSheets.Length;
            // The index rises once per source workbook that has sheets to copy, and its styles are
            // merged once for all of them.
            var styles = MergeStyles(zip, source, ++sourceIndex);
            // Every new name is chosen before any sheet is copied, so a formula pointing at a
            // sibling tab from the same source can be renamed to that tab's new name.
            var renames = copiedSheets.Select(sheet => (string)sheet.Attribute("name")!)
                .ToDictionary(name => name, name => UniqueName(BuildingLabel(path) + " " + name, used), StringComparer.OrdinalIgnoreCase);
            foreach (var sheet in copiedSheets)
            {
                token.ThrowIfCancellationRequested();
                var name = (string)sheet.Attribute("name")!;
                var originalPart = ResolvePart("xl/workbook.xml", sourceTargets[(string)sheet.Attribute(Office + "id")!]);
                var worksheet = Load(source, originalPart);
                // The source's shared-string table is not copied, so its strings must be resolved
                // into the sheet before it moves.
                ConvertSharedStrings(worksheet, sourceStrings);
                RemapStyles(worksheet, styles);
                // Drawings, comments, tables and linked hyperlinks live in source parts that are not
                // copied, so their references go; a copied tab is never selected with the template's.
                foreach (var reference in worksheet.Descendants().Where(element => element.Attribute(Office + "id") is not null).ToArray())
                {
                    var parent = reference.Parent;
                    reference.Remove();
                    // A hyperlinks or tableParts list left empty is not allowed by the schema.
                    if (parent is not null && parent != worksheet.Root && !parent.HasElements) parent.Remove();
                }
                foreach (var view in worksheet.Descendants(Main + "sheetView")) view.Attribute("tabSelected")?.Remove();
                foreach (var formula in worksheet.Descendants(Main + "f")) formula.Value = RenameSheetReferences(formula.Value, renames);
                var amounts = new Dictionary<MepDiscipline, List<(int Row, SourceOccurrence Source)>>();
                // A source row claimed by two items stays unlinked, as no single rate belongs to it.
                foreach (var cell in bySheet[name].GroupBy(row => LinkKey(path, name, row.Source.SourceRow, row.Source.SourceRateColumn), StringComparer.OrdinalIgnoreCase))
                {
                    expected++;
                    var (item, occurrence, _) = cell.First();
                    // The cell stays unlinked and counts as missing when several items claim it,
                    // when it has no rate column, when its item has no target, or when the cell is
                    // not in the sheet.
                    if (cell.Select(row => row.Item.Id).Distinct().Count() > 1 || occurrence.SourceRateColumn <= 0
                        || !targets.TryGetValue(item.Id, out var target) || FindCell(worksheet, occurrence.SourceRow, occurrence.SourceRateColumn) is not { } rateCell)
                    {
                        missing++;
                        continue;
                    }
                    // A cross-discipline target counts as wrong discipline, neither written nor
                    // missing.
                    if (target.Discipline != item.Discipline)
                    {
                        wrongDiscipline++;
                        continue;
                    }
                    // Only counted here: the rate formula written next replaces the old external
                    // workbook reference.
                    if (rateCell.Element(Main + "f") is { } previous && IsExternalWorkbookReference(previous.Value)) context.RemovedExternalRateLinks++;
                    SetRateFormula(worksheet, occurrence.SourceRow, occurrence.SourceRateColumn, target);
                    written++;
                    // Linked rows are grouped by the item's discipline, for the summary amount
                    // formulas built after the sheet is written.
                    if (!amounts.TryGetValue(item.Discipline, out var list)) amounts[item.Discipline] = list = [];
                    list.Add((occurrence.SourceRow, occurrence));
                }
                // The dimension is updated after the rate formulas are set, since those may add
                // cells.
                UpdateWorksheetDimension(worksheet);
                while (zip.GetEntry("xl/worksheets/sheet" + nextPart.ToString(CultureInfo.InvariantCulture) + ".xml") is not null) nextPart++;
                var part = "xl/worksheets/sheet" + (nextPart++).ToString(CultureInfo.InvariantCulture) + ".xml";
                Write(zip, part, worksheet);
                CopyContentType(originalPart, part, sourceTypes, contentTypes);
                var relationshipId = UniqueRelationship(relationshipIds);
                relationships.Root!.Add(new XElement(Package + "Relationship", new XAttribute("Id", relationshipId),
                    new XAttribute("Type", WorksheetType), new XAttribute("Target", RelativePart("xl/workbook.xml", part))));
                sheetsElement.Add(new XElement(Main + "sheet", new XAttribute("name", renames[name]),
                    new XAttribute("sheetId", nextSheetId++), new XAttribute(Office + "id", relationshipId)));
                // The new sheet is last in the list, so its position is the count less one.
                CopyPrintNames(workbook, sourceWorkbook, name, renames[name], sheetsElement.Elements(Main + "sheet").Count() - 1);
                copiedTabs++;
                exported.Add(renames[name]);
                // A discipline whose rows give no amount formula adds no summary entry.
                foreach (var (discipline, rows) in amounts)
                    if (AmountFormula(renames[name], rows) is { } formula)
                        context.SummaryEntries.Add(new SummaryEntry(discipline, renames[name], formula));
            }
        }
        Write(zip, "xl/_rels/workbook.xml.rels", relationships);

        // The summary is rebuilt only when blocks were captured from it; otherwise it is left as
        // removal wrote it.
        if (summary is not null && context.SummaryBlocks.Count > 0)
        {
            RebuildSummary(zip, context.SummaryPart, summary, workbook, summaryName, context.SummaryBlocks, context.SummaryEntries, shared, project, context);
            Write(zip, context.SummaryPart, summary);
        }
        // For each target sheet still in the workbook, the print area must reach the lowest target
        // row; the returned counts are summed.
        var breakdownOutside = breakdownSheets.Where(used.Contains).Sum(sheet => EnsurePrintArea(zip, workbook, relationships, sheet,
            targets.Values.Where(target => string.Equals(target.SheetName, sheet, StringComparison.OrdinalIgnoreCase)).Max(target => ParseRow(target.CellReference)), out _));
        var summaryOutside = summary is null || context.SummaryBlocks.Count == 0 ? 0
            : EnsurePrintArea(zip, workbook, relationships, summaryName, context.SummaryBlocks.Max(block => block.TotalRow), out _);
        // Rate and summary formulas changed, so the cached calculation chain is dropped and Excel
        // recalculates on open.
        zip.GetEntry("xl/calcChain.xml")?.Delete();
        // The calcChain relationship and its content-type override are removed along with the
        // part, so the package lists no missing part.
        relationships.Root!.Elements(Package + "Relationship").Where(node => ((string?)node.Attribute("Type"))?.EndsWith("/calcChain", StringComparison.Ordinal) == true).Remove();
        contentTypes.Root!.Elements(Types + "Override").Where(node => (string?)node.Attribute("PartName") == "/xl/calcChain.xml").Remove();
        var calculation = workbook.Root.Element(Main + "calcPr");
        if (calculation is null) workbook.Root.Add(calculation = new XElement(Main + "calcPr"));
        // Makes Excel recalculate every formula when the workbook opens.
        calculation.SetAttributeValue("fullCalcOnLoad", "1");
        Write(zip, "xl/workbook.xml", workbook);
        Write(zip, "xl/_rels/workbook.xml.rels", relationships);
        Write(zip, "[Content_Types].xml", contentTypes);

        // Each sheet name is counted once case-insensitively, so five names with one case-only
        // pair report one duplicate.
        var names = sheetsElement.Elements(Main + "sheet").Select(sheet => (string)sheet.Attribute("name")!).ToArray();
        return new CompanyBoqEmbeddingResult(sourceWorkbooks, relevantSheets, copiedTabs, expected, written, missing,
            ValidateTargets(zip, workbook, relationships, targets.Values.ToArray()), wrongDiscipline,
            CountExternalFormulas(zip, workbook, relationships), context.PermanentSheetsPreserved, context.OldProjectTabsDetected,
            context.OldProjectTabsRemoved, context.OldSummaryRowsRemoved, context.NewSummaryRowsCreated, context.SummaryFormulasRebuilt,
            context.RemovedExternalRateLinks, CountDeletedSheetReferences(zip, workbook, relationships, context.RemovedSheetNames),
            CountFormulaText(zip, workbook, relationships, "#REF!"), breakdownOutside, summaryOutside,
            CountInvalidPageBreaks(zip, workbook, relationships), names.Length - names.Distinct(StringComparer.OrdinalIgnoreCase).Count(), exported);
    }

    /// <summary>
    /// The amount of one discipline's linked rows on a copied tab: the sum of their amount column, or
    /// quantity times rate over the same rows when the source had no amount column.
    /// </summary>
    private static string? AmountFormula(string sheetName, IReadOnlyList<(int Row, SourceOccurrence Source)> rows)
    {
        // The name is quoted with its apostrophes doubled, so "Block A's BOQ" becomes 'Block A''s
        // BOQ'!.
        var sheet = "'" + sheetName.Replace("'", "''", StringComparison.Ordinal) + "'!";
        // The range runs from the lowest to the highest linked row, so unlinked rows between them
        // are included: rows 12, 15 and 30 give rows 12 through 30 of the column.
        string Range(int column) => sheet + "$" + ColumnName(column) + "$" + rows.Min(row => row.Row).ToString(CultureInfo.InvariantCulture)
            + ":$" + ColumnName(column) + "$" + rows.Max(row => row.Row).ToString(CultureInfo.InvariantCulture);
        // The amount column most of the rows share wins: columns 8, 8 and 9 give 8. On a tie, the
        // group seen first is kept.
        var amount = rows.Select(row => row.Source.SourceAmountColumn).Where(column => column > 0).GroupBy(column => column).MaxBy(group => group.Count())?.Key ?? 0;
        if (amount > 0) return "SUM(" + Range(amount) + ")";
        var quantity = rows.Select(row => row.Source.SourceQuantityColumn).FirstOrDefault(column => column > 0);
        var rate = rows[0].Source.SourceRateColumn;
        // Quantity is the first positive quantity column and rate is the first row's rate column.
        // Without a quantity column there is no formula, and the caller adds no summary entry.
        return quantity > 0 ? "SUMPRODUCT(" + Range(quantity) + "," + Range(rate) + ")" : null;
    }
}
