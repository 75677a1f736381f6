/*
 * Plans approved manual BOQ rows for one source workbook and uses that plan two ways: to rebuild
 * how an original worksheet part should look once those rows are inserted, and to check and strip
 * the rows from an exported copy so both can be compared. ApprovedInsertions is the shared plan,
 * and both users must derive the same row positions from it. Insertion shifts formulas,
 * hyperlinks, defined names, cell addresses, ranges and drawing anchors. Other helpers find or
 * append pricing columns and write or verify a quantity-times-rate line-total formula per source
 * row.
 */
using System.IO.Compression;
using System.Globalization;
using System.Numerics;
using System.Xml.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    /// <summary>
    /// Reads the leading letters as a base-26 column number, with 'A' giving 1: "AB12" gives 1*26 +
    /// 2 = 28.
    /// </summary>
    private static int ColumnNumber(string address) => address.TakeWhile(char.IsLetter).Aggregate(0, (n, c) => n * 26 + char.ToUpperInvariant(c) - 64);
    /// <summary>
    /// Keeps additions for this file whose item has a rate link, and groups them by sheet and
    /// insertion row. An "after" anchor inserts at the next row, so anchor 10 after gives 11.
    /// Groups are ordered from the highest row down, so inserting one group never moves the row of
    /// a group still waiting.
    /// </summary>
    private static PlannedInsertion[] ApprovedInsertions(ProjectState state, string sourcePath, IReadOnlyList<ManagedBoqRateLink> links)
        => state.ManualBoqAdditions.Where(a => a.Destination.File.Equals(sourcePath, StringComparison.OrdinalIgnoreCase) && links.Any(l => l.ItemId == a.ItemId)).GroupBy(a => (a.Destination.Sheet, a.Destination.AnchorRow + (a.Destination.After ? 1 : 0))).Select(g => new PlannedInsertion(g.Key.Sheet, g.Key.Item2, g.ToArray())).OrderByDescending(g => g.At).ToArray();

    /// <summary>
    /// Returns the given part of the original package with every planned insertion applied. Without
    /// a plan it is returned unchanged. The part entry must exist, or opening it fails.
    /// </summary>
    internal static XDocument ExpectedOriginalWithManualInsertions(ZipArchive original, string part, ProjectState state, string sourcePath, IReadOnlyList<ManagedBoqRateLink> links)
    {
        using var stream = original.GetEntry(part)!.Open();
        var sharedDocument = XDocument.Load(stream);
        var plan = ApprovedInsertions(state, sourcePath, links);
        if (plan.Length == 0) return sharedDocument;
        var workbook = Load(original, "xl/workbook.xml");
        // Maps worksheet relationship ids to normalized part paths, so each sheet in workbook.xml
        // can be paired with its part and its position.
        var rels = Load(original, "xl/_rels/workbook.xml.rels").Root!.Elements(PackageRelationships + "Relationship").Where(r => ((string?)r.Attribute("Type")) == WorksheetRelationship).ToDictionary(r => (string)r.Attribute("Id")!, r => NormalizeWorksheetTarget((string?)r.Attribute("Target")));
        var sheetParts = workbook.Descendants(Main + "sheet").Select((s, i) => ((string?)s.Attribute("name") ?? "", NormalizeWorksheetTarget(rels.GetValueOrDefault((string?)s.Attribute(PackageRelationships + "id") ?? "")), i)).ToArray();
        // The owner sheet is taken from the BOQ sheet-name finder. When no sheet matches, the
        // default tuple's null name becomes an empty string.
        string owner = sheetParts.FirstOrDefault(s=>s.Item1.Equals(BoqTemplate.FindSheetName(sheetParts.Select(x=>x.Item1)), StringComparison.OrdinalIgnoreCase)).Item1 ?? "";
        // Fallback: the first sheet whose relationships point, non-externally, to the drawing
        // numbered one above its position (first sheet to drawing1.xml) becomes the owner.
        if (owner.Length == 0)
            foreach (var sheet in sheetParts)
            {
                var rel = Path.GetDirectoryName(sheet.Item2)!.Replace('\\','/') + "/_rels/" + Path.GetFileName(sheet.Item2) + ".rels";
                if (original.GetEntry(rel) is not null && Load(original,rel).Root!.Elements(PackageRelationships+"Relationship").Where(r=>((string?)r.Attribute("TargetMode"))!="External").Any(r => NormalizeWorksheetTarget(((string?)r.Attribute("Target")) ?? "") == "xl/drawings/drawing" + (sheet.Item3 + 1) + ".xml"))
                {
                    owner = sheet.Item1;
                    break;
                }
            }
        // Cell addresses are captured before any shifting, so the link check below compares
        // against original addresses.
        var shared = sharedDocument.Descendants(Main + "c").ToDictionary(c => c, c => (string?)c.Attribute("r") ?? "");
        foreach (var insert in plan)
        {
            var row = insert.At; var extra = insert.Additions.Length;
            // The owner sheet is passed to ShiftOverlayFormula as the sheet these formulas sit on.
            // The insertion sheet, row and count decide which references move.
            foreach (var f in sharedDocument.Descendants().Where(e => e.Name.LocalName is "f" or "formula" or "formula1" or "formula2" or "calculatedColumnFormula" or "totalsRowFormula"))
            {
                var updated = ShiftOverlayFormula(f.Value, owner, insert.Sheet, row, extra, false, 0);
                // When a formula changes, its cached value is dropped, unless the cell is a
                // managed link target on the owner sheet, whose value is kept.
                if (updated != f.Value && f.Parent is not null && shared.TryGetValue(f.Parent, out var address) && links.All(l => !l.TargetSheet.Equals(owner, StringComparison.OrdinalIgnoreCase) || l.TargetCell != address)) f.Parent.Element(Main + "v")?.Remove();
                f.Value = updated;
            }
            foreach (var location in sharedDocument.Descendants(Main + "hyperlink").Attributes("location")) location.Value = ShiftOverlayFormula(location.Value, owner, insert.Sheet, row, extra, false, 0);
            foreach (var defined in sharedDocument.Descendants(Main + "definedName"))
            {
                // A defined name with localSheetId is shifted in the context of the sheet at that
                // position. A global name uses an empty sheet name. Single throws if no sheet has
                // that position.
                var scoped = (int?)defined.Attribute("localSheetId");
                var sheetName = scoped is null ? "" : sheetParts.Single(s => s.Item3 == scoped.Value).Item1;
                defined.Value = ShiftOverlayFormula(defined.Value, sheetName, insert.Sheet, row, extra, false, 0);
            }
            // Physical row numbers, cell addresses and range attributes move only when this part's
            // owner is the sheet receiving the rows. Rows at or below the insertion row move down
            // by the number of added rows.
            if (owner.Equals(insert.Sheet, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var r in sharedDocument.Descendants(Main + "row")) if (((int?)r.Attribute("r")) is int r0 && r0 >= row) r.SetAttributeValue("r", r0 + extra);
                foreach (var c in sharedDocument.Descendants(Main + "c")) { var attribute = c.Attribute("r"); if (attribute is not null) attribute.Value = OverlayAddress(attribute.Value, row, extra); }
                foreach (var attribute in sharedDocument.Descendants().Attributes().Where(a => a.Name.LocalName is "ref" or "sqref" or "topLeftCell")) attribute.Value = OverlayAddress(attribute.Value, row, extra);
                // Drawing anchor rows are zero-based, hence value + 1 compared with the one-based
                // insertion row.
                foreach (var e in sharedDocument.Descendants().Where(e=>e.Name.LocalName=="row" && e.Parent?.Name.LocalName is "from" or "to" && int.TryParse(e.Value, out var value) && value + 1 >= row)) e.Value = (int.Parse(e.Value) + extra).ToString(CultureInfo.InvariantCulture);
            }
        }
        return sharedDocument;
    }
    /// <summary>
    /// Finds each approved manual row in the exported copy, checks it against its item and managed
    /// link, then deletes it and the merges on it. Any mismatch throws InvalidDataException.
    /// </summary>
    internal static void ValidateAndRemoveManualRows(XDocument copy, string sheet, ProjectState state, string sourcePath, IReadOnlyList<ManagedBoqRateLink> links)
    {
        var plan = ApprovedInsertions(state, sourcePath, links);
        // ToDictionary throws if an id appears twice across both lists. A missing id makes the
        // lookup below throw.
        var items = state.MechanicalItems.Concat(state.ElectricalItems).ToDictionary(i => i.Id);
        foreach (var insertion in plan.Where(p => p.Sheet.Equals(sheet, StringComparison.OrdinalIgnoreCase)))
        {
            // Insertions above this one push it down, so their row counts are added. On one sheet,
            // insertions at 11 with two rows and at 20 with one row put the second at row 22.
            int number = insertion.At + plan.Where(p => p.Sheet.Equals(sheet, StringComparison.OrdinalIgnoreCase) && p.At < insertion.At).Sum(p => p.Additions.Length);
            for (int i = 0; i < insertion.Additions.Length; i++)
            {
                var d = insertion.Additions[i].Destination; var item = items[insertion.Additions[i].ItemId]; int n = number + i;
                var row = copy.Descendants(Main + "row").SingleOrDefault(r => ((string?)r.Attribute("r")) == n.ToString(CultureInfo.InvariantCulture)) ?? throw new InvalidDataException("An approved manual BOQ row was not exported.");
                XElement Cell(int col) => row.Elements(Main + "c").FirstOrDefault(c => Reference(c)?.Item1.Equals(sheet, StringComparison.OrdinalIgnoreCase) == true && Reference(c)?.Item2 == n && Reference(c)?.Item3 == col)!;
                // Description and unit must match the item's inline text exactly. The quantity
                // must parse with invariant culture and equal the item quantity.
                if (Cell(d.DescriptionColumn).Element(Main + "is")?.Value != item.TenderDescription || Cell(d.UnitColumn).Element(Main + "is")?.Value != item.Unit || !decimal.TryParse(Cell(d.QuantityColumn).Element(Main + "v")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) || quantity != item.Quantity) throw new InvalidDataException("Manual BOQ description, quantity or unit differs from the approved item.");
                // Exactly one kind of link is accepted: same item, target cell in the rate column
                // of row n, and source cell in the same rate column on the item's source row,
                // sheet and file. With rate column F, row 15 and source row 40, that means F15
                // from F40.
                if (!links.Any(l => l.ItemId == item.Id && l.TargetSheet.Equals(d.Sheet, StringComparison.OrdinalIgnoreCase) && l.TargetCell == OpenXmlWorkbookProbeService.ColumnName(d.RateColumn) + n && l.SourceSheet == item.SourceSheet && l.SourceCell == OpenXmlWorkbookProbeService.ColumnName(d.RateColumn) + item.SourceRow && l.SourcePath == item.SourceFile)) throw new InvalidDataException("Manual BOQ rate has no exact managed source link.");
                var editable = new HashSet<int>([d.DescriptionColumn, d.UnitColumn, d.QuantityColumn, d.RateColumn, d.AmountColumn]);
                // Any cell outside the five mapped columns counts as copied content and is
                // rejected.
                if (row.Elements(Main + "c").Any(c => { var r = Reference(c); return r is not null && !editable.Contains(r.Value.Item3); })) throw new InvalidDataException("A manual BOQ row contains unapproved copied literal content.");
                // Merges with either corner on row n are removed and the count is rewritten, so
                // they cannot outlive the deleted row.
                var merges = copy.Root!.Element(Main + "mergeCells"); if (merges is not null) { merges.Elements(Main + "mergeCell").Where(m=>m.Attribute("ref")?.Value.Split(':').Select(MasterPackageCatalog.ParseCellAddress).Any(p=>p is not null && p.Value.Row==n)==true).Remove(); merges.SetAttributeValue("count", merges.Elements().Count()); }
                row.Remove();
            }
        }
    }
    /// <summary>
    /// Scans the first 250 rows for a cell equal to any header after normalizing and trimming.
    /// Returns 0 when none matches.
    /// </summary>
    private static int HeaderColumn(WorkbookSheetData sheet, params string[] headers) => sheet.Rows.Take(250).SelectMany(r => r.Cells.Values).Where(c => headers.Any(h => TextNormalizer.Normalize(h).Trim() == TextNormalizer.Normalize(c.Value).Trim())).Select(c => c.ColumnIndex).FirstOrDefault();
    /// <summary>
    /// Returns a usable column for a pricing field. A known column wins, then an existing cell
    /// carrying the label, and otherwise a new labelled column after the last used one.
    /// </summary>
    private static int EnsurePricingColumn(XDocument worksheet, WorkbookSheetData source, int current, string label)
    {
        if (current > 0) return current;
        var marker = worksheet.Descendants(Main + "c").Where(c => c.Element(Main + "is")?.Value == label).FirstOrDefault(); if (marker is not null) return OpenXmlWorkbookProbeService.ColumnIndex((string)marker.Attribute("r")!);
        // With no cells the maximum is 0, so the new column is 1.
        var lastColumn = worksheet.Descendants(Main + "c").Select(c => OpenXmlWorkbookProbeService.ColumnIndex((string)c.Attribute("r")!)).DefaultIfEmpty().Max();
        // The label goes on the first of the first 250 source rows that holds a description header
        // in English or Arabic, or on row 1.
        int column = lastColumn + 1, header = source.Rows.Take(250).FirstOrDefault(r => r.Cells.Values.Any(c => new[] { "description", "item description", "التوصيف", "الوصف" }.Contains(TextNormalizer.Normalize(c.Value).Trim())))?.RowIndex ?? 1;
        var sheetData = worksheet.Root!.Element(Main + "sheetData")!;
        // A missing header row is created as the first child of sheetData.
        var row = sheetData.Elements(Main + "row").FirstOrDefault(r => ((int?)r.Attribute("r")) == header); if (row is null) sheetData.AddFirst(row = new XElement(Main + "row", new XAttribute("r", header)));
        var cell=new XElement(Main+"c",new XAttribute("r",OpenXmlWorkbookProbeService.ColumnName(column)+header),new XAttribute("t","inlineStr"),new XElement(Main+"is",new XElement(Main+"t",label)));
        // The new cell copies the style of the row's last cell. The dimension is widened to the
        // new column and the highest row number.
        var style=row.Elements(Main+"c").LastOrDefault()?.Attribute("s"); if(style!=null)cell.SetAttributeValue("s",style.Value);row.Add(cell);var d=worksheet.Root.Element(Main+"dimension");if(d!=null)d.SetAttributeValue("ref","A1:"+OpenXmlWorkbookProbeService.ColumnName(column)+worksheet.Descendants(Main+"row").Max(r=>(int)r.Attribute("r")!));return column;
    }
    /// <summary>
    /// Writes or verifies the line-total cell for one source row and returns its managed amount
    /// link. The value is null when the quantity is unresolved.
    /// </summary>
    private static ManagedBoqAmountLink SetSourceLineTotal(PricingSheet edits, int row, int rateColumn, SourceOccurrence source, decimal? rate)
    {
        var sheet = edits.Source;
        // Quantity and unit columns come from the source occurrence, then header lookup, then
        // PricingColumn. The unit result is discarded and only ensures the column.
        int quantity = edits.PricingColumn(source.SourceQuantityColumn > 0 ? source.SourceQuantityColumn : edits.Header("quantity","qty","الكمية","كمية"), "Quantity"), _ = edits.PricingColumn(source.SourceUnitColumn > 0 ? source.SourceUnitColumn : edits.Header("unit","uom","الوحدة","وحدة"), "Unit");
        // Amount search order: the source column, then amount headers, then a "total" cell right
        // of the rate column in a row whose rate-column text is a rate header.
        int amount = source.SourceAmountColumn; if (amount == 0) { amount = edits.Header("amount", "total amount", "total price", "القيمة", "الإجمالي", "الاجمالي"); if (amount == 0) amount = sheet.Rows.Take(250).Where(header => TextNormalizer.Normalize(header.ValueAt(rateColumn)).Trim() is "rate" or "unit rate" or "unit price").SelectMany(header => header.Cells.Values).Where(cell => cell.ColumnIndex > rateColumn && TextNormalizer.Normalize(cell.Value).Trim() == "total").Select(cell => cell.ColumnIndex).FirstOrDefault(); }
        // An amount column that collides with quantity, rate, unit, description or item name is
        // discarded, so PricingColumn resolves a separate "Total Amount" column.
        if (amount == quantity || amount == rateColumn || amount == source.SourceUnitColumn || amount == source.SourceDescriptionColumn || amount == source.SourceItemNameColumn) amount = 0; amount = edits.PricingColumn(amount, "Total Amount");
        // For row 12 with quantity D and rate E the formula is
        // IF(AND(ISNUMBER(D12),ISNUMBER(E12)),D12*E12,""). The value is quantity times rate, or
        // null without a rate.
        string qty=OpenXmlWorkbookProbeService.ColumnName(quantity)+row, rat=OpenXmlWorkbookProbeService.ColumnName(rateColumn)+row; string f=$"IF(AND(ISNUMBER({qty}),ISNUMBER({rat})),{qty}*{rat},\"\")"; decimal? value=rate is null?null:source.Quantity*rate.Value;
        var cell=edits.Cell(row,amount); var existing=cell?.Element(Main+"f");
        // An existing formula is kept only if it reads as this row's line total or registers as a
        // subtotal. Its expression falls back to the original source cell's formula. Only the
        // cached value is replaced, typed as string and empty when no value exists.
        if(existing is not null){var o=edits.AmountExpression(existing,row,amount);if(o.Length==0){var originalRow = edits.SourceRows.GetValueOrDefault(row);var originalCell = originalRow?.Cells.GetValueOrDefault(amount);o=originalCell?.Formula ?? "";}if(!TryLineTotal(o,sheet.Name,qty,rat,source.Quantity,rate,out value)&&!edits.RegisterSubtotal(o,amount,row))throw new InvalidDataException($"Cannot verify the original line-total formula: {source.SourceFile} · {source.SourceSheet}!{OpenXmlWorkbookProbeService.ColumnName(amount)}{row}. Expected the original quantity multiplied by its linked unit rate; review the amount mapping or formula. Original source is unchanged.");f=existing.Value;cell!.Elements(Main+"v").Remove();cell.Attribute("t")?.Remove();if(!value.HasValue)cell.SetAttributeValue("t","str");cell.Add(new XElement(Main+"v",value?.ToString(CultureInfo.InvariantCulture)??""));}
        else SetFormula(edits,row,amount,f,value);
        // With an unresolved quantity the cell shows an empty string, whichever branch wrote it.
        if (source.QuantityUnresolved) { var computed = edits.Cell(row, amount); computed.SetAttributeValue("t", "str"); computed.Element(Main + "v")!.Value = ""; }
        // The returned formula is the existing one when it was kept, otherwise the new one.
        return new(OpenXmlWorkbookProbeService.ColumnName(amount) + row, f, source.QuantityUnresolved ? null : value, []);
    }
}
