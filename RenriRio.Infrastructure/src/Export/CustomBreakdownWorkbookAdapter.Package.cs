/*
 * Rewrites and inspects the zipped XML parts of an .xlsx workbook with LINQ to XML. It drops
 * unused shared strings and renumbers the cells that point at them, and it counts error tokens and
 * leftover literal inputs in a saved file. It also adds a generated worksheet of cost factors
 * whose formulas feed target cells that have no formula of their own. Every part is read through
 * Load, and changed parts are written back through Replace, which deletes the old entry and
 * creates a new one, so the archive must be writable for any method that edits.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Copies of the si elements are taken before anything changes, because the root is cleared
    /// later and the kept strings are re-added from these copies by old index.
    /// </summary>
    private static void CompactSharedStrings(ZipArchive archive)
    {
        if (archive.GetEntry("xl/sharedStrings.xml") is null) return;
        var shared = Load(archive, "xl/sharedStrings.xml");
        var nodes = shared.Root?.Elements(Main + "si")
            .Select(node => new XElement(node)).ToArray() ?? Array.Empty<XElement>();
        // Every .xml entry under xl/worksheets/ is scanned, since any sheet may reference a shared
        // string.
        var worksheets = archive.Entries
            .Where(entry => entry.FullName.StartsWith("xl/worksheets/", StringComparison.OrdinalIgnoreCase) &&
                            entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.FullName).ToArray();
        var packageDocuments = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
        var used = new SortedSet<int>();
        foreach (var worksheetPath in worksheets)
        {
            var document = Load(archive, worksheetPath);
            packageDocuments[worksheetPath] = document;
            // Only cells typed "s" with a numeric value that falls inside the shared string table
            // count as used; other values are ignored.
            used.UnionWith(document.Descendants(Main + "c")
                .Where(cell => (string?)cell.Attribute("t") == "s")
                .Select(cell => cell.Element(Main + "v")?.Value)
                .Where(value => int.TryParse(value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out _))
                .Select(value => int.Parse(value!, CultureInfo.InvariantCulture))
                .Where(index => index >= 0 && index < nodes.Length));
        }
        // When every string is used, nothing is renumbered and no part is rewritten.
        if (used.Count == nodes.Length) return;
        // Used indexes are taken in ascending order and mapped to a dense sequence, so used {0, 3,
        // 5} becomes 0→0, 3→1, 5→2.
        var remap = used.Select((oldIndex, newIndex) => (oldIndex, newIndex))
            .ToDictionary(pair => pair.oldIndex, pair => pair.newIndex);
        foreach (var entry in packageDocuments)
        {
            var changedDocument = false;
            foreach (var value in entry.Value.Descendants(Main + "c")
                         .Where(cell => (string?)cell.Attribute("t") == "s")
                         .Select(cell => cell.Element(Main + "v"))
                         .Where(value => int.TryParse(value?.Value, NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out _)))
            {
                var old = int.Parse(value!.Value, CultureInfo.InvariantCulture);
                // Indexes missing from the map and indexes whose number stays the same are left as
                // they are, and a sheet is rewritten only if at least one of its cells changed.
                if (!remap.TryGetValue(old, out var replacement) || old == replacement) continue;
                value.Value = replacement.ToString(CultureInfo.InvariantCulture);
                changedDocument = true;
            }
            if (changedDocument) Replace(archive, entry.Key, entry.Value);
        }
        shared.Root!.RemoveNodes();
        foreach (var index in used) shared.Root.Add(nodes[index]);
        // Both count and uniqueCount are set to the number of kept strings.
        shared.Root.SetAttributeValue("count", used.Count);
        shared.Root.SetAttributeValue("uniqueCount", used.Count);
        Replace(archive, "xl/sharedStrings.xml", shared);
    }

    /// <summary>
    /// Returns how many #REF!, #NAME? or #VALUE! tokens appear, ignoring case, in the raw text of
    /// all XML parts of the file at path, shared strings included.
    /// </summary>
    private static int BrokenReferences(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var count = 0;
        foreach (var entry in archive.Entries.Where(entry =>
                     entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            using var reader = new StreamReader(entry.Open());
            count += Regex.Matches(reader.ReadToEnd(),
                "#REF!|#NAME\\?|#VALUE!",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Count;
        }
        return count;
    }

    /// <summary>
    /// Counts the unassigned item blocks in each region that still hold a literal value in any
    /// mapped input column.
    /// </summary>
    private static int CountStaleMappedInputs(
        string path,
        IReadOnlyList<CustomBreakdownItemRegion> regions,
        IReadOnlyDictionary<CustomBreakdownItemRegion, List<BoqItem>> assignments)
    {
        using var archive = ZipFile.OpenRead(path);
        var book = Load(archive, "xl/workbook.xml");
        var rels = Load(archive, "xl/_rels/workbook.xml.rels");
        // Maps relationship Id to worksheet part path, and then sheet name to part path; a region
        // whose sheet name is not in the workbook throws on lookup.
        var targets = rels.Root!.Elements(Package + "Relationship")
            .Where(node => (string?)node.Attribute("Type") == WorksheetRelationship)
            .ToDictionary(node => (string)node.Attribute("Id")!,
                node => NormalizeWorksheetTarget((string)node.Attribute("Target")!));
        var sheets = book.Descendants(Main + "sheet")
            .ToDictionary(node => (string?)node.Attribute("name") ?? string.Empty,
                node => targets[(string)node.Attribute(Office + "id")!],
                StringComparer.OrdinalIgnoreCase);
        var stale = 0;
        foreach (var region in regions)
        {
            var sheet = Load(archive, sheets[region.SheetName]);
            var assigned = assignments.TryGetValue(region, out var items) ? items.Count : 0;
            // For example, rows 10 to 21 with BlockHeight 3 give 12 / 3 = 4 blocks, and a region
            // is never treated as having fewer than one block or a height below 1.
            var blocks = Math.Max(1, (region.LastItemRow - region.FirstItemRow + 1) /
                                     Math.Max(1, region.BlockHeight));
            // Blocks before the assigned count hold placed items, so only the rest are checked;
            // with 4 blocks and 2 assigned, blocks 2 and 3 (rows 16 and 19 in the example) are
            // examined.
            foreach (var block in Enumerable.Range(assigned, Math.Max(0, blocks - assigned)))
            {
                var row = region.FirstItemRow + block * Math.Max(1, region.BlockHeight);
                foreach (var column in new[]
                {
                    region.DescriptionColumn, region.UnitColumn, region.QuantityColumn,
                    region.ItemCodeColumn, region.SizeColumn, region.BoqItemIdColumn
                }.Where(column => column > 0))
                {
                    var reference = OpenXmlWorkbookProbeService.ColumnName(column) +
                                    row.ToString(CultureInfo.InvariantCulture);
                    var cell = sheet.Descendants(Main + "c").FirstOrDefault(node =>
                        string.Equals((string?)node.Attribute("r"), reference,
                            StringComparison.OrdinalIgnoreCase));
                    // A cell is counted only when it exists, has no formula and still holds a
                    // value or an inline string.
                    if (cell is not null && cell.Element(Main + "f") is null &&
                        (cell.Element(Main + "v") is not null || cell.Element(Main + "is") is not null))
                    {
                        stale++;
                    }
                }
            }
        }
        return stale;
    }

    /// <summary>
    /// Lower-cases the text and collapses each run of characters that are neither letters nor
    /// decimal digits into one space, so "Pipe-Work (DN50)" becomes "pipe work dn50"; null gives an
    /// empty string.
    /// </summary>
    private static string Normalize(string value) =>
        Regex.Replace((value ?? string.Empty).ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", " ",
            RegexOptions.CultureInvariant).Trim();

    /// <summary>
    /// Returns the SHA-256 of the file content as uppercase hex.
    /// </summary>
    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Turns a relationship target into a package path: "worksheets/sheet1.xml" and
    /// "/xl/worksheets/sheet1.xml" both become "xl/worksheets/sheet1.xml".
    /// </summary>
    private static string NormalizeWorksheetTarget(string target)
    {
        target = target.Replace('\\', '/').TrimStart('/');
        return target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? target : $"xl/{target}";
    }

    /// <summary>
    /// Throws InvalidDataException when the part is absent, and keeps whitespace so that text
    /// content survives a later save unchanged.
    /// </summary>
    private static XDocument Load(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name) ??
                    throw new InvalidDataException($"Missing workbook package part: {name}");
        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Deleting first keeps a single entry per name, because CreateEntry would otherwise add a
    /// duplicate.
    /// </summary>
    private static void Replace(ZipArchive archive, string name, XDocument document)
    {
        archive.GetEntry(name)?.Delete();
        WriteNew(archive, name, document);
    }

    private static void WriteNew(ZipArchive archive, string name, XDocument document)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        document.Save(stream, SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// For each placement whose target cell lacks a formula, writes one row of factors to a new
    /// sheet and points the target cell at that row's final rate; book and rels are changed in
    /// memory, and only rels, the content types, the touched sheets and the new part are written
    /// here.
    /// </summary>
    private static void ApplyMissingCompanyFactors(ZipArchive zip, XDocument book, XDocument rels,
        IReadOnlyList<Placement> placements, IDictionary<Guid, CustomTemplateRateTarget> targets)
    {
        var parts = rels.Root!.Elements(Package + "Relationship").ToDictionary(
            r => (string)r.Attribute("Id")!,
            r => NormalizeWorksheetTarget((string)r.Attribute("Target")!));
        var sheetPaths = book.Descendants(Main + "sheet").ToDictionary(
            s => (string)s.Attribute("name")!,
            s => parts[(string)s.Attribute(Office + "id")!],
            StringComparer.OrdinalIgnoreCase);
        var sheetPart = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);
        var sheetCells = new Dictionary<string, Dictionary<string, XElement>>(StringComparer.OrdinalIgnoreCase);
        // Row 1 of the new sheet holds the column labels and items start at row 2, so row also
        // tells whether any item was written.
        XDocument data = new(new XElement(Main + "worksheet", new XElement(Main + "sheetData")));
        var sheetData = data.Root!.Element(Main + "sheetData")!;
        var row = 2;
        var factorName = "MEPX Default Cost Factors";
        // If "MEPX Default Cost Factors" already names a sheet, ignoring case, the names "MEPX
        // Default Factors 2", "MEPX Default Factors 3" and so on are tried until one is free.
        for (var suffix = 2; sheetPaths.ContainsKey(factorName); suffix++)
            factorName = "MEPX Default Factors " + suffix;

        foreach (var placement in placements)
        {
            var source = placement.Item.Source;
            var target = targets[source.Id];
            // Each source sheet is loaded once and indexed by cell reference, and the same
            // XDocument is kept so that edits to target cells are written back at the end.
            if (!sheetPart.TryGetValue(target.SheetName, out var sourceSheet))
            {
                sheetPart.Add(target.SheetName, sourceSheet = Load(zip, sheetPaths[target.SheetName]));
                sheetCells.Add(target.SheetName, sourceSheet.Descendants(Main + "c")
                    .ToDictionary(cell => (string)cell.Attribute("r")!, StringComparer.OrdinalIgnoreCase));
            }
            if (!sheetCells[target.SheetName].TryGetValue(target.CellReference, out var finalCell))
                throw new InvalidDataException(
                    $"Generated rate target is missing: {target.SheetName}!{target.CellReference}");
            // Target cells that already have a formula are left alone and get no factor row.
            if (finalCell.Element(Main + "f") is not null) continue;
            // A target that has commercial inputs but no formula is an error and is not rebuilt.
            if (placement.Layout.CommercialInputs.Count > 0)
                throw new InvalidDataException(
                    $"Company factors exist but its Final Rate formula is missing. Review the template instead of replacing its methodology.");

            var rowNumber = row++;
            var column = 1;
            var refs = new Dictionary<string, string>(StringComparer.Ordinal);
            SetText(sheetData, rowNumber, column, source.Description);
            SetText(sheetData, 1, column++, "Item");
            SetText(sheetData, rowNumber, column, source.Id.ToString("D"));
            SetText(sheetData, 1, column++, "Item identity");
            string Rate(string label, string component, decimal value) => Cell(label, value);
            // Writes the label into row 1 of the current column, places a value or formula cell in
            // this item's row, advances the column and returns the cell reference; columns run
            // from C for Material to Y for the final rate, and to Z when an override is added.
            string Cell(string label, decimal value, string? calculation = null)
            {
                var next = OpenXmlWorkbookProbeService.ColumnName(column) +
                           rowNumber.ToString(CultureInfo.InvariantCulture);
                SetText(sheetData, 1, column++, label);
                var cell = new XElement(Main + "c");
                cell.SetAttributeValue("r", next);
                if (calculation is null)
                {
                    cell.Add(new XElement(Main + "v",
                        value.ToString(CultureInfo.InvariantCulture)));
                }
                else
                {
                    cell.Add(new XElement(Main + "f", calculation));
                }
                // The row element is created on first use and cells are appended in column order.
                var rowElement = sheetData.Elements(Main + "row").FirstOrDefault(r =>
                    (string?)r.Attribute("r") == rowNumber.ToString(CultureInfo.InvariantCulture));
                if (rowElement is null)
                    sheetData.Add(rowElement = new XElement(Main + "row", new XAttribute("r", rowNumber)));
                rowElement.Add(cell);
                refs[label] = next;
                return next;
            }
            var material = Rate("Material", "Material", source.EffectiveMaterialSupplyRate);
            var accessories = Rate("Accessories", "Accessories", source.EffectiveAccessories);
            var labour = Rate("Labour", "InstallationLabour", source.EffectiveInstallationLabour);
            var plant = Rate("Plant", "Equipment", source.EffectivePlantAndEquipment);
            var civil = Cell("Civil", source.CivilWorks);
            var excavation = Cell("Excavation", source.Excavation);
            var backfill = Cell("Backfilling", source.Backfilling);
            var vat = Cell("VAT %", source.VatRate);
            var transport = Cell("Transportation %", source.TransportationRate);
            var storage = Cell("Storage %", source.StorageHandlingRate);
            // Wastage is zero when the applied QS costs already own it.
            var waste = Cell("Wastage %", source.QsAppliedCosts?.OwnsWastage == true ? 0 : source.WastageRate);
            var tools = Cell("Tools %", source.ToolsRate);
            var plantRate = Cell("Plant factor %", source.PlantEquipmentRate);
            var testRate = Cell("Testing %", source.TestingRate);
            var site = Cell("Site %", source.HseQaQcBimRate);
            var risk = Cell("Risk %", source.RiskContingencyRate);
            var overhead = Cell("Overhead %", source.OverheadsRate);
            var margin = Cell("Profit margin %", source.TargetProfitMarginRate);
            var test = Cell("Explicit testing", source.QsAppliedCosts?.TestingCost ?? 0m);
            // For row 2 this gives (C2+D2)*(1+J2), which is material plus accessories with VAT.
            var direct = Cell("Total material", 0, $"({material}+{accessories})*(1+{vat})");
            var directCost = Cell("Direct cost", 0,
                $"{direct}*(1+{transport}+{storage}+{waste}+{tools}+{plantRate})+{labour}+{plant}+{civil}+{excavation}+{backfill}");
            // The testing percentage is applied to direct cost only when there are no applied QS
            // costs or the commercial risk is separate; otherwise the term is the literal 0.
            var testing = source.QsAppliedCosts is null || source.HasSeparateCommercialTcRisk
                ? directCost + "*" + testRate : "0";
            var dry = Cell("Dry cost", 0, $"{directCost}*(1+{site})+{test}+{testing}");
            // For row 2 this reads ROUNDUP(X2*(1+R2)*(1+S2)/(1-T2),0), which applies risk and
            // overhead, divides by one minus the margin and rounds up to a whole number.
            var final = Cell("Final unit rate", 0, $"ROUNDUP({dry}*(1+{risk})*(1+{overhead})/(1-{margin}),0)");
            // An entered rate adds a literal cell in the next column, and the target then points
            // at it instead of the computed rate.
            if (source.HasEnteredRate) final = Cell("Engineer rate override", source.FinalUnitRate);
            ClearCell(finalCell);
            // The sheet name is quoted because the generated names contain spaces.
            finalCell.Add(new XElement(Main + "f", "'" + factorName + "'!" + final));
        }
        // With no rows written, no target cell was cleared, so the method leaves the package and
        // the in-memory documents unchanged.
        if (row == 2) return;

        // The random suffix keeps the part name unique, and the same text serves as the
        // relationship Id referenced by the new sheet element.
        var sheetId = "mepxFactors" + Guid.NewGuid().ToString("N");
        var partName = "xl/worksheets/" + sheetId + ".xml";
        Replace(zip, partName, data);
        var sheets = book.Root!.Element(Main + "sheets")!;
        // The new sheetId is one more than the highest existing one.
        sheets.Add(new XElement(Main + "sheet",
            new XAttribute("name", factorName),
            new XAttribute("sheetId", sheets.Elements().Max(s => (uint?)s.Attribute("sheetId") ?? 0) + 1),
            new XAttribute(Office + "id", sheetId)));
        rels.Root.Add(new XElement(Package + "Relationship",
            new XAttribute("Id", sheetId),
            new XAttribute("Type", WorksheetRelationship),
            new XAttribute("Target", partName[3..])));
        var contentTypes = Load(zip, "[Content_Types].xml");
        // The part needs a content type override, whose PartName is absolute and starts with a
        // slash.
        contentTypes.Root!.Add(new XElement(ContentTypes + "Override",
            new XAttribute("PartName", "/" + partName),
            new XAttribute("ContentType",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
        Replace(zip, "[Content_Types].xml", contentTypes);
        foreach (var item in sheetPart)
            Replace(zip, sheetPaths[item.Key], item.Value);
        Replace(zip, "xl/_rels/workbook.xml.rels", rels);
    }
}
