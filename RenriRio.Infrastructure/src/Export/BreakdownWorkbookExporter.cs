/*
 * Converts analysis template formulas into guarded Excel quantity formulas, and writes text into
 * empty merged description regions of QS workbook sheets. AnalysisQuantityFormulas inlines helper
 * equations and constants, maps input cells to workbook locations, and collects guard conditions
 * while it expands. BreakdownDescriptionRegion widens a region over overlapping merges before
 * deciding whether it may fill the region's anchor cell.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using ExcelDataReader;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export.IndustrialQs;
namespace RenriRio.Infrastructure.Export
{
public sealed record BreakdownRateTarget(string SheetName, int Row, string CellReference, MepDiscipline Discipline, decimal? CachedRate = null)
{
    public bool CachedRateIsBlank { get; init; }
}

public sealed record BreakdownExportResult(
    string WorkbookPath,
    string LinkedBoqFolder,
    int LinkedRows,
    IReadOnlyList<string> LinkedBoqFiles,
    IReadOnlyList<OriginalBoqValidationRow> Validation,
    IReadOnlyDictionary<Guid, BreakdownRateTarget> RateTargets)
{
    public string PricingBasisWorkbook { get; init; } = "";
    public int ArtifactVersion { get; init; }
    public Dictionary<Guid, QsExportPricing> GeneratedPricing { get; init; } = new();
}
}
namespace RenriRio.Infrastructure.Export.IndustrialQs
{
internal sealed class AnalysisQuantityFormulas(AnalysisTemplateVersion template, IReadOnlyDictionary<string, string> locations)
{
    private readonly Dictionary<string, string> equations = template.Formulas.ToDictionary(f => f.Cell, f => f.Expression, StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AnalysisDriver> drivers = template.Drivers.ToDictionary(d => d.Cell, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds workbook locations that appeared directly after a "/" in any expanded formula,
    /// accumulated across Quantity calls.
    /// </summary>
    internal HashSet<string> Divisors { get; } = new(StringComparer.Ordinal);
    internal string? Quantity(AnalysisComponentResult result, ProjectAnalysisOverride inputs)
    {
        var component = result.Component;
        // An entered quantity override takes precedence and skips template expansion and guards.
        if (inputs.Quantities.ContainsKey(component.Id)) return inputs.NumericInput("quantity:" + component.Id, result.Quantity)?.ExcelFormula;
        // A template equation stored at the component's QuantityCell wins over the component's own
        // QuantityFormula.
        if (component.RequiresPerBoqQuantityOverride) return null; var formula = equations.GetValueOrDefault(component.QuantityCell, component.QuantityFormula); if (string.IsNullOrEmpty(formula)) return null;
        // Guards is an ordinal sorted set, so repeated conditions collapse and the AND list has a
        // stable order.
        var guards = new SortedSet<string>(StringComparer.Ordinal); var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var value = Expand(formula, guards, visiting);
        // For example, with no drivers, "A1/B2" mapped to X1 and X2 becomes
        // IFERROR(IF(AND(ISNUMBER(X1),ISNUMBER(X2),X1>=0,X2>0,X2>=0),IF((X1/X2)>=0,X1/X2,""),""),"").
        // A failed guard, an error or a negative result therefore leaves the cell empty.
        return guards.Count == 0 ? value : "IFERROR(IF(AND(" + string.Join(",", guards) + "),IF((" + value + ")>=0," + value + ",\"\"),\"\"),\"\")";
    }
    /// <summary>
    /// Returns a value only when the driver cell is both confirmed and present among the entered
    /// drivers.
    /// </summary>
    internal static decimal? DriverValue(AnalysisDriver driver, ProjectAnalysisOverride inputs) => inputs.ConfirmedDrivers.Contains(driver.Cell) && inputs.Drivers.TryGetValue(driver.Cell, out var value) ? value : null;

    private string Expand(string formula, SortedSet<string> guards, HashSet<string> visiting) => Reference(AnalysisQuantityDependencies.ExpandRanges(formula.TrimStart('=')), guards, visiting);

    private string Reference(string formula, SortedSet<string> guards, HashSet<string> visiting) => AnalysisQuantityDependencies.CellReference.Replace(formula, match =>
    {
        var cell = match.Value.Replace("$", "", StringComparison.Ordinal);
        if (locations.TryGetValue(cell, out var location))
        {
            // Each mapped reference must be numeric and at least its driver's Minimum, or 0 when
            // the cell is not a driver.
            guards.Add("ISNUMBER(" + location + ")"); guards.Add(location + ">=" + (drivers.TryGetValue(cell, out var driver) ? driver.Minimum : 0).ToString(CultureInfo.InvariantCulture));
            // A reference is treated as a divisor, and must be positive, only when the text before
            // it ends in "/".
            if (formula[..match.Index].TrimEnd().EndsWith("/", StringComparison.Ordinal)) { guards.Add(location + ">0"); Divisors.Add(location); }
            return location;
        }
        // Helpers are inlined in parentheses to keep precedence. The cell leaves visiting after
        // expansion, so a helper may recur in sibling branches, but reaching it again inside its
        // own expansion throws.
        if (equations.TryGetValue(cell, out var expression)) { if (!visiting.Add(cell)) throw new InvalidDataException("Circular analysis helper: " + cell); var value = "(" + Expand(expression, guards, visiting) + ")"; visiting.Remove(cell); return value; }
        if (template.Constants.TryGetValue(cell, out var constant)) return constant.ToString(CultureInfo.InvariantCulture);
        throw new InvalidDataException("Unmapped analysis quantity reference: " + cell);
    });
}
public static class BreakdownDescriptionRegion
{
    /// <summary>
    /// Returns false without writing when the description is blank, when any cell in the widened
    /// region holds a formula or text, or when the top-left cell element is absent.
    /// </summary>
    public static bool TryFill(QsWorkbookPackage book, XElement sheet, string region, string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return false; XNamespace s = QsWorkbookPackage.S; var bounds = Bounds(region); var changed = true;
        var merges = sheet.Descendants(s + "mergeCell").Select(m => Bounds((string)m.Attribute("ref")!)).ToArray();
        // Loops until no merge widens the bounds, because absorbing one merge can make the region
        // overlap another. The tuple order is first column, first row, last column, last row.
        while (changed) { changed = false; foreach (var merge in merges) if (merge.Item1 <= bounds.Item3 && merge.Item3 >= bounds.Item1 && merge.Item2 <= bounds.Item4 && merge.Item4 >= bounds.Item2) { var next = (Math.Min(bounds.Item1, merge.Item1), Math.Min(bounds.Item2, merge.Item2), Math.Max(bounds.Item3, merge.Item3), Math.Max(bounds.Item4, merge.Item4)); if (next != bounds) { bounds = next; changed = true; } } }
        var cells = (sheet.Element(s + "sheetData")?.Elements(s + "row") ?? Array.Empty<XElement>()).Where(row => { var r = (int?)row.Attribute("r"); return r is null || (r >= bounds.Item2 && r <= bounds.Item4); }).SelectMany(row => row.Elements(s + "c")).Where(c => { var p = Position((string)c.Attribute("r")!); return p.Item1 >= bounds.Item1 && p.Item1 <= bounds.Item3 && p.Item2 >= bounds.Item2 && p.Item2 <= bounds.Item4; }).ToArray();
        if (cells.Any(c => c.Element(s + "f") is not null || !string.IsNullOrWhiteSpace(book.Text(c)))) return false; var anchor = cells.FirstOrDefault(c => { var p = Position((string)c.Attribute("r")!); return p.Item1 == bounds.Item1 && p.Item2 == bounds.Item2; }); if (anchor is null) return false;
        QsWorkbookPackage.SetText(anchor, description); return true;
    }
    /// <summary>
    /// Column letters are read as base 26 with A as 1, so "AB" gives 1*26+2 = 28.
    /// </summary>
    internal static (int, int) Position(string address) { var column = 0; foreach (var ch in QsWorkbookPackage.Column(address)) column = column * 26 + ch - 'A' + 1; return (column, QsWorkbookPackage.AddressRow(address)); }
    internal static (int, int, int, int) Bounds(string range) { var parts = range.Split(':'); var a = Position(parts[0]); var b = Position(parts[^1]); return (a.Item1, a.Item2, b.Item1, b.Item2); }
}
}
