/*
 * Finds the mechanical and electrical total blocks on a workbook summary sheet, counts and names
 * the project rows they list, deletes worksheets from the package, and rewrites each block with
 * one row per entry plus a SUM total. CaptureSummaryBlocks produces SummaryBlock objects whose row
 * and column positions the other methods read. RebuildSummary shifts those positions in place as
 * it inserts rows, so any code reading the blocks afterwards sees the moved rows. RemoveWorksheets
 * keeps the workbook, relationships and content-types XML in step with the zip entries. Labels are
 * normalized and matched against English and Arabic terms.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    private static List<SummaryBlock> CaptureSummaryBlocks(XDocument summary, IReadOnlyList<string> shared)
    {
        // The summary is read here with a limit argument of 1000, while CountSummaryProjectRows
        // passes 10000.
        Dictionary<int, List<(int Column, string Value)>> rows = ReadRows(summary, shared, 1000);
        List<SummaryBlock> blocks = [];
        foreach (MepDiscipline discipline in new[] { MepDiscipline.Mechanical, MepDiscipline.Electrical })
        {
            string[] disciplineTerms = discipline == MepDiscipline.Mechanical
                ? ["mechanical", "ميكانيك", "ميكانيكية"]
                : ["electrical", "كهرباء", "كهربائية"];
            // The total row is the highest-numbered row with a cell naming both the discipline and
            // a total word. For example, if "mechanical net total" appears in rows 12 and 40, row
            // 40 is chosen. DefaultIfEmpty yields 0 when nothing matches, and that skips the
            // discipline.
            int total = rows.Where(pair => pair.Value.Any(cell => ContainsAny(NormalizeLabel(cell.Value), disciplineTerms) &&
                                                                 ContainsAny(NormalizeLabel(cell.Value), "net", "total", "value", "صافي", "اجمالي", "إجمالي", "قيمة")))
                .Select(pair => pair.Key).DefaultIfEmpty().Max();
            if (total == 0)
            {
                continue;
            }
            // The header row is the last row above the total that has both an amount-style label
            // and a work-style label. A result of 0 means no such row was found.
            int headerRow = rows.Where(pair => pair.Key < total && pair.Value.Any(cell => ContainsAny(NormalizeLabel(cell.Value), "amount", "value", "القيمة", "اجمالي", "إجمالي")) &&
                                            pair.Value.Any(cell => ContainsAny(NormalizeLabel(cell.Value), "work", "discipline", "أعمال", "تخصص")))
                .Select(pair => pair.Key).DefaultIfEmpty().Max();
            if (headerRow == 0)
            {
                continue;
            }
            List<(int Column, string Value)> headers = rows[headerRow];
            // FirstOrDefault on a value tuple returns (0, null) when no cell matches, so a Column
            // of 0 marks a missing header; the check below rejects it.
            int workColumn = headers.FirstOrDefault(cell => ContainsAny(NormalizeLabel(cell.Value), "work", "discipline", "أعمال", "تخصص")).Column;
            int nameColumn = headers.FirstOrDefault(cell => ContainsAny(NormalizeLabel(cell.Value), "villa", "building", "sheet", "package", "فيلا", "مبنى", "ورقة", "حزمة")).Column;
            int amountColumn = headers.FirstOrDefault(cell => ContainsAny(NormalizeLabel(cell.Value), "amount", "value", "القيمة", "اجمالي", "إجمالي")).Column;
            if (workColumn <= 0 || nameColumn <= 0 || amountColumn <= 0)
            {
                continue;
            }
            int firstRow = headerRow + 1;
            // The work label is taken from the first data row's first cell that mentions the
            // discipline. If the row is absent or has no such cell, a fixed English label is used
            // instead.
            string workLabel = rows.TryGetValue(firstRow, out List<(int Column, string Value)>? workRow)
                ? workRow.Select(cell => cell.Value).FirstOrDefault(value => ContainsAny(NormalizeLabel(value), disciplineTerms)) ?? string.Empty
                : string.Empty;
            if (string.IsNullOrWhiteSpace(workLabel))
            {
                workLabel = discipline == MepDiscipline.Mechanical ? "Mechanical works" : "Electrical works";
            }
            blocks.Add(new SummaryBlock
            {
                Discipline = discipline,
                HeaderRow = headerRow,
                FirstRow = firstRow,
                TotalRow = total,
                WorkColumn = workColumn,
                NameColumn = nameColumn,
                AmountColumn = amountColumn,
                WorkLabel = workLabel,
            });
        }
        return blocks;
    }

    /// <summary>
    /// Sums, over all blocks, the rows in the Capacity-long range starting at FirstRow whose name
    /// cell is non-blank. A null summary counts as 0.
    /// </summary>
    private static int CountSummaryProjectRows(XDocument? summary, IReadOnlyList<string> shared, IReadOnlyCollection<SummaryBlock> blocks)
    {
        if (summary is null)
        {
            return 0;
        }
        Dictionary<int, List<(int Column, string Value)>> rows = ReadRows(summary, shared, 10000);
        return blocks.Sum(block => Enumerable.Range(block.FirstRow, block.Capacity).Count(row =>
            rows.TryGetValue(row, out List<(int Column, string Value)>? cells) &&
            cells.Any(cell => cell.Column == block.NameColumn && !string.IsNullOrWhiteSpace(cell.Value))));
    }

    /// <summary>
    /// Returns the workbook sheet names, in the workbook's own casing, that appear in any block's
    /// name column between FirstRow and the row above TotalRow.
    /// </summary>
    private static HashSet<string> SummaryProjectSheetNames(
        XDocument? summary,
        IReadOnlyList<string> shared,
        IReadOnlyCollection<SummaryBlock> blocks,
        IReadOnlyCollection<string> workbookSheetNames)
    {
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        if (summary is null || blocks.Count == 0)
        {
            return names;
        }
        // ToDictionary throws if two workbook sheet names differ only by case, so names must be
        // unique case-insensitively.
        Dictionary<string, string> byExactName = workbookSheetNames.ToDictionary(name => name, name => name, StringComparer.OrdinalIgnoreCase);
        foreach (SummaryBlock block in blocks)
        {
            for (int row = block.FirstRow; row < block.TotalRow; row++)
            {
                // Cells are read straight from the XML here, so no row limit applies.
                XElement? cell = FindCell(summary, row, block.NameColumn);
                string value = cell is null ? string.Empty : CellValue(cell, shared).Trim();
                if (value.Length > 0 && byExactName.TryGetValue(value, out string? sheetName))
                {
                    names.Add(sheetName);
                }
            }
        }
        return names;
    }

    /// <summary>
    /// Each sheet whose name is in remove loses its sheet element, its workbook relationship, its
    /// zip part and that part's rels entry, and its content-type Override; its name is then added
    /// to removed. An empty remove set returns before any XML is touched.
    /// </summary>
    private static void RemoveWorksheets(
        ZipArchive zip,
        XDocument workbook,
        XDocument relationships,
        XDocument contentTypes,
        ISet<string> remove,
        ISet<string> removed)
    {
        if (remove.Count == 0)
        {
            return;
        }
        XElement sheets = workbook.Root!.Element(Main + "sheets")!;
        (XElement Element, int Index)[] sheetCollection = sheets.Elements(Main + "sheet").Select((sheet, index) => (sheet, index)).ToArray();
        // Relationships are keyed by Id, so duplicate Ids throw here.
        Dictionary<string, XElement> relationshipById = relationships.Root!.Elements(Package + "Relationship")
            .ToDictionary(node => (string?)node.Attribute("Id") ?? string.Empty, StringComparer.Ordinal);
        foreach ((XElement sheet, _) in sheetCollection.Where(pair => remove.Contains((string?)pair.Element.Attribute("name") ?? string.Empty)))
        {
            string name = (string?)sheet.Attribute("name") ?? string.Empty;
            string rid = (string?)sheet.Attribute(Office + "id") ?? string.Empty;
            // The indexer throws KeyNotFoundException if a sheet's r:id has no matching
            // relationship.
            XElement relationship = relationshipById[rid];
            // The Target is resolved relative to the workbook part to get the zip entry path.
            // Content-type PartNames carry a leading slash, hence the "/" + part comparison below.
            string part = ResolvePart("xl/workbook.xml", (string?)relationship.Attribute("Target") ?? string.Empty);
            sheet.Remove();
            relationship.Remove();
            zip.GetEntry(part)?.Delete();
            zip.GetEntry(RelationshipPart(part))?.Delete();
            foreach (XElement node in contentTypes.Root!.Elements(Types + "Override")
                .Where(node => string.Equals((string?)node.Attribute("PartName"), "/" + part, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                node.Remove();
            }
            removed.Add(name);
        }

        // Maps each kept sheet's old index to its new one. For example, with sheets 0 to 3 and
        // sheet 1 removed, the map is 0→0, 2→1 and 3→2.
        Dictionary<int, int> oldToNew = sheetCollection
            .Where(pair => !remove.Contains((string?)pair.Element.Attribute("name") ?? string.Empty))
            .Select((pair, newIndex) => (oldIndex: pair.Index, newIndex))
            .ToDictionary(pair => pair.oldIndex, pair => pair.newIndex);
        // ToArray is needed because elements are removed while looping.
        foreach (XElement definedName in workbook.Descendants(Main + "definedName").ToArray())
        {
            if (remove.Any(name => ReferencesSheet(definedName.Value, name)))
            {
                definedName.Remove();
                continue;
            }
            // localSheetId holds a zero-based sheet position. A name whose sheet has no new
            // position belonged to a removed sheet and is dropped.
            if ((int?)definedName.Attribute("localSheetId") is { } localId)
            {
                if (oldToNew.TryGetValue(localId, out int newId))
                {
                    definedName.SetAttributeValue("localSheetId", newId);
                }
                else
                {
                    definedName.Remove();
                }
            }
        }
        int remainingSheets = sheets.Elements(Main + "sheet").Count();
        foreach (XElement view in workbook.Descendants(Main + "workbookView"))
        {
            // An active tab past the last remaining sheet is clamped to the last one. For example,
            // activeTab 4 with three sheets left becomes 2; with no sheets left it becomes 0.
            if ((int?)view.Attribute("activeTab") is { } activeTab && activeTab >= remainingSheets)
            {
                view.SetAttributeValue("activeTab", Math.Max(0, remainingSheets - 1));
            }
        }
    }

    private static void RebuildSummary(
        ZipArchive zip,
        string summaryPart,
        XDocument summary,
        XDocument workbook,
        string summaryName,
        List<SummaryBlock> blocks,
        IReadOnlyCollection<SummaryEntry> entries,
        IReadOnlyList<string> shared,
        ProjectState project,
        CompanyCleanupContext context)
    {
        // Blocks are handled bottom-up by total row, so inserting under a lower block does not
        // move the insertion point of a block above it.
        foreach (SummaryBlock block in blocks.OrderByDescending(block => block.TotalRow).ToArray())
        {
            int required = entries.Count(entry => entry.Discipline == block.Discipline);
            if (required <= block.Capacity)
            {
                continue;
            }
            // For example, Capacity 4 with 7 entries inserts 3 rows at the total row, which pushes
            // the total down.
            int extra = required - block.Capacity;
            int insertAt = block.TotalRow;
            int firstColumn = Math.Min(block.WorkColumn, Math.Min(block.NameColumn, block.AmountColumn));
            int lastColumn = Math.Max(block.WorkColumn, Math.Max(block.NameColumn, block.AmountColumn));
            InsertSummaryTableCells(zip, summaryPart, summary, workbook, summaryName, insertAt, extra, block.FirstRow, firstColumn, lastColumn);
            // Only blocks whose column span overlaps the inserted range are shifted; positions at
            // or below the insertion row move by extra. This includes the current block's
            // TotalRow, for example 20 becoming 23.
            foreach (SummaryBlock shifted in blocks.Where(candidate => SummaryBlockOverlaps(candidate, firstColumn, lastColumn)))
            {
                if (shifted.HeaderRow >= insertAt)
                {
                    shifted.HeaderRow += extra;
                }
                if (shifted.FirstRow >= insertAt)
                {
                    shifted.FirstRow += extra;
                }
                if (shifted.TotalRow >= insertAt)
                {
                    shifted.TotalRow += extra;
                }
            }
        }
        foreach (SummaryBlock block in blocks)
        {
            // Entries are ordered by sheet name case-insensitively, so row order is stable across
            // runs.
            SummaryEntry[] disciplineEntries = entries.Where(entry => entry.Discipline == block.Discipline)
                .OrderBy(entry => entry.SheetName, StringComparer.OrdinalIgnoreCase).ToArray();
            // The whole data range is cleared first, so rows left over from a larger old list end
            // up empty.
            for (int row = block.FirstRow; row < block.TotalRow; row++)
            {
                ClearCell(summary, row, block.WorkColumn);
                ClearCell(summary, row, block.NameColumn);
                ClearCell(summary, row, block.AmountColumn);
            }
            SetInlineText(summary, block.FirstRow, block.WorkColumn, block.WorkLabel);
            for (int i = 0; i < disciplineEntries.Length; i++)
            {
                int row = block.FirstRow + i;
                SetInlineText(summary, row, block.NameColumn, disciplineEntries[i].SheetName);
                SetFormula(summary, row, block.AmountColumn, disciplineEntries[i].AmountFormula);
            }
            // The total sums exactly the rows written. For example, FirstRow 5 with three entries
            // sums rows 5 to 7 of the amount column. With no entries the formula is the constant
            // 0.
            SetFormula(summary, block.TotalRow, block.AmountColumn,
                disciplineEntries.Length == 0
                    ? "0"
                    : "SUM(" + Address(block.FirstRow, block.AmountColumn) + ":" + Address(block.FirstRow + disciplineEntries.Length - 1, block.AmountColumn) + ")");
            ExtendSummaryWorkMerge(summary, block);
            context.NewSummaryRowsCreated += disciplineEntries.Length;
            // One formula is counted per entry, plus one for the total row.
            context.SummaryFormulasRebuilt += disciplineEntries.Length + 1;
        }
        // Metadata is rewritten only above the earliest header row. With no blocks, int.MaxValue
        // makes every row eligible.
        ReplaceSummaryMetadata(summary, shared, project, blocks.Count == 0 ? int.MaxValue : blocks.Min(block => block.HeaderRow));
        UpdateWorksheetDimension(summary);
    }

    /// <summary>
    /// For each recognized label cell above the cutoff row, the value is written into the cell one
    /// column to its right. "project" must match exactly, while the other labels only need to be
    /// contained in the cell text.
    /// </summary>
    private static void ReplaceSummaryMetadata(XDocument summary, IReadOnlyList<string> shared, ProjectState project, int firstSummaryHeaderRow)
    {
        foreach (XElement row in summary.Descendants(Main + "row"))
        {
            foreach (XElement cell in row.Elements(Main + "c").ToArray())
            {
                if (!TryAddress((string?)cell.Attribute("r") ?? string.Empty, out int rowNumber, out int column) || rowNumber >= firstSummaryHeaderRow)
                {
                    continue;
                }
                string label = NormalizeLabel(CellValue(cell, shared));
                if (label is "project" or "المشروع" or "اسم المشروع")
                {
                    SetInlineText(summary, rowNumber, column + 1, project.ProjectName);
                }
                else if (ContainsAny(label, "package", "villa type", "الحزمة", "نوع المبنى", "نوع الفيلا"))
                {
                    SetInlineText(summary, rowNumber, column + 1, "Mechanical and Electrical Works");
                }
                else if (ContainsAny(label, "vo description", "variation description", "وصف الأمر", "وصف التغيير"))
                {
                    SetInlineText(summary, rowNumber, column + 1, "Pricing " + project.ProjectName + " Building BOQs");
                }
            }
        }
    }

    private static bool SummaryBlockOverlaps(SummaryBlock block, int firstColumn, int lastColumn)
    {
        int blockFirst = Math.Min(block.WorkColumn, Math.Min(block.NameColumn, block.AmountColumn));
        int blockLast = Math.Max(block.WorkColumn, Math.Max(block.NameColumn, block.AmountColumn));
        // Closed-interval overlap test on column spans. For example, a block spanning columns 2 to
        // 4 overlaps a range of 4 to 6, since 2 ≤ 6 and 4 ≥ 4.
        return blockFirst <= lastColumn && blockLast >= firstColumn;
    }
}
