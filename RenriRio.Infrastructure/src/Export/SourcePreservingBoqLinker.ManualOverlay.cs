/*
 * Inserts approved manual BOQ addition rows into one source workbook held in an open zip archive
 * and keeps every reference to the moved rows consistent. Additions are filtered to this file, to
 * live eligible items and to items that record the addition, then checked against the approved
 * SHA-256 fingerprint of the file. Worksheets and the table, chart, drawing and comment parts are
 * loaded once and edited in memory, one insertion point at a time from the bottom of each sheet
 * upward. Each insertion shifts formulas, addresses, defined names, hyperlinks, drawing anchors
 * and the caller's managed links before the new rows are built from a copy of the anchor row.
 * Sheets are written back at the end, and other parts only when they changed.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    /// <summary>
    /// Returns the number of additions inserted and appends one managed rate link and one
    /// validation row per inserted row; the managed list is also rewritten as rows move.
    /// </summary>
    private static int ApplyManualOverlay(ZipArchive archive, XDocument workbookXml, XDocument workbookRelationships, ProjectState state, string sourcePath, string destination, Func<BoqItem, AdditionRate> resolve, List<ManagedBoqRateLink>? managed, List<OriginalBoqValidationRow> validation, IReadOnlySet<Guid> eligibleItems)
    {
        if (state.ManualBoqAdditions.Count == 0) return 0;
        // ToDictionary throws if a mechanical and an electrical item share an Id.
        var live = state.MechanicalItems.Concat(state.ElectricalItems).ToDictionary(i => i.Id);
        // An addition is kept only if its item still records an occurrence pointing back to this
        // addition, so additions orphaned from their item are skipped.
        var additions = state.ManualBoqAdditions.Where(a =>
            a.Destination.File.Equals(sourcePath, StringComparison.OrdinalIgnoreCase) &&
            live.ContainsKey(a.ItemId) &&
            eligibleItems.Contains(a.ItemId))
            .Where(a => live[a.ItemId].SourceOccurrences.Any(s => s.ManualAdditionId == a.Id)).ToArray();
        if (additions.Length == 0) return 0;
        // Only 64-character values, the length of a hex SHA-256 digest, are checked; other
        // fingerprints are ignored rather than compared.
        var fingerprints = additions.Select(a => a.Destination.SourceFileFingerprint).Where(s => s.Length == 64).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (fingerprints.Length > 0)
        {
            using var stream = File.OpenRead(sourcePath);
            // Convert.ToHexString gives uppercase hex, so the comparison below ignores case.
            var current = Convert.ToHexString(SHA256.HashData(stream));
            if (fingerprints.Any(f => !f.Equals(current, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("The source workbook changed after the manual destination was approved. Review the insertion anchors before exporting; the original file was not modified.");
        }
        // Maps relationship Id to the normalized worksheet part path; other relationship types,
        // such as styles or themes, are left out.
        var relationships = workbookRelationships.Root!.Elements(PackageRelationships + "Relationship")
            .Where(r => (string?)r.Attribute("Type") == WorksheetRelationship)
            .ToDictionary(r => (string?)r.Attribute("Id")!, r => NormalizeWorksheetTarget((string?)r.Attribute("Target")));
        // Index is the sheet's position among all sheet elements before filtering, which is what
        // localSheetId in defined names refers to.
        var sheets = workbookXml.Descendants(Main + "sheet").Select((s, i) => new { Name = (string?)s.Attribute("name")!, Part = relationships.GetValueOrDefault((string?)s.Attribute(OfficeRelationships + "id") ?? "") ?? "", Index = i }).Where(s => s.Part.Length > 0).ToArray();
        var sheetDocs = sheets.ToDictionary(s => s.Name, s => Load(archive, s.Part), StringComparer.OrdinalIgnoreCase);
        // Load the table, chart, drawing and comment parts that may reference
        // a worksheet.
        var xmlParts = archive.Entries.Where(e =>
            e.FullName.StartsWith("xl/", StringComparison.Ordinal) &&
            (e.FullName.StartsWith("xl/tables/") || e.FullName.StartsWith("xl/charts/") || e.FullName.StartsWith("xl/drawings/") || e.FullName.StartsWith("xl/comments")) &&
            e.FullName.EndsWith(".xml")).Select(e => e.FullName).ToDictionary(p => p, p => Load(archive, p));
        // Deep copies taken before any edit, compared at the end to decide which parts are
        // rewritten.
        var originalParts = xmlParts.ToDictionary(p => p.Key, p => new XDocument(p.Value));
        // Relationship owners let formulas inside charts, drawings, tables
        // and comments keep their sheet identity.
        var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in sheets)
        {
            // For a part such as xl/worksheets/sheet1.xml this gives
            // xl/worksheets/_rels/sheet1.xml.rels.
            var rels = Path.GetDirectoryName(item.Part)!.Replace('\\', '/') + "/_rels/" + Path.GetFileName(item.Part) + ".rels";
            if (archive.GetEntry(rels) is null) continue;
            foreach (var r in Load(archive, rels).Root!.Elements(PackageRelationships + "Relationship").Where(r => (string?)r.Attribute("TargetMode") != "External"))
            {
                var target = (string?)r.Attribute("Target") ?? "";
                // Resolving against a dummy absolute URI turns a relative target like
                // ../drawings/drawing1.xml into xl/drawings/drawing1.xml. Only parts a worksheet
                // targets directly get an owner; any other part keeps an empty owner.
                owners[new Uri(new Uri("https://package/" + item.Part), target).AbsolutePath.TrimStart('/')] = item.Name;
            }
        }
        // Rates are resolved once, before any row moves, and reused for the cell values and the
        // managed link.
        var resolved = additions.ToDictionary(a => a.Id, a => resolve(live[a.ItemId]));
        foreach (var sheetGroup in additions.GroupBy(a => a.Destination.Sheet, StringComparer.OrdinalIgnoreCase))
        {
            if (!sheetDocs.TryGetValue(sheetGroup.Key, out var ws)) throw new InvalidDataException("Manual BOQ destination sheet is missing: " + sheetGroup.Key);
            var sheet = sheets.Single(s => s.Name.Equals(sheetGroup.Key, StringComparison.OrdinalIgnoreCase));
            // Process one insertion group per anchor, from the bottom up, so
            // pending anchors above keep their rows.
            foreach (var anchorGroup in sheetGroup.GroupBy(a => a.Destination.AnchorRow + (a.Destination.After ? 1 : 0)).OrderByDescending(g => g.Key))
            {
            var at = anchorGroup.Key;
            var count = anchorGroup.Count();
            var groupAdditions = anchorGroup.ToArray();
            var sheetData = ws.Root!.Element(Main + "sheetData") ?? throw new InvalidDataException("Destination has no worksheet data.");
            // The first addition's anchor row is the template for the whole group.
            var anchor = groupAdditions[0].Destination.AnchorRow;
            var source = sheetData.Elements(Main + "row").SingleOrDefault(r => (int?)r.Attribute("r") == anchor) ?? throw new InvalidDataException("The chosen source insertion anchor no longer exists.");
            // A detached copy, so the edits below and the later row shifts leave the template
            // untouched.
            source = new XElement(source);
            foreach (var c in source.Elements(Main + "c"))
            {
                var f = c.Element(Main + "f");
                // Only shared-formula followers (an empty formula with t="shared") need their text
                // rebuilt from the master.
                if (f is null || f.Value.Length > 0 || (string?)f.Attribute("t") != "shared") continue;
                var si = (string?)f.Attribute("si");
                var master = ws.Descendants(Main + "c").FirstOrDefault(candidate => { var a = candidate.Element(Main + "f"); return a is not null && (string?)a.Attribute("si") == si && a.Value.Length > 0; }) ?? throw new InvalidDataException("Unresolved shared formula in the chosen BOQ anchor.");
                var master0 = (string?)master.Attribute("r")!;
                // The row is the digits of the master's address, so "D5" gives 5.
                var masterRow = int.Parse(new string(master0.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture);
                // Moves the master's relative references by the row and column distance to this
                // cell; a master "B5*C5" at D5 copied to D12 becomes "B12*C12".
                f.Value = ShiftOverlayFormula(master.Element(Main + "f")!.Value, sheet.Name, sheet.Name, 1, anchor - masterRow, true, ColumnNumber((string?)c.Attribute("r")!) - ColumnNumber(master0));
            }
            // Inherit the source row's exact merges.  Do not synthesize a
            // description/amount merge when the source row has none.
            var groups = ws.Descendants(Main + "mergeCell").Select(m => (string?)m.Attribute("ref") ?? "").Where(r => Regex.Matches(r, "[0-9]+").Select(m => int.Parse(m.Value, CultureInfo.InvariantCulture)).SequenceEqual([anchor, anchor])).ToArray();
            foreach (var a in ws.Descendants(Main + "f").Where(f => (string?)f.Attribute("t") == "array"))
            {
                var r = (string?)a.Attribute("ref");
                if (r is null) continue;
                var v = Regex.Matches(r, "[0-9]+").Select(m => int.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
                // Inserting strictly inside a multi-row array range is refused: with ref "F5:F9",
                // at 7 throws but at 5 does not. Single-cell refs have one number and pass.
                if (v.Length == 2 && at > v[0] && at <= v[1]) throw new InvalidDataException("The chosen insertion intersects an array formula. Choose a normal BOQ item row.");
            }
            foreach (var (name, doc) in sheetDocs)
            {
                foreach (var formula in doc.Descendants().Where(e => e.Name.LocalName is "f" or "formula" or "formula1" or "formula2"))
                {
                    // Runs for every sheet because formulas anywhere can point at the sheet
                    // receiving rows; name is the owner used for unqualified references.
                    var updated = ShiftOverlayFormula(formula.Value, name, sheet.Name, at, count, false, 0);
                    if (formula.Value != updated && formula.Parent is { } p && p.Name == Main + "c")
                    {
                        // This is still the pre-shift address, which matches the managed links
                        // because they are updated only later in this group.
                        var address = (string?)p.Attribute("r") ?? "";
                        // Drop the cached value of a changed formula, except
                        // at the cells of managed links.
                        if (managed is null || !managed.Any(l => l.SourcePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase) &&
                            l.SourceSheet.Equals(name, StringComparison.OrdinalIgnoreCase) && (l.SourceCell == address || l.Amount?.Cell == address)))
                            p.Element(Main + "v")?.Remove();
                    }
                    // Written after the comparison above so the cache decision sees the old text.
                    formula.Value = updated;
                }
                foreach (var hyperlink in doc.Descendants(Main + "hyperlink").Attributes("location"))
                    hyperlink.Value = ShiftOverlayFormula(hyperlink.Value, name, sheet.Name, at, count, false, 0);
                if (name.Equals(sheet.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Frees rows at..at+count-1 for the new rows; for at 11 and count 2, row 11
                    // becomes 13.
                    foreach (var row in doc.Descendants(Main + "row"))
                        if ((int?)row.Attribute("r") is { } r && r >= at) row.SetAttributeValue("r", r + count);
                    foreach (var cell in doc.Descendants(Main + "c"))
                    {
                        if (cell.Attribute("r") is { } address) address.Value = OverlayAddress(address.Value, at, count);
                    }
                    // Covers merge, dimension, conditional-format, validation and filter ranges
                    // and pane positions on the inserted sheet.
                    foreach (var address in doc.Descendants().SelectMany(a => a.Attributes()).Where(a => a.Name.LocalName is "ref" or "sqref" or "topLeftCell"))
                        address.Value = OverlayAddress(address.Value, at, count);
                }
            }
            foreach (var definedName in workbookXml.Descendants(Main + "definedName"))
            {
                var localSheet = (int?)definedName.Attribute("localSheetId");
                // Sheet-scoped names resolve unqualified references against their own sheet;
                // workbook-scoped names get an empty owner.
                var localOwner = localSheet is { } sheetIndex ? sheets.Single(s => s.Index == sheetIndex).Name : "";
                definedName.Value = ShiftOverlayFormula(definedName.Value, localOwner, sheet.Name, at, count, false, 0);
            }
            foreach (var (partName, partDoc) in xmlParts)
            {
                // Parts without a worksheet owner use an empty owner, so only sheet-qualified
                // references in them can shift.
                var partOwner = owners.GetValueOrDefault(partName) ?? "";
                foreach (var formula in partDoc.Descendants().Where(e => e.Name.LocalName is "f" or "calculatedColumnFormula" or "totalsRowFormula"))
                    formula.Value = ShiftOverlayFormula(formula.Value, partOwner, sheet.Name, at, count, false, 0);
                if (partOwner.Equals(sheet.Name, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var reference in partDoc.Descendants().Attributes("ref"))
                        reference.Value = OverlayAddress(reference.Value, at, count);
                    // Drawing anchors hold zero-based rows.
                    foreach (var anchorRow in partDoc.Descendants().Where(e => e.Name.LocalName == "row" && e.Parent?.Name.LocalName is "from" or "to"))
                        if (int.TryParse(anchorRow.Value, out var zeroBasedRow) && zeroBasedRow + 1 >= at)
                            anchorRow.Value = (zeroBasedRow + count).ToString(CultureInfo.InvariantCulture);
                }
            }
            if (managed is not null)
            {
                // Links on this sheet move with the rows, including links added by groups
                // processed earlier in this loop, since they lie below this insertion.
                for (var i = 0; i < managed.Count; i++)
                {
                    var key = managed[i];
                    if (!key.SourcePath.Equals(sourcePath, StringComparison.OrdinalIgnoreCase) || !key.SourceSheet.Equals(sheet.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    managed[i] = key with
                    {
                        SourceCell = OverlayAddress(key.SourceCell, at, count),
                        Formula = ShiftOverlayFormula(key.Formula, sheet.Name, sheet.Name, at, count, false, 0),
                        // A row inserted before a managed amount changes its
                        // address.
                        Amount = key.Amount is null ? null : key.Amount with { Cell = OverlayAddress(key.Amount.Cell, at, count), Formula = ShiftOverlayFormula(key.Amount.Formula, sheet.Name, sheet.Name, at, count, false, 0) },
                        InvalidatedCaches = key.InvalidatedCaches?.Select(a => OverlayAddress(a, at, count)).ToArray()
                    };
                }
            }
            for (var index = 0; index < count; index++)
            {
                var addition = groupAdditions[index];
                var item = live[addition.ItemId];
                var dest = addition.Destination;
                // New rows fill the gap opened by the shift: at 11 with count 3 gives rows 11, 12
                // and 13.
                var rowIndex = at + index;
                // Row-level attributes such as style and height are copied; r and spans are set or
                // left out because they depend on the new position.
                var row = new XElement(Main + "row", source.Attributes().Where(a => a.Name.LocalName is not ("r" or "spans")), new XAttribute("r", rowIndex));
                XElement Cell(int column)
                {
                    var reference = OpenXmlWorkbookProbeService.ColumnName(column) + rowIndex;
                    var existing = row.Elements(Main + "c").SingleOrDefault(c => (string?)c.Attribute("r") == reference);
                    if (existing is null) { existing = new XElement(Main + "c", new XAttribute("r", reference)); row.Add(existing); }
                    // Clears whatever the copied template put in the cell so the value written
                    // next replaces it.
                    existing.Elements().Remove(); existing.SetAttributeValue("t", null); return existing;
                }
                // xml:space="preserve" keeps leading and trailing spaces of the description.
                void Text(int column, string text) { var c = Cell(column); c.SetAttributeValue("t", "inlineStr"); c.Add(new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text))); }
                foreach (var prototype in source.Elements(Main + "c"))
                {
                    // Column letters only: "D12" gives "D".
                    var columnText = new string(((string?)prototype.Attribute("r") ?? "").TakeWhile(char.IsLetter).ToArray());
                    if (columnText.Length == 0) continue;
                    var copied = new XElement(Main + "c", new XAttribute("r", columnText + rowIndex));
                    if (prototype.Attribute("s") is { } sourceStyle) copied.SetAttributeValue("s", sourceStyle.Value);
                    if (prototype.Element(Main + "f") is { Value.Length: > 0 } formula)
                        // First let copied references follow the insertion,
                        // then move relative references onto the new row.
                        copied.Add(new XElement(Main + "f", ShiftOverlayFormula(ShiftOverlayFormula(formula.Value, sheet.Name, sheet.Name, at, count, false, 0), sheet.Name, sheet.Name, 1, rowIndex - (anchor >= at ? anchor + count : anchor), true, 0)));
                    row.Add(copied);
                }
                Text(dest.DescriptionColumn, item.TenderDescription);
                Text(dest.UnitColumn, item.Unit);
                // Quantity is written as a plain number in invariant culture, not a formula.
                Cell(dest.QuantityColumn).Add(new XElement(Main + "v", item.Quantity.ToString(CultureInfo.InvariantCulture)));
                var resolution = resolved[addition.Id];
                var rate = Cell(dest.RateColumn);
                rate.Add(new XElement(Main + "f", resolution.Formula));
                // A blank resolution leaves the rate formula without a cached value.
                if (!resolution.Blank) rate.Add(new XElement(Main + "v", resolution.Rate.ToString(CultureInfo.InvariantCulture)));
                ManagedBoqAmountLink? amountCachePlan = null;
                if (dest.AmountColumn > 0)
                {
                    // For quantity column E, rate column F and row 11 this gives "E11*F11".
                    var formula = OpenXmlWorkbookProbeService.ColumnName(dest.QuantityColumn) + rowIndex + "*" + OpenXmlWorkbookProbeService.ColumnName(dest.RateColumn) + rowIndex;
                    var c = Cell(dest.AmountColumn); c.Add(new XElement(Main + "f", formula));
                    if (!resolution.Blank) c.Add(new XElement(Main + "v", (item.Quantity * resolution.Rate).ToString(CultureInfo.InvariantCulture)));
                    // Records the amount cell, its formula and the expected cached value, or null
                    // when the rate is blank, for the managed link.
                    amountCachePlan = new ManagedBoqAmountLink(OpenXmlWorkbookProbeService.ColumnName(dest.AmountColumn) + rowIndex, formula, resolution.Blank ? null : item.Quantity * resolution.Rate, Array.Empty<string>());
                }
                foreach (var range in groups)
                {
                    var merges = ws.Root!.Element(Main + "mergeCells")!;
                    // Moves each captured anchor-row merge to the new row, so "B10:E10" becomes
                    // "B11:E11" for row 11.
                    merges.Add(new XElement(Main + "mergeCell", new XAttribute("ref", ShiftOverlayFormula(range, sheet.Name, sheet.Name, 1, rowIndex - anchor, true, 0))));
                    merges.SetAttributeValue("count", merges.Elements().Count());
                }
                // Cells created by Cell are appended after the copied ones, so they are re-sorted
                // by column number to keep ascending order.
                var orderedCells = row.Elements(Main + "c").OrderBy(c => ColumnNumber((string?)c.Attribute("r")!)).ToArray();
                row.Elements().Remove(); row.Add(orderedCells);
                sheetData.Add(row);
                managed?.Add(new ManagedBoqRateLink(sourcePath, destination, sheet.Part, sheet.Name, OpenXmlWorkbookProbeService.ColumnName(dest.RateColumn) + rowIndex, resolution.Formula, resolution.TargetSheet, resolution.TargetCell, item.Discipline, item.Id, resolution.Rate, resolution.Workbook, amountCachePlan) { CachedRateIsBlank = resolution.Blank });
                validation.Add(new OriginalBoqValidationRow(Path.GetFileName(sourcePath), sheet.Name, rowIndex, item.Discipline.ToString(), item.Description, "Manual addition", "Formula linked", "Approved internal addition; original source is unchanged."));
            }
            // New rows were appended at the end of sheetData, so all rows are reordered by row
            // number.
            var rows = sheetData.Elements(Main + "row").OrderBy(r => (int)r.Attribute("r")!).ToArray();
            sheetData.Elements().Remove(); sheetData.Add(rows);
            }
        }
        // Every worksheet is written back, since formulas on any sheet may have shifted.
        foreach (var item in sheets) Replace(archive, item.Part, sheetDocs[item.Name]);
        foreach (var part in xmlParts)
            // The parts were loaded up front and edited in place; rewrite only
            // those that differ from the copies taken before editing.
            if (!XNode.DeepEquals(part.Value, originalParts[part.Key]))
                Replace(archive, part.Key, part.Value);
        return additions.Length;
    }
}
