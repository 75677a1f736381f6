/*
 * Applies row insertions and related edits to an Excel workbook package held as XML parts in a zip
 * archive. InsertRows moves existing rows and cells down and rewrites formulas, ref/sqref
 * attributes and page breaks through TranslateInsertedFormula. ShiftDefinedNamesForInsertedRows
 * applies the same translation to workbook-level names for each breakdown region that needs extra
 * blocks. EnsureCell, SetText and SetNumber fill cells in row and column order, and
 * UpdateDimension recomputes the used range afterwards. ForceRecalculation, WriteItemMap and
 * RemoveLegacyItemMaps edit package parts, relationships and content types so the saved workbook
 * recalculates on open and carries an item map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Shifts each row numbered insertionRow or higher down by count and rewrites references on the
    /// same sheet to match. No rows are added, so rows insertionRow to insertionRow+count-1 stay
    /// empty until cells are written there. For example, with insertionRow 10 and count 3, row 10
    /// becomes row 13. Rows without r read as 0 and stay put for any positive insertionRow.
    /// </summary>
    private static void InsertRows(XDocument worksheet, string sheetName, int insertionRow, int count)
    {
        // A worksheet without sheetData cannot be shifted, so the exception names the sheet.
        var sheetData = worksheet.Root?.Element(Main + "sheetData") ?? throw new InvalidDataException($"{sheetName} has no sheetData.");
        // Rows are renumbered from the bottom up, so at no point do two rows carry the same
        // number.
        foreach (var row in sheetData.Elements(Main + "row").Where(row => ((int?)row.Attribute("r") ?? 0) >= insertionRow).OrderByDescending(row => (int?)row.Attribute("r") ?? 0))
        {
            int next = (int?)row.Attribute("r") ?? 0;
            next += count;
            row.SetAttributeValue("r", next);
            foreach (var cell in row.Elements(Main + "c"))
            {
                // Keeps only the leading column letters of the cell address and appends the new
                // row number, so "C10" becomes "C13" when count is 3.
                string column = new(((string?)cell.Attribute("r") ?? string.Empty).TakeWhile(char.IsLetter).ToArray());
                cell.SetAttributeValue("r", column + next.ToString(CultureInfo.InvariantCulture));
            }
        }

        // Formulas anywhere in the sheet are rewritten with the insertion rule, so references
        // across the insertion point follow the moved cells.
        foreach (var formula in worksheet.Descendants(Main + "f"))
        {
            formula.Value = TranslateInsertedFormula(formula.Value, insertionRow, count);
        }

        // Matches ref and sqref by local name in any namespace, such as merged cells, conditional
        // formats, data validations or the dimension. ToArray snapshots them before any value
        // changes.
        foreach (var attribute in worksheet.Descendants().Attributes().Where(attribute => attribute.Name.LocalName is "ref" or "sqref").ToArray())
        {
            attribute.Value = TranslateReferenceList(attribute.Value, insertionRow, count);
        }

        // Page breaks hold a row number in id, and breaks at or below the insertion point move
        // with their rows. A missing id gives null, which fails the comparison and is left
        // unchanged.
        foreach (var page in worksheet.Descendants(Main + "brk"))
        {
            var id = (int?)page.Attribute("id");
            if (id >= insertionRow)
            {
                page.SetAttributeValue("id", id.Value + count);
            }
        }
    }

    /// <summary>
    /// Moves each relative row number by delta and leaves '$'-anchored rows and all column letters
    /// as written. For example, delta 2 turns "A5+B$3" into "A7+B$3".
    /// </summary>
    private static string TranslateRelativeFormula(string formula, int delta) => CellReference.Replace(formula, match =>
    {
        string rowText = match.Groups["row"].Value;
        if (rowText.StartsWith('$')) return match.Value;
        int row = int.Parse(rowText, CultureInfo.InvariantCulture) + delta;
        return match.Groups["column"].Value + row.ToString(CultureInfo.InvariantCulture);
    });

    /// <summary>
    /// A row at or past insertionRow moves by count and earlier rows stay. '$' markers are kept but
    /// do not stop the shift. A range that starts before the insertion point and ends on the row
    /// just above it grows to cover the new rows. With insertionRow 10 and count 3, "A2:A9" becomes
    /// "A2:A12", "A10:A15" becomes "A13:A18", and "A2:A5" is unchanged.
    /// </summary>
    private static string TranslateInsertedFormula(string formula, int insertionRow, int count)
    {
        var preservedRanges = new List<string>();
        // Ranges are translated first and swapped for numbered placeholders, so the single-cell
        // pass below cannot shift their endpoints a second time.
        formula = RangeReference.Replace(formula, match =>
        {
            int left = ParseRow(match.Groups["leftRow"].Value);
            int right = ParseRow(match.Groups["rightRow"].Value);
            if (left >= insertionRow) left += count;
            if (right >= insertionRow || (right == insertionRow - 1 && left < insertionRow)) right += count;
            string translated = match.Groups["left"].Value + FormatRow(match.Groups["leftRow"].Value, left)
                + ":" + match.Groups["right"].Value + FormatRow(match.Groups["rightRow"].Value, right);
            preservedRanges.Add(translated);
            return $"__MEPX_RANGE_{preservedRanges.Count - 1}__";
        });
        // Single cells have no range to grow, so only the at-or-past test applies.
        formula = CellReference.Replace(formula, match =>
        {
            int row = ParseRow(match.Groups["row"].Value);
            if (row < insertionRow) return match.Value;
            return match.Groups["column"].Value + FormatRow(match.Groups["row"].Value, row + count);
        });
        // Placeholders are restored by index once all single-cell references are handled.
        for (int index = 0; index < preservedRanges.Count; index++)
        {
            formula = formula.Replace($"__MEPX_RANGE_{index}__", preservedRanges[index], StringComparison.Ordinal);
        }
        return formula;
    }

    /// <summary>
    /// Splits the list on spaces and each token on ':', then translates each endpoint alone. With
    /// insertionRow 10 and count 3, "A2:A9 C12" becomes "A2:A9 C15", so these lists do not get the
    /// range-growing rule.
    /// </summary>
    private static string TranslateReferenceList(string value, int insertionRow, int count)
        => string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(token => string.Join(":", token.Split(':').Select(part => TranslateInsertedFormula(part, insertionRow, count)))));

    /// <summary>
    /// Strips a leading '$' before parsing, and a token with no digits makes int.Parse throw.
    /// </summary>
    private static int ParseRow(string token) => int.Parse(token.TrimStart('$'), CultureInfo.InvariantCulture);
    /// <summary>
    /// Re-adds the '$' marker when the original token had one.
    /// </summary>
    private static string FormatRow(string original, int row) => (original.StartsWith('$') ? "$" : string.Empty) + row.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// For each region given more items than its template holds whole blocks, shifts the defined
    /// names that mention the region's sheet by the rows those extra blocks take.
    /// </summary>
    private static void ShiftDefinedNamesForInsertedRows(
        XDocument workbook,
        IReadOnlyList<CustomBreakdownItemRegion> regions,
        IReadOnlyDictionary<CustomBreakdownItemRegion, List<BoqItem>> assignments)
    {
        // Regions go from the lowest on the sheet upward. Each translation then only moves rows
        // below the insertion points still to be handled, so their original row numbers stay
        // valid.
        foreach (var region in regions.OrderByDescending(region => region.FirstItemRow))
        {
            int count = assignments.TryGetValue(region, out var mappedItems) ? mappedItems.Count : 0;
            // Counts whole blocks in the template region, at least 1, and guards against a
            // BlockHeight of zero. Rows 10–15 with BlockHeight 2 give 3 blocks. Five assigned
            // items then need (5 − 3) × 2 = 4 inserted rows, placed at row 10 + 3 × 2 = 16.
            int recordedBlocks = Math.Max(1, (region.LastItemRow - region.FirstItemRow + 1) / Math.Max(1, region.BlockHeight));
            int insertedRows = Math.Max(0, count - recordedBlocks) * Math.Max(1, region.BlockHeight);
            // A region with no assignments, or with no more items than blocks, inserts nothing and
            // leaves names unchanged.
            if (insertedRows == 0) continue;
            // Names may refer to the sheet in quoted form with doubled inner quotes or in bare
            // form, so both prefixes are searched, ignoring case.
            string quoted = "'" + region.SheetName.Replace("'", "''", StringComparison.Ordinal) + "'!";
            string unquoted = region.SheetName + "!";
            foreach (var name in workbook.Descendants(Main + "definedName").Where(name =>
                name.Value.Contains(quoted, StringComparison.OrdinalIgnoreCase) ||
                name.Value.Contains(unquoted, StringComparison.OrdinalIgnoreCase)))
            {
                // Rows are taken as inserted just below the region's last whole block, matching
                // where the extra blocks are added.
                name.Value = TranslateInsertedFormula(name.Value, region.FirstItemRow + recordedBlocks * Math.Max(1, region.BlockHeight), insertedRows);
            }
        }
    }

    /// <summary>
    /// Writes value as an inline string after clearing any formula, cached value or old inline
    /// string, so the cell holds one kind of content. A null value writes an empty string, and a
    /// column of zero or less is ignored.
    /// </summary>
    private static void SetText(XElement sheetData, int row, int column, string value)
    {
        if (column <= 0) return;
        var cell = EnsureCell(sheetData, row, column);
        cell.Elements(Main + "f").Remove();
        cell.Elements(Main + "v").Remove();
        cell.Elements(Main + "is").Remove();
        cell.SetAttributeValue("t", "inlineStr");
        cell.Add(new XElement(Main + "is", new XElement(Main + "t", value ?? string.Empty)));
    }

    /// <summary>
    /// Writes value as an invariant-culture number. Removing t leaves the cell numeric, which is
    /// the SpreadsheetML default.
    /// </summary>
    private static void SetNumber(XElement sheetData, int row, int column, decimal value)
    {
        if (column <= 0) return;
        var cell = EnsureCell(sheetData, row, column);
        cell.Elements(Main + "f").Remove();
        cell.Elements(Main + "v").Remove();
        cell.Elements(Main + "is").Remove();
        cell.Attribute("t")?.Remove();
        cell.Add(new XElement(Main + "v", value.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Returns the cell at a 1-based row and column, creating the row and cell if absent.
    /// Insertions keep rows ordered by r and cells ordered by column.
    /// </summary>
    private static XElement EnsureCell(XElement sheetData, int rowIndex, int columnIndex)
    {
        var row = sheetData.Elements(Main + "row").FirstOrDefault(node => (int?)node.Attribute("r") == rowIndex);
        if (row == null)
        {
            row = new XElement(Main + "row", new XAttribute("r", rowIndex));
            var nextRow = sheetData.Elements(Main + "row")
                .FirstOrDefault(node => ((int?)node.Attribute("r") ?? int.MaxValue) > rowIndex);
            if (nextRow == null) sheetData.Add(row); else nextRow.AddBeforeSelf(row);
        }

        string reference = OpenXmlWorkbookProbeService.ColumnName(columnIndex) + rowIndex.ToString(CultureInfo.InvariantCulture);
        // The address match ignores case, so a lower-case "b4" is reused rather than duplicated.
        var cell = row.Elements(Main + "c").FirstOrDefault(node => string.Equals((string?)node.Attribute("r"), reference, StringComparison.OrdinalIgnoreCase));
        if (cell != null) return cell;
        cell = new XElement(Main + "c", new XAttribute("r", reference));
        int insertionColumn = columnIndex;
        // The new cell goes before the first cell with a higher column. A cell without r has index
        // 0, so it is passed over.
        var after = row.Elements(Main + "c")
            .FirstOrDefault(node => ColumnIndex((string?)node.Attribute("r")) > insertionColumn);
        if (after == null) row.Add(cell); else after.AddBeforeSelf(cell);
        return cell;
    }

    /// <summary>
    /// Converts the leading column letters to a 1-based base-26 index, ignoring case and any
    /// digits. "AB12" gives 1 × 26 + 2 = 28, and null or a letterless address gives 0.
    /// </summary>
    private static int ColumnIndex(string? reference)
    {
        int value = 0;
        foreach (char character in (reference ?? string.Empty).TakeWhile(char.IsLetter))
            value = value * 26 + char.ToUpperInvariant(character) - 'A' + 1;
        return value;
    }

    /// <summary>
    /// Sets the dimension from A1 to the largest row and largest column among all cell addresses,
    /// taken separately, so cells B3 and D2 give "A1:D3". A sheet with no addressed cells keeps its
    /// dimension, and an address with no digits makes int.Parse throw.
    /// </summary>
    private static void UpdateDimension(XDocument worksheet)
    {
        string[] references = worksheet.Descendants(Main + "c").Select(cell => (string?)cell.Attribute("r")).Where(reference => !string.IsNullOrWhiteSpace(reference)).ToArray()!;
        if (references.Length == 0) return;
        int row = references.Max(reference => int.Parse(new string(reference!.SkipWhile(char.IsLetter).ToArray()), CultureInfo.InvariantCulture));
        int column = references.Max(ColumnIndex);
        var dimension = worksheet.Root?.Element(Main + "dimension");
        if (dimension == null)
        {
            // dimension has to follow sheetPr in the worksheet schema order.
            var dimensionElement = new XElement(Main + "dimension", new XAttribute("ref", "A1:" + OpenXmlWorkbookProbeService.ColumnName(column) + row.ToString()));
            if (worksheet.Root?.Element(Main + "sheetPr") is { } properties) properties.AddAfterSelf(dimensionElement); else worksheet.Root?.AddFirst(dimensionElement);
        }
        else
        {
            dimension.SetAttributeValue("ref", "A1:" + OpenXmlWorkbookProbeService.ColumnName(column) + row.ToString());
        }
    }

    /// <summary>
    /// Joins the serialized print and layout elements directly under the worksheet root with '|',
    /// in document order, without formatting whitespace. Two snapshots of a sheet compare equal
    /// only when those elements are unchanged.
    /// </summary>
    private static string PrintSignature(XDocument worksheet)
    {
        string[] names = ["pageMargins", "pageSetup", "printOptions", "headerFooter", "sheetPr", "sheetViews", "cols"];
        return string.Join("|", worksheet.Root!.Elements()
            .Where(element => names.Contains(element.Name.LocalName, StringComparer.Ordinal))
            .Select(element => element.ToString(SaveOptions.DisableFormatting)));
    }

    /// <summary>
    /// Removes each calculation-chain part the workbook relationships point to, with its
    /// content-type override and relationship, and writes both documents back. It then marks the
    /// workbook for full recalculation on load, because moved rows leave cached results and the
    /// chain's cell list out of date.
    /// </summary>
    private static void ForceRecalculation(ZipArchive archive, XDocument workbook, XDocument relationships)
    {
        var content = Load(archive, "[Content_Types].xml");
        foreach (var relationship in relationships.Root!.Elements(Package + "Relationship")
            .Where(node => ((string?)node.Attribute("Type"))?.EndsWith("/calcChain", StringComparison.OrdinalIgnoreCase) == true).ToArray())
        {
            // The normalized target serves as the archive entry name and, with a leading '/', as
            // the PartName matched in the content types.
            string part = NormalizeWorksheetTarget((string?)relationship.Attribute("Target"));
            archive.GetEntry(part)?.Delete();
            content.Root!.Elements(ContentTypes + "Override")
                .Where(node => string.Equals((string?)node.Attribute("PartName"), "/" + part, StringComparison.OrdinalIgnoreCase))
                .Remove();
            relationship.Remove();
        }
        Replace(archive, "xl/_rels/workbook.xml.rels", relationships);
        Replace(archive, "[Content_Types].xml", content);

        // A missing calcPr is appended to the workbook root.
        var calc = workbook.Root!.Element(Main + "calcPr");
        if (calc == null) workbook.Root.Add(calc = new XElement(Main + "calcPr"));
        calc.SetAttributeValue("calcMode", "auto");
        calc.SetAttributeValue("fullCalcOnLoad", 1);
        calc.SetAttributeValue("forceFullCalc", 1);
    }

    /// <summary>
    /// Builds an item map with each item's pricing inputs, breakdown sheet, final rate cell and
    /// source occurrences, then links it from the workbook relationships and registers its content
    /// type. Items with no target get empty sheet and cell attributes, and manual numeric inputs
    /// are stored as JSON text in a child element.
    /// </summary>
    private static void WriteItemMap(
        ZipArchive archive,
        IReadOnlyList<BoqItem> items,
        IReadOnlyDictionary<Guid, CustomTemplateRateTarget> targets)
    {
        var mapDocument = new XDocument(
            new XElement(Mepx + "items",
                new XAttribute("authority", "TEMPLATE_AUTHORITATIVE_PRICING"),
                items.Select(item => new XElement(Mepx + "item",
                    new XAttribute("id", item.Id.ToString("D")),
                    new XAttribute("discipline", item.Discipline),
                    new XAttribute("division", item.Division ?? string.Empty),
                    new XAttribute("section", item.Section ?? string.Empty),
                    new XAttribute("family", item.Family ?? item.Group ?? string.Empty),
                    new XAttribute("originalDescription", item.Description ?? string.Empty),
                    new XAttribute("normalizedDescription", item.NormalizedDescription ?? string.Empty),
                    new XAttribute("size", item.SizeOrCapacity ?? string.Empty),
                    new XAttribute("unit", item.Unit ?? string.Empty),
                    new XAttribute("quantity", item.Quantity.ToString(CultureInfo.InvariantCulture)),
                    new XAttribute("supplier", item.Supplier ?? string.Empty),
                    new XAttribute("supplierManuallyApproved", item.SupplierManuallyApproved),
                    new XElement(Mepx + "numericInputs", JsonSerializer.Serialize(item.ManualNumericInputs)),
                    new XAttribute("breakdownSheet", targets.GetValueOrDefault(item.Id)?.SheetName ?? string.Empty),
                    new XAttribute("finalRateCell", targets.GetValueOrDefault(item.Id)?.CellReference ?? string.Empty),
                    item.SourceOccurrences.Select(source => new XElement(Mepx + "source",
                        new XAttribute("workbook", source.SourceFile ?? string.Empty),
                        new XAttribute("sheet", source.SourceSheet ?? string.Empty),
                        new XAttribute("row", source.SourceRow),
                        new XAttribute("itemCode", source.ItemNumber ?? string.Empty),
                        new XAttribute("description", source.OriginalDescription ?? string.Empty)))))));

        const string entryName = "customXml/mepxItemMap.xml";
        // Every entry sharing the map prefix is deleted before the new one is written, so only one
        // map part remains. ToArray is needed because deleting changes the entry collection.
        foreach (var entry in archive.Entries
            .Where(entry => entry.FullName.StartsWith("customXml/mepxItemMap", StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            entry.Delete();
        }

        WriteNew(archive, entryName, mapDocument);

        // Package-level links to the map are removed and not re-added, so the map is linked only
        // from the workbook below.
        var packageRelationships = Load(archive, "_rels/.rels");
        packageRelationships.Root!.Elements(Package + "Relationship")
            .Where(node => (string?)node.Attribute("Type") == CustomXmlRelationship
                && ((string?)node.Attribute("Target"))?.TrimStart('/').StartsWith("customXml/mepxItemMap", StringComparison.OrdinalIgnoreCase) == true)
            .Remove();
        Replace(archive, "_rels/.rels", packageRelationships);

        var workbookRelationships = Load(archive, "xl/_rels/workbook.xml.rels");
        workbookRelationships.Root!.Elements(Package + "Relationship")
            .Where(node => (string?)node.Attribute("Type") == CustomXmlRelationship
                && ((string?)node.Attribute("Target"))?.StartsWith("../customXml/mepxItemMap", StringComparison.OrdinalIgnoreCase) == true)
            .Remove();
        var existingIds = workbookRelationships.Root.Elements(Package + "Relationship")
            .Select(node => (string?)node.Attribute("Id") ?? string.Empty)
            .ToHashSet(StringComparer.Ordinal);
        // Picks the lowest unused id among mepxCustom1, mepxCustom2 and so on, since HashSet.Add
        // returns false while an id is taken.
        int relationshipIndex = 1;
        while (!existingIds.Add("mepxCustom" + relationshipIndex)) relationshipIndex++;
        // The target is relative to the xl folder, hence the "../" prefix.
        workbookRelationships.Root.Add(new XElement(Package + "Relationship",
            new XAttribute("Id", "mepxCustom" + relationshipIndex),
            new XAttribute("Type", CustomXmlRelationship),
            new XAttribute("Target", "../" + entryName)));
        Replace(archive, "xl/_rels/workbook.xml.rels", workbookRelationships);

        var content = Load(archive, "[Content_Types].xml");
        // The override is added only once, matching the part name without regard to case.
        if (!content.Root!.Elements(ContentTypes + "Override")
            .Any(node => string.Equals((string?)node.Attribute("PartName"), "/" + entryName, StringComparison.OrdinalIgnoreCase)))
        {
            content.Root.Add(new XElement(ContentTypes + "Override",
                new XAttribute("PartName", "/" + entryName),
                new XAttribute("ContentType", "application/xml")));
        }
        Replace(archive, "[Content_Types].xml", content);
    }

    /// <summary>
    /// Processes each part whose name ends in "/qsMap.xml" and writes it back. Formula cells keep
    /// their formula but get a cached value of 0, while other cells lose their value, inline string
    /// and type. The cell elements themselves stay.
    /// </summary>
    private static void RemoveLegacyItemMaps(ZipArchive archive)
    {
        foreach (string part in archive.Entries.Where(entry => entry.FullName.EndsWith("/qsMap.xml", StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.FullName).ToArray())
        {
            var document = Load(archive, part);
            foreach (var formula in document.Descendants(Main + "c").Where(cell => cell.Element(Main + "f") != null))
            {
                // Only the first cached value is removed before "0" is added.
                formula.Element(Main + "v")?.Remove();
                formula.Add(new XElement(Main + "v", "0"));
            }
            foreach (var text in document.Descendants(Main + "c").Where(cell => cell.Element(Main + "f") == null))
            {
                text.Elements(Main + "v").Remove();
                text.Elements(Main + "is").Remove();
                text.Attribute("t")?.Remove();
            }
            Replace(archive, part, document);
        }
    }
}
