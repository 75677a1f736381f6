/*
 * Builds the rows of a customer breakdown workbook for generated analyses and picks the company
 * layout each item uses. ResolveCompanyLayout chooses one usable layout per item, and
 * EffectiveCompanyLayouts adds default copies for disciplines the import lacked.
 * GenerateCompanyBlock copies the layout's template rows to a destination row and adds extra rows
 * where component lists outgrow their areas. It shifts formulas and merges with the copied rows,
 * fills item and component values, then checks the computed direct cost against the analysis. The
 * remaining helpers rewrite cell references and read or clear SpreadsheetML cells.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Writes generated analyses into an uploaded customer workbook.  The layout is
/// selected only from imported company data: deterministic families first, then
/// the default or only layout of the discipline.  No old project prices/rates are copied.
/// </summary>
internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Office Open XML relationship type identifiers for worksheet and custom XML parts.
    /// </summary>
    const string WorksheetRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";
    const string CustomXmlRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml";

    /// <summary>
    /// Passes every argument unchanged to ExportCompanyPayItems.
    /// </summary>
    static CustomTemplateExportResult ExportCompany(string source, CustomBreakdownTemplateDefinition definition,
        ProjectState project, string output, DynamicAnalysisBatch batch, CancellationToken token) => ExportCompanyPayItems(source, definition, project, output, batch, token);

    /// <summary>
    /// The resolved family id and identity family are tried as routing keys together with the
    /// item's own MEP family and family.
    /// </summary>
    static CompanyItemLayout SelectLayout(DynamicGeneratedItem item, IReadOnlyList<CompanyItemLayout> layouts)
        => ResolveCompanyLayout(item.Source, layouts, item.Resolved.Family.Id, item.Resolved.Identity.Family);

    internal static CompanyItemLayout ResolveCompanyLayout(BoqItem item, IReadOnlyList<CompanyItemLayout> layouts,
        params string[] families)
    {
        // Only usable layouts of the item's discipline compete, so a match in another discipline
        // never counts.
        CompanyItemLayout[] scoped = layouts.Where(l => l.IsUsable && l.Discipline == item.Discipline).ToArray();
        string[] keys = families.Concat(new[] { item.MepFamily, item.Family })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
        // A layout matches deterministically when any of its applicable families equals any
        // non-blank key, ignoring case.
        CompanyItemLayout[] deterministic = scoped.Where(l => l.ApplicableFamilies.Any(family => keys.Contains(family, StringComparer.OrdinalIgnoreCase))).ToArray();
        if (deterministic.Length == 1) return deterministic[0];
        if (deterministic.Length > 1) throw new InvalidDataException("Multiple company layouts match the item family. Review layout routing before export.");
        // Without a family match, exactly one default layout wins; several defaults fall through
        // to the single-layout rule and otherwise to the exception.
        CompanyItemLayout[] defaultLayout = scoped.Where(l => l.IsDefault).ToArray();
        if (defaultLayout.Length == 1) return defaultLayout[0];
        if (scoped.Length == 1) return scoped[0];
        throw new InvalidDataException($"Select one unambiguous {item.Discipline} layout. Old item descriptions are not used for routing.");
    }

    /// <summary>Mirror an imported company breakdown for any disciplines it omitted
    /// by cloning the first usable layout as the default for that discipline.</summary>
    internal static List<CompanyItemLayout> EffectiveCompanyLayouts(IReadOnlyList<CompanyItemLayout> layouts)
    {
        // Unusable layouts are dropped first, so they can neither seed a clone nor be returned.
        List<CompanyItemLayout> result = layouts.Where(layout => layout.IsUsable).ToList();
        foreach (MepDiscipline discipline in new[] { MepDiscipline.Mechanical, MepDiscipline.Electrical })
        {
            // A clone is made only for a discipline with no usable layout at all; existing layouts
            // of that discipline are never changed.
            if (result.Any(layout => layout.Discipline == discipline)) continue;
            // The seed is the first entry of the running list, so with no layouts at all this
            // throws before any clone is made.
            CompanyItemLayout seed = result.FirstOrDefault() ?? throw new InvalidDataException("The company template has no usable Breakdown sheet.");
            // A JSON round trip gives a deep copy, so clearing the clone's family list below
            // leaves the seed's list intact.
            CompanyItemLayout clone = JsonSerializer.Deserialize<CompanyItemLayout>(JsonSerializer.Serialize(seed))!;
            clone.Id = seed.Id + "-" + discipline;
            clone.Discipline = discipline;
            clone.SheetName = discipline + " works breakdown";
            clone.Name = "Generated matching " + discipline + " Breakdown";
            clone.IsDefault = true;
            clone.Auto = true;
            // With no applicable families the clone never matches by family and is reached only as
            // its discipline's default or sole layout.
            clone.ApplicableFamilies.Clear();
            result.Add(clone);
        }
        return result;
    }

    static int GenerateCompanyBlock(XDocument original, Placement placement, int destination,
        string[] strings, List<XElement> generated, List<XElement> merges,
        Dictionary<Guid, CustomTemplateRateTarget> targets, List<string> warnings, CancellationToken token)
    {
        CompanyItemLayout l = placement.Layout; DynamicGeneratedItem item = placement.Item; DynamicGeneratedAnalysis analysis = item.Analysis;
        // General requirements, commercial and editorial reserve buckets are left out, as are
        // excluded components, so only direct components are written and checked.
        AnalysisComponentResult[] components = analysis.Calculation.Components
            .Where(c => c.Included && c.Component.Bucket is not (ComponentCostBucket.GeneralRequirements or ComponentCostBucket.Commercial or ComponentCostBucket.EditorialReserve)).ToArray();
        Dictionary<CompanyComponentRegion, List<AnalysisComponentResult>> componentAssignments = l.Components.ToDictionary(r => r, _ => new List<AnalysisComponentResult>());
        foreach (AnalysisComponentResult c in components)
        {
            // A component goes to the area named after its bucket, otherwise to an area marked
            // "All"; with neither, export stops rather than dropping the component.
            CompanyComponentRegion? target = l.Components.FirstOrDefault(r => r.Bucket == c.Component.Bucket.ToString())
             ?? l.Components.FirstOrDefault(r => r.Bucket == "All")
             ?? (c.Component.Bucket == ComponentCostBucket.Material ? l.Components.FirstOrDefault(r => r.Bucket == ComponentCostBucket.Material.ToString()) : null)
             ?? throw new InvalidDataException($"{l.Name}: select a component area for {c.Component.Bucket}. No old analysis will be reused.");
            componentAssignments[target].Add(c);
        }
        // Extra rows are keyed by the last row of each component area: when areas share a last
        // row, the largest overflow wins. An area of height 3 holding 5 components adds 2 rows
        // after its last row.
        var expansions = l.Components.GroupBy(r => r.Range.LastRow).ToDictionary(g => g.Key, g => Math.Max(0, componentAssignments.Where(pair => pair.Key.Range.LastRow == g.Key).Select(pair => pair.Value.Count - pair.Key.Range.Height).DefaultIfEmpty(0).Max()));
        Dictionary<int, XElement> rows = new();
        for (int row = l.Block.FirstRow; row <= l.Block.LastRow; row++)
        {
            token.ThrowIfCancellationRequested();
            XElement? source = original.Descendants(Main + "row").FirstOrDefault(n => (int?)n.Attribute("r") == row);
            // A template row absent from the sheet becomes an empty row, so every block row has a
            // destination row.
            XElement clonedRow = source is null ? new XElement(Main + "row") : new XElement(source);
            clonedRow.SetAttributeValue("r", SourceRow(row));
            foreach (XElement cell in clonedRow.Elements(Main + "c").ToArray())
            {
                int col = ColumnIndex((string)cell.Attribute("r")!);
                if (!l.Block.Contains(row, col))
                {
                    cell.Remove();
                    continue;
                }
                cell.SetAttributeValue("r", Address(SourceRow(row), col));
                XElement? f = cell.Element(Main + "f");
                // Formula cells keep their formula with block references moved, and lose the
                // cached value so the result is not taken from the old template.
                if (f is not null) { f.Value = RewriteSource(f.Value); cell.Element(Main + "v")?.Remove(); continue; }
                bool protectedInput = l.CommercialInputs.Any(p => p.Row == row && p.Column == col);
                bool protectedAnalysis = l.Components.Any(a => a.Range.Contains(row, col));
                bool label = IsCompanyLabel(CellText(cell, strings));
                // Commercial inputs stay as they are, and labels outside component areas keep
                // their text; every other value is cleared so no old figures are carried over.
                if (!protectedInput && (protectedAnalysis || !label)) ClearCell(cell);
            }
            rows[SourceRow(row)] = clonedRow;
            // Overflow rows copy the area's last template row, keeping its cell styles, but every
            // cell in them is cleared.
            if (expansions.TryGetValue(row, out int extra))
                for (int i = 1; i <= extra; i++)
                {
                    XElement clone = new(clonedRow); clone.SetAttributeValue("r", SourceRow(row) + i);
                    foreach (XElement cell in clone.Elements(Main + "c"))
                    {
                        int col = ColumnIndex((string)cell.Attribute("r")!); cell.SetAttributeValue("r", Address(SourceRow(row) + i, col)); ClearCell(cell);
                    }
                    rows[SourceRow(row) + i] = clone;
                }
        }
        // Rows are sorted by destination number because inserted rows were added out of order.
        XElement data = new(Main + "sheetData", rows.OrderBy(p => p.Key).Select(p => p.Value));
        WriteText(data, l.Description, item.Source.Description);
        WriteText(data, l.Unit, item.Source.Unit);
        WriteNumber(data, l.Quantity, item.Source.Quantity);
        WriteText(data, l.ItemCode, item.Source.ItemNumber);
        WriteText(data, l.Size, item.Source.SizeOrCapacity);
        foreach (var group in componentAssignments)
        {
            CompanyComponentRegion area = group.Key;
            // At least the template height is walked, so unused template rows in an area are
            // cleared too.
            int count = Math.Max(area.Range.Height, group.Value.Count);
            for (int index = 0; index < count; index++)
            {
                int target = SourceRow(area.Range.FirstRow) + index;
                foreach (int col in new[] { area.DescriptionColumn, area.UnitColumn, area.QuantityColumn, area.RateColumn, area.AmountColumn }.Where(c => c > 0))
                    ClearCell(EnsureCell(data, target, col));
                if (index >= group.Value.Count) continue;
                AnalysisComponentResult c = group.Value[index];
                SetText(data, target, area.DescriptionColumn, c.Component.Label.Display(analysis.Instance.Language));
                SetText(data, target, area.UnitColumn, c.Component.Unit);
                SetNumber(data, target, area.QuantityColumn, c.Quantity);
                SetNumber(data, target, area.RateColumn, c.UnitRate);
                XElement amountCell = EnsureCell(data, target, area.AmountColumn);
                // The amount cell holds a live quantity times rate formula, with the computed cost
                // as its cached value.
                amountCell.Add(new XElement(Main + "f", Address(target, area.QuantityColumn) + "*" + Address(target, area.RateColumn)),
                    new XElement(Main + "v", c.Cost.ToString(CultureInfo.InvariantCulture)));
            }
        }
        XElement directCell = EnsureCell(data, SourceRow(l.DirectCost.Row), l.DirectCost.Column);
        // Each area adds one term over its amount column, from its first row to its last used or
        // template row, using the analysis's calculation method as the function name; the terms
        // are joined with "+".
        string directionFormula = string.Join("+", componentAssignments.Select(a => $"{ComponentMethodName(analysis.ComponentCalculationMethod)}({Address(SourceRow(a.Key.Range.FirstRow), a.Key.AmountColumn)}:{Address(SourceRow(a.Key.Range.FirstRow) + Math.Max(a.Key.Range.Height, a.Value.Count) - 1, a.Key.AmountColumn)})"));
        ClearCell(directCell);
        directCell.Add(new XElement(Main + "f", directionFormula));
        // The lookup is built after the direct cost formula is written, so the evaluation below
        // sees the new formula and values.
        var values = data.Descendants(Main + "c").ToDictionary(c => (string)c.Attribute("r")!, StringComparer.Ordinal);
        HashSet<string> visiting = [];
        decimal directValue = Evaluate(Address(SourceRow(l.DirectCost.Row), l.DirectCost.Column));
        // The evaluated direct cost must equal the sum of component costs within 0.01; otherwise
        // the template's direct cost covers other cells and export stops.
        if (Math.Abs(directValue - components.Sum(c => c.Cost)) > .01m) throw new InvalidDataException("Company Direct Cost does not include exactly the new engineering components. Select another sample.");
        string finalAddress = Address(SourceRow(l.FinalRate.Row), l.FinalRate.Column);
        // The final rate cell needs a formula, since its evaluated result becomes the rate target
        // recorded for the item.
        if (!values.TryGetValue(finalAddress, out XElement? finalCell) || finalCell.Element(Main + "f") is null) throw new InvalidDataException("The company Final Rate must have a calculation formula.");
        decimal targetValue = Evaluate(finalAddress);
        targets[item.Source.Id] = new CustomTemplateRateTarget(l.SheetName, finalAddress, item.Source.Discipline, targetValue);
        if (components.Any(c => c.Quantity <= 0m || c.UnitRate <= 0m)) warnings.Add(item.Source.ItemNumber + ": analysis quantities/productivity or rates are incomplete. Review current engineering inputs before pricing use.");
        if (analysis.MissingRates.Count > 0) warnings.Add($"{item.Source.ItemNumber} {item.Source.Description}: {analysis.MissingRates.Count} component rates need pricing; no old company prices were imported.");
        generated.AddRange(data.Elements(Main + "row").Select(r => new XElement(r)));
        // Only merges with both corners inside the block are copied, moved to destination rows;
        // columns stay the same.
        foreach (XElement m in original.Descendants(Main + "mergeCell"))
        {
            CompanyRange b = ParseRange((string)m.Attribute("ref")!);
            if (l.Block.Contains(b.FirstRow, b.FirstColumn) && l.Block.Contains(b.LastRow, b.LastColumn))
                merges.Add(new XElement(Main + "mergeCell", new XAttribute("ref", RangeAddress(b with { FirstRow = SourceRow(b.FirstRow), LastRow = SourceRow(b.LastRow) }))));
        }
        // Reports how many destination rows the block took, so the caller can place the next block
        // below it.
        return l.Block.Height + expansions.Values.Sum();

        // A template row moves to the block's destination, below the rows inserted above it.
        int SourceRow(int row) => destination + row - l.Block.FirstRow + expansions.Where(p => p.Key < row).Sum(p => p.Value);
        // References into the block's rows follow it; references outside keep their row.
        string RewriteSource(string formula) => RewriteFormula(formula, (column, row, absoluteColumn, absoluteRow) =>
            Address(row >= l.Block.FirstRow && row <= l.Block.LastRow ? SourceRow(row) : row, column, absoluteColumn, absoluteRow));
        void WriteText(XElement sheetData, CompanyCell? position, string text) { if (position is not null) SetText(sheetData, SourceRow(position.Row), position.Column, text); }
        void WriteNumber(XElement sheetData, CompanyCell? position, decimal value) { if (position is not null) SetNumber(sheetData, SourceRow(position.Row), position.Column, value); }
        // Block cells are read from the rebuilt rows, other cells from the template's cached
        // values; text counts as zero.
        decimal Evaluate(string address)
        {
            XElement? cell = values.GetValueOrDefault(address)
                ?? original.Descendants(Main + "c").FirstOrDefault(c => (string?)c.Attribute("r") == address);
            // Shared strings, inline strings, formula strings, booleans and errors all count as
            // zero in the totals.
            if (cell is null || (string?)cell.Attribute("t") is "s" or "inlineStr" or "str" or "b" or "e") return 0m;
            if (cell.Element(Main + "f") is not { } formula)
                return decimal.TryParse(cell.Element(Main + "v")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number) ? number : 0m;
            // The set holds the addresses being evaluated, so a formula that reaches its own cell
            // again throws instead of recursing without end.
            if (!visiting.Add(address)) throw new InvalidDataException("The company block has a circular formula at " + address + ".");
            // Anchors are stripped so references like $B$7 find the same cell as B7 in the lookup.
            decimal result = CompanyFormulaEvaluator.Evaluate(formula.Value, reference => Evaluate(reference.Replace("$", "", StringComparison.Ordinal)));
            visiting.Remove(address);
            return result;
        }
    }

    /// <summary>
    /// The cell text is trimmed and trailing colons are dropped before a case-insensitive
    /// comparison, so "Qty :" counts as a label. The list holds English and Arabic header words.
    /// </summary>
    static bool IsCompanyLabel(string value)
        => new[] { "item description", "description", "unit", "quantity", "qty", "material", "materials", "labor", "labour", "equipment", "accessories", "testing", "direct cost", "total direct cost", "final unit rate", "final rate", "rate", "price", "amount", "total", "subtotal", "overhead", "overheads", "profit", "waste", "shipping", "storage", "risk", "oh", "o/h", "الوصف", "الوحدة", "الكمية", "المواد", "عمالة", "معدات", "التكلفة المباشرة", "سعر الوحدة", "هالك", "ربح" }
            .Contains(value.Trim().TrimEnd(':').Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches are tried in order: a quoted string, a sheet-qualified reference, then a plain
    /// reference. Only plain references reach the transform, and those followed by "(" or a word
    /// character are skipped, so names like LOG10( stay untouched. For a block moved down by 35
    /// rows, "A5*$C$7" becomes "A40*$C$42".
    /// </summary>
    static string RewriteFormula(string expression, Func<int, int, bool, bool, string> transform)
    {
        // Preserve strings and sheet prefixes such as Data!A1, while passing
        // independent ordinary references with their explicit $ anchors to the transform.
        return Regex.Replace(expression,
            "\"(?:[^\"]|\"\")*\"|(?:'[^']*(?:''[^']*)*'|[A-Za-z_][A-Za-z0-9_.]*)!\\$?[A-Z]{1,3}\\$?\\d+|(?<![A-Za-z0-9_])(?<ac>\\$?)(?<col>[A-Z]{1,3})(?<ar>\\$?)(?<row>\\d+)(?![A-Za-z0-9_(])",
            m => m.Groups["col"].Success
                ? transform(QsFormula.ParseAddress(m.Groups["col"].Value + "1").Item1,
                    int.Parse(m.Groups["row"].Value, CultureInfo.InvariantCulture), m.Groups["ac"].Length > 0, m.Groups["ar"].Length > 0)
                : m.Value);
    }

    /// <summary>
    /// The flags give the column and row anchors; column and row numbers are one-based.
    /// </summary>
    static string Address(int row, int col, bool ac = false, bool ar = false) => (ac ? "$" : "") + QsFormula.ColumnName(col) + (ar ? "$" : "") + row.ToString(CultureInfo.InvariantCulture);

    static CompanyRange ParseRange(string reference)
    {
        // A single-cell reference gives one part, so both corners come from it and the range is a
        // single cell.
        string[] parts = reference.Split(':');
        var (fc, fr) = QsFormula.ParseAddress(parts[0]);
        var (lc, lr) = QsFormula.ParseAddress(parts[^1]);
        return new CompanyRange(fr, lr, fc, lc);
    }

    static string RangeAddress(CompanyRange b) => Address(b.FirstRow, b.FirstColumn) + ":" + Address(b.LastRow, b.LastColumn);

    static void ClearCell(XElement c)
    {
        // Formula, value, inline string and type are removed; other attributes such as the style
        // stay.
        c.Elements(Main + "f").Remove(); c.Elements(Main + "v").Remove(); c.Elements(Main + "is").Remove(); c.Attribute("t")?.Remove();
    }

    static void WriteText(XElement c, string text)
    {
        // The text is written as an inline string, so the shared string table needs no new
        // entries.
        ClearCell(c); c.SetAttributeValue("t", "inlineStr");
        c.Add(new XElement(Main + "is", new XElement(Main + "t", text)));
    }

    static string CellText(XElement c, string[] shared)
    {
        // Shared string indexes outside the table fall through and return the raw index text.
        if ((string?)c.Attribute("t") == "s" && int.TryParse(c.Element(Main + "v")?.Value, out int i) && i >= 0 && i < shared.Length) return shared[i];
        // Phonetic runs are left out, so only the visible text is joined.
        if ((string?)c.Attribute("t") == "inlineStr") return string.Concat(c.Descendants(Main + "t").Where(t => t.Parent?.Name != Main + "rPh").Select(t => t.Value));
        return c.Element(Main + "v")?.Value ?? "";
    }
}
