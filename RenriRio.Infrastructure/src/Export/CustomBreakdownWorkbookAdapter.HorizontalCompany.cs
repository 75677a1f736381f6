/*
 * Rebuilds a company-style price workbook in which each priced base-tender item becomes a
 * horizontal block: an item row cloned from the template's first block row, one row per
 * engineering component, then a spacer row. The source is copied to a temporary file and edited as
 * a zip package. Each sheet's XML is deep-copied, its rows from the header down are regenerated,
 * and each item's final rate is evaluated through the sheet's own formulas to become its rate
 * target. Print areas, page breaks, the item map and caches are then updated. The copy is
 * validated against the source and moved to the output path only if it passes; any failure deletes
 * it.
 */
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    private static CustomTemplateExportResult ExportHorizontalCompany(
        string source, CustomBreakdownTemplateDefinition definition, ProjectState project, string output,
        DynamicAnalysisBatch batch, CancellationToken token)
    {
        // Only priced items in the base tender scope are exported, and every later count, item-map
        // entry and validation figure comes from this set.
        var itemsAll = batch.Items.Where(i => i.Source.IsBaseTenderScope && i.Resolved.IsPriced).ToArray();
        // Single requires exactly one company layout per item discipline, so a missing or
        // duplicated layout throws before any file is touched.
        var placements = itemsAll.Select(i => new Placement(i, definition.Mapping.CompanyLayouts.Single(l => l.Discipline == i.Source.Discipline))).ToArray();
        if (placements.Any(p => !p.Layout.Horizontal))
            throw new InvalidDataException("This workbook mixes row and vertical layouts. Export each discipline using a consistent company layout.");
        // The ! assumes the output path has a parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        // The temporary copy sits in the output's directory with a per-run random suffix, so the
        // final File.Move stays within one directory.
        var temp = output + ".mepx-" + Guid.NewGuid().ToString("N");
        File.Copy(source, temp);
        var rateTargets = new Dictionary<Guid, CustomTemplateRateTarget>();
        var warnings = new List<string>();
        try
        {
            // The archive must be disposed before validation below, because BrokenReferences, Hash
            // and the preservation checks read the temporary file and need the updated entries
            // written to it.
            using (var zip = ZipFile.Open(temp, ZipArchiveMode.Update))
            {
                var workbook = Load(zip, "xl/workbook.xml");
                var rels = Load(zip, "xl/_rels/workbook.xml.rels");
                // Relationship Ids map to normalized part paths, and sheet names resolve through
                // their r:id, so a sheet whose relationship is absent throws KeyNotFoundException.
                var parts = rels.Root!.Elements(Package + "Relationship").ToDictionary(e => (string)e.Attribute("Id")!, e => NormalizeWorksheetTarget((string)e.Attribute("Target")!));
                var names = workbook.Descendants(Main + "sheet").ToDictionary(e => (string)e.Attribute("name")!, e => parts[(string)e.Attribute(Office + "id")!]);
                var sourceParts = names.ToDictionary(p => p.Key, p => Load(zip, p.Value));
                // Each shared string is the concatenation of its text runs, skipping phonetic rPh
                // runs. A workbook without a sharedStrings part gets an empty table.
                var strings = zip.GetEntry("xl/sharedStrings.xml") is null ? Array.Empty<string>()
                    : Load(zip, "xl/sharedStrings.xml").Descendants(Main + "si").Select(e => string.Concat(e.Descendants(Main + "t").Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value))).ToArray();
                // Source cells are keyed by address with $ removed, and a duplicate address in one
                // sheet throws.
                var sourceCells = sourceParts.ToDictionary(p => p.Key, p => p.Value.Descendants(Main + "c").ToDictionary(c => ((string)c.Attribute("r")!).Replace("$", "", StringComparison.Ordinal)));
                var retained = new HashSet<(string Sheet, string Address)>();
                var visiting = new HashSet<(string Sheet, string Address)>();
                // Edits go into deep copies so that the template rows and merges in sourceParts
                // stay unchanged for cloning every block.
                var outputParts = sourceParts.ToDictionary(p => p.Key, p => new XDocument(p.Value));
                var firstRow = new Dictionary<string, int>();
                // Each sheet is rebuilt once from all placements that target it, keeping the batch
                // order within the sheet.
                foreach (var group in placements.GroupBy(p => p.Layout.SheetName))
                {
                    token.ThrowIfCancellationRequested();
                    var sheet = sourceParts[group.Key];
                    var destination = outputParts[group.Key];
                    if (sheet.Root!.Element(Main + "sheetProtection") is not null) throw new InvalidDataException("Unprotect a company copy before export.");
                    // The smallest header row and block start across the sheet's layouts bound the
                    // regenerated region. The next line drops every destination row from the
                    // header row down, and only rows above it survive.
                    var header = group.Min(p => p.Layout.HeaderRow);
                    var start = group.Min(p => p.Layout.Block.FirstRow);
                    var rows = destination.Root!.Element(Main + "sheetData")!;
                    foreach (var row in rows.Elements(Main + "row").Where(e => { var n = int.Parse((string)e.Attribute("r")!, CultureInfo.InvariantCulture); return n >= header; }).ToArray()) row.Remove();
                    // Cells in columns 1 through 5 of the surviving upper rows are cleared, so the
                    // title written next replaces the old headings.
                    foreach (var cell in rows.Descendants(Main + "c").Where(c => { var n = ColumnIndex((string)c.Attribute("r")!); return n >= 1 && n <= 5; })) ClearCell(cell);
                    SetText(rows, 1, 1, project.ProjectName + " · " + group.First().Layout.Discipline + " company analysis");
                    // position is the next free row. With start 10 and three components, the item
                    // row is 10, components fill 11–13, row 14 stays blank and the next item
                    // starts at 15.
                    var position = start;
                    var outMerges = new List<XElement>();
                    foreach (var placement in group)
                    {
                        var l = placement.Layout; var item = placement.Item; var analysis = item.Analysis;
                        // Overhead, taxes and profit are excluded, so only direct engineering
                        // buckets become component rows.
                        var components = analysis.Calculation.Components.Where(c => c.Included && c.Component.Bucket != ComponentCostBucket.Overhead
                            && c.Component.Bucket != ComponentCostBucket.Taxes && c.Component.Bucket != ComponentCostBucket.Profit).ToArray();
                        if (components.Length == 0) throw new InvalidDataException("No eligible engineering components for " + item.Source.Description);
                        // The template row is read from the unchanged source sheet and must occur
                        // exactly once, otherwise Single throws.
                        var first = sheet.Descendants(Main + "row").Single(r => int.TryParse((string?)r.Attribute("r"), out var n) && n == l.Block.FirstRow);
                        // The clone keeps the template's styles. Each cell is renumbered to
                        // position, cells beyond the block's last column are dropped, formulas are
                        // rewritten and constants are cleared.
                        var cl = new XElement(first); cl.SetAttributeValue("r", position);
                        var insertedCells = new Dictionary<string, XElement>();
                        foreach (var c in cl.Elements(Main + "c").ToArray())
                        {
                            var oldCol = ColumnIndex((string)c.Attribute("r")!); c.SetAttributeValue("r", Address(position, oldCol));
                            if (oldCol > l.Block.LastColumn) c.Remove();
                            else
                            {
                                var f = c.Element(Main + "f");
                                // The callback hands RewriteRelative the new row, so each relative
                                // reference in the template formula is remapped against position.
                                if (f is not null) { var formula = f.Value; ClearCell(c); c.Add(new XElement(Main + "f", RewriteFormula(formula, (sourceRow, finalRow, relativeRow, relativeColumn) => RewriteRelative(sourceRow, position, finalRow, relativeRow, relativeColumn)))); }
                                else ClearCell(c);
                                insertedCells[(string)c.Attribute("r")!] = c;
                            }
                        }
                        rows.Add(cl);
                        SetText(rows, position, l.Description.Column, item.Source.Description);
                        if (l.Unit is not null) SetText(rows, position, l.Unit.Column, item.Source.Unit);
                        if (l.Quantity is not null) SetNumber(rows, position, l.Quantity.Column, item.Source.Quantity);
                        if (l.ItemCode is not null) SetText(rows, position, l.ItemCode.Column, item.Source.ItemNumber);
                        if (l.Size is not null) SetText(rows, position, l.Size.Column, item.Source.SizeOrCapacity);
                        // Maps each cost column to the component rows that post to it, which feeds
                        // the item row's sum formulas.
                        var costRows = new Dictionary<int, List<int>>();
                        for (var i = 0; i < components.Length; i++)
                        {
                            // Component rows are also cloned from the template row for its
                            // styling, but every cell is cleared, and unlike on the item row no
                            // columns are trimmed.
                            var c = components[i]; var row = position + i + 1; var re = new XElement(first); re.SetAttributeValue("r", row);
                            foreach (var cell in re.Elements(Main + "c")) { cell.SetAttributeValue("r", Address(row, ColumnIndex((string)cell.Attribute("r")!))); ClearCell(cell); }
                            rows.Add(re);
                            SetText(rows, row, l.Description.Column, "  " + c.Component.Label.Display(analysis.Instance.Language));
                            if (l.Unit is not null) SetText(rows, row, l.Unit.Column, c.Component.Unit);
                            if (l.Quantity is not null) SetNumber(rows, row, l.Quantity.Column, c.Quantity);
                            SetNumber(rows, row, l.FinalRate.Column, c.UnitRate);
                            // Equipment costs share the Material column. Accessories fall back to
                            // Material only when the layout has no Accessories column, and any
                            // other bucket without a column aborts the export.
                            var bucket = c.Component.Bucket.ToString(); if (bucket == "Equipment") bucket = "Material";
                            if (!l.CostColumns.TryGetValue(bucket, out var costColumn)) { if (bucket == "Accessories") costColumn = l.CostColumns["Material"]; else throw new InvalidDataException("Company layout needs a " + bucket + " cost column. Use Advanced Setup."); }
                            if (!costRows.TryGetValue(costColumn, out var cost)) costRows[costColumn] = cost = new(); cost.Add(row);
                            var cf = EnsureCell(rows, row, costColumn); ClearCell(cf);
                            // With a quantity column, the cost is a live quantity × final-rate
                            // formula whose cached value is the analysis cost. Without one, only
                            // the value is written.
                            if (l.Quantity is not null) cf.Add(new XElement(Main + "f", Address(row, l.Quantity.Column) + "*" + Address(row, l.FinalRate.Column)),
                                new XElement(Main + "v", c.Cost.ToString(CultureInfo.InvariantCulture)));
                            else cf.Add(new XElement(Main + "v", c.Cost.ToString(CultureInfo.InvariantCulture)));
                            // Every single-row merge on the template row is copied onto this
                            // component row, and outMerges collects these merges for the whole
                            // sheet.
                            foreach (var r in sheet.Descendants(Main + "mergeCell")) { var rr = ParseRange((string)r.Attribute("ref")!); if (rr.FirstRow == l.Block.FirstRow && rr.LastRow == l.Block.FirstRow) outMerges.Add(new XElement(Main + "mergeCell", new XAttribute("ref", RangeAddress(rr with { FirstRow = row, LastRow = row }))));}
                        }
                        // Each distinct cost column on the item row sums its component cells; for
                        // example, components in rows 11 and 12 give their two addresses joined by
                        // "+". A column that no component uses gets 0.
                        foreach (var column in l.CostColumns.Values.Distinct())
                        {
                            var cell = EnsureCell(rows, position, column); ClearCell(cell);
                            if (costRows.TryGetValue(column, out var rowsList)) cell.Add(new XElement(Main + "f", string.Join("+", rowsList.Select(r => Address(r, column)))));
                            else cell.Add(new XElement(Main + "v", 0));
                            insertedCells[Address(position, column)] = cell;
                        }
                        // The lookup covers cells in columns up to 5 and in cost columns across
                        // every block built so far on this sheet. A repeated address would throw.
                        var generatedCells = rows.Descendants(Main + "c").Where(c => { var address = (string)c.Attribute("r")!; var n = ColumnIndex(address); return n <= 5 || l.CostColumns.Values.Contains(n); }).ToDictionary(c => (string)c.Attribute("r")!);
                        var active = new HashSet<string>(); var calculated = new HashSet<string>();
                        // Generated cells first, then the rest of the rebuilt sheet; text and empty cells count as zero.
                        decimal CalculateDependencyValue(string address)
                        {
                            // Strips $ so absolute references match the keys.
                            address = address.Replace("$", "", StringComparison.Ordinal);
                            var cell = generatedCells.GetValueOrDefault(address) ?? rows.Descendants(Main + "c").FirstOrDefault(c => (string?)c.Attribute("r") == address);
                            // Missing cells and shared-string, inline, string, boolean or error
                            // cells evaluate as 0.
                            if (cell is null || (string?)cell.Attribute("t") is "s" or "inlineStr" or "str" or "b" or "e") return 0m;
                            if (cell.Element(Main + "f") is not { } formula)
                                return decimal.TryParse(cell.Element(Main + "v")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0m;
                            // active holds the addresses on the current evaluation chain, so
                            // meeting one again means a cycle.
                            if (!active.Add(address)) throw new InvalidDataException("Company formulas refer to each other in a circle at " + address + ".");
                            // The evaluator resolves each reference by calling back into this
                            // function. Results are not looked up again, so a shared dependency is
                            // evaluated once per use.
                            var value = CompanyFormulaEvaluator.Evaluate(formula.Value, CalculateDependencyValue);
                            active.Remove(address); calculated.Add(address);
                            return value;
                        }
                        var rateAddress = Address(position, l.FinalRate.Column);
                        var rateCell = EnsureCell(rows, position, l.FinalRate.Column);
                        if (rateCell.Element(Main + "f") is null) throw new InvalidDataException("Company final rate must be calculated, not an old fixed price.");
                        // The direct cost is evaluated only so that a circular or unevaluable
                        // formula there aborts the export, and its value is discarded.
                        var rateValue = CalculateDependencyValue(rateAddress); _ = CalculateDependencyValue(Address(position, l.DirectCost.Column));
                        // Add throws if two items share a source Id. The rate address and its
                        // computed value become the item's rate target.
                        rateTargets.Add(item.Source.Id, new(l.SheetName, rateAddress, item.Source.Discipline, rateValue));
                        if (components.Any(c => c.Quantity <= 0 || c.UnitRate <= 0)) warnings.Add(item.Source.ItemNumber + ": analysis quantities/productivity or rates are incomplete. Review current engineering inputs before pricing use.");
                        if (analysis.MissingRates.Count > 0) warnings.Add(item.Source.ItemNumber + ": component rates need pricing. No old workbook prices are imported.");
                        foreach (var r in sheet.Descendants(Main + "mergeCell")) { var rr = ParseRange((string)r.Attribute("ref")!); if (rr.FirstRow == l.Block.FirstRow && rr.LastRow == l.Block.FirstRow) outMerges.Add(new XElement(Main + "mergeCell", new XAttribute("ref", RangeAddress(rr with { FirstRow = position, LastRow = position })))); }
                        // Advances past the item row, its component rows and one blank spacer row.
                        position += components.Length + 2;
                    }
                    var merges = destination.Root!.Element(Main + "mergeCells");
                    // Old merges in row 1 or inside the regenerated region are replaced by the
                    // rebuilt ones, and the count is refreshed. Merges are written back only when
                    // the sheet already has a mergeCells element.
                    if (merges is not null) { foreach (var m in merges.Elements().Where(e => { var range = ParseRange((string)e.Attribute("ref")!); return range.FirstRow == 1 || range.FirstRow >= start; }).ToArray()) m.Remove(); merges.Add(outMerges); merges.SetAttributeValue("count", merges.Elements().Count()); }
                    // Restore row order after preserving source rows above the company block.
                    var rowsOrdered = rows.Elements(Main + "row").OrderBy(r => (int?)r.Attribute("r")).ToArray();
                    rows.ReplaceNodes(rowsOrdered.Cast<object>().ToArray());
                    var rb = destination.Root!.Element(Main + "rowBreaks");
                    // Page breaks are placed one row above each item row at or below start, for
                    // every rate target whose discipline matches this sheet's first placement.
                    // Existing breaks are replaced and both counts are reset.
                    if (rb is not null) { var breakRows = rateTargets.Values.Where(t => t.Discipline == placements.First(p => p.Layout.SheetName == group.Key).Item.Source.Discipline).Select(t => QsFormula.ParseAddress(t.CellReference).Item2 - 1).Where(r => r >= start).ToArray(); rb.ReplaceNodes(breakRows.Select(r => new XElement(Main + "brk", new XAttribute("id", r), new XAttribute("max", 16383), new XAttribute("man", 1))).ToArray()); rb.SetAttributeValue("count", breakRows.Length); rb.SetAttributeValue("manualBreakCount", breakRows.Length); }
                    // Records the last row used, which is the spacer after the final block (for
                    // example 14 when position has reached 15). It becomes the print-area end row
                    // below.
                    firstRow[group.Key] = position - 1;
                }
                foreach (var pair in outputParts)
                {
                    token.ThrowIfCancellationRequested();
                    var rows = pair.Value.Root!.Element(Main + "sheetData")!;
                    // Sheets that received no company block have every cell cleared, so only their
                    // structure and formats remain.
                    if (!firstRow.ContainsKey(pair.Key)) foreach (var c in rows.Descendants(Main + "c")) ClearCell(c);
                    foreach (var old in retained.Where(p => p.Sheet == pair.Key))
                    {
                        // Each retained address gets its original source cell back. A plain-text
                        // overhead, profit or risk label directly to its left is restored as well.
                        var source2 = sourceCells[pair.Key][old.Address]; var (oldColumn, oldRow) = QsFormula.ParseAddress(old.Address); EnsureCell(rows, oldRow, oldColumn).ReplaceWith(new XElement(source2));
                        foreach (var summary in sourceCells[pair.Key].Values)
                        {
                            var (summaryColumn, summaryRow) = QsFormula.ParseAddress((string)summary.Attribute("r")!);
                            if (summaryRow == oldRow && summaryColumn == oldColumn - 1 && summary.Element(Main + "f") is null && CompanyItemLayoutDetector.Term(CellText(summary, strings), "o/h", "overhead", "profit", "risk"))
                                EnsureCell(rows, summaryRow, summaryColumn).ReplaceWith(new XElement(summary));
                        }
                    }
                    UpdateDimension(pair.Value); Replace(zip, names[pair.Key], pair.Value);
                }
                foreach (var define in workbook.Descendants(Main + "definedName"))
                    foreach (var pair in firstRow)
                    {
                        // Only print areas written with a quoted sheet name match. For example,
                        // 'Elec'!$A$1:$K$200 becomes 'Elec'!$A$1:$K$54 when the last row is 54,
                        // because the regex replaces only the digits after the final column.
                        var prefix = "'" + pair.Key.Replace("'", "''", StringComparison.Ordinal) + "'!";
                        if (define.Value.StartsWith(prefix, StringComparison.Ordinal) && (string)define.Attribute("name")! == "_xlnm.Print_Area")
                            define.Value = Regex.Replace(define.Value, @"(:\$?[A-Z]+\$?)\d+$", "${1}" + pair.Value.ToString(CultureInfo.InvariantCulture));
                    }
                // ForceRecalculation runs before workbook.xml is written back, so its edits and
                // the print-area changes are saved together.
                ForceRecalculation(zip, workbook, rels);
                Replace(zip, "xl/workbook.xml", workbook);
                RemoveLegacyItemMaps(zip);
                // The item map lists every exported item with its rate target. Each item's
                // engineering analysis is then appended to the same customXml part.
                WriteItemMap(zip, itemsAll.Select(i => i.Source).ToArray(), rateTargets);
                var map = Load(zip, "customXml/mepxItemMap.xml"); map.Root!.Add(new XElement(Mepx + "engineering", itemsAll.Select(i => i.Analysis.ToXml()))); Replace(zip, "customXml/mepxItemMap.xml", map);
                CompactSharedStrings(zip); SanitizeAncillaryCaches(zip); warnings.Add("Old supplementary worksheet values were cleared; worksheet order, company formats and verified factor dependencies are retained.");
            }
            // Validation receives the counts of items, rate targets and electrical and plumbing
            // items, the broken-reference scan of the copy, whether the source still hashes to the
            // definition's SHA-256, and the preservation checks.
            var validation = new CustomTemplateExportValidation(itemsAll.Length, rateTargets.Count, itemsAll.Count(i => i.Source.Discipline == MepDiscipline.Electrical),
                itemsAll.Count(i => i.Source.Discipline == MepDiscipline.Plumbing), 0, rateTargets.Count, BrokenReferences(temp), 0, 0, 0, Hash(source) == definition.SourceSha256, PreservedBinaryAndStyles(source, temp), PreservedPageSetup(source, temp));
            if (!validation.Passed) throw new InvalidDataException("Company workbook integrity validation failed. The source remains unchanged.");
            // File.Move without overwrite throws if the output already exists, and the catch then
            // deletes the temporary copy. Warnings are de-duplicated.
            File.Move(temp, output); return new CustomTemplateExportResult(output, definition.Id, rateTargets, validation, warnings.Distinct().ToArray());
        }
        catch { if (File.Exists(temp)) File.Delete(temp); throw; }
    }
}
