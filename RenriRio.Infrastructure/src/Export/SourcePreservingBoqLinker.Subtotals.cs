/*
 * Recognises the common shapes of a line-total formula and works out its value, checks which
 * pricing header cells were written into a sheet, and builds or rewrites inline-string cells in
 * worksheet XML rows. PricingSheet indexes a worksheet's row elements and the source rows by row
 * number. Subtotal formulas go into its subtotals map through RegisterSubtotal. FinalizeSubtotals
 * then reads that map to work out each total from cached cell values and write it back. So every
 * RegisterSubtotal call has to come before FinalizeSubtotals.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

/// <summary>Writes supplementary priced lines into a copy of the source XLSX workbook without changing existing cells or formulas.</summary>
internal static partial class SourcePreservingBoqLinker
{
    /// <summary>
    /// The quoted-string alternative comes first, so text inside a string literal is taken whole as
    /// one match and its contents are never read as cell references; otherwise it matches an
    /// optional quoted or bare sheet prefix and a cell or range.
    /// </summary>
    private static readonly Regex CacheReferences = new(
        @"""(?:[^""]|"""")*""|(?<![A-Za-z0-9_])(?:(?<sheet>'(?:[^']|'')*'|[A-Za-z_][A-Za-z0-9_.]*)!)?(?<start>\$?[A-Z]{1,3}\$?[0-9]+)(?::(?<end>\$?[A-Z]{1,3}\$?[0-9]+))?", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns true when the expression is a recognised quantity-times-rate shape, and sets value
    /// from q and r; value stays null when r is null.
    /// </summary>
    internal static bool TryLineTotal(string expression, string sheet, string quantity, string rate, decimal q, decimal? r, out decimal? value)
    {
        // Removes every parenthesis before comparing, so PRODUCT(D5,E5) becomes PRODUCTD5,E5 and
        // (D5)*(E5) becomes D5*E5; both operand orders are accepted.
        bool Product(string text) { text = text.Replace("(", "", StringComparison.Ordinal).Replace(")", "", StringComparison.Ordinal); return text == $"{quantity}*{rate}" || text == $"{rate}*{quantity}" || text == $"PRODUCT{quantity},{rate}" || text == $"PRODUCT{rate},{quantity}"; }

        value = null;
        // Strips the leading '=', the $ signs and this sheet's own prefix, quoted or bare. For
        // example, "= $E5 * 'Bill 1'!$D5" on sheet Bill 1 becomes "E5*D5".
        var normalized = expression.Trim().TrimStart('=').Replace("$", "", StringComparison.Ordinal)
            .Replace($"'{sheet.Replace("'", "''", StringComparison.Ordinal)}'!", "", StringComparison.OrdinalIgnoreCase)
            .Replace($"{sheet}!", "", StringComparison.OrdinalIgnoreCase);
        normalized = Regex.Replace(normalized, @"\s+", "").ToUpperInvariant();
        // Product reads quantity and rate through its closure, so they must be uppercased here,
        // before its first call.
        quantity = quantity.ToUpperInvariant(); rate = rate.ToUpperInvariant();
        if (Product(normalized)) { value = q * r; return true; }

        // Digits are limited to -12..12. If the inner expression is not a product, the later
        // checks still run.
        var rounding = Regex.Match(normalized, @"^(ROUND|ROUNDUP|ROUNDDOWN)\((.+),(-?\d+)\)$");
        if (rounding.Success && Product(rounding.Groups[2].Value) && int.TryParse(rounding.Groups[3].Value, out var digits) && digits is >= -12 and <= 12)
        {
            if (r is not null)
            {
                // Example: ROUND(D5*E5,2) with q=3 and r=1.005 gives factor 100 and scaled 301.5,
                // which rounds away from zero to 302, so value is 3.02.
                var factor = (decimal)Math.Pow(10, digits);
                var scaled = q * r.Value * factor;
                // ROUNDUP rounds the magnitude up, so -2.1 goes to -3, while ROUNDDOWN truncates
                // toward zero.
                var rounded = rounding.Groups[1].Value switch
                {
                    "ROUNDUP" => (decimal)Math.Sign(scaled) * decimal.Ceiling(Math.Abs(scaled)),
                    "ROUNDDOWN" => decimal.Truncate(scaled),
                    _ => decimal.Round(scaled, 0, MidpointRounding.AwayFromZero),
                };
                value = rounded / factor;
            }
            // The shape is still recognised when no rate is known; value just stays null.
            return true;
        }

        // These guard forms must match the normalised text exactly, including the "" empty-string
        // literal.
        var guarded = $"IF(AND(ISNUMBER({quantity}),ISNUMBER({rate})),{quantity}*{rate},\"\")";
        if (normalized == guarded || normalized == $"IF({quantity}=\"\",\"\",{quantity}*{rate})" || normalized == $"IF({quantity}=0,0,{quantity}*{rate})")
        {
            value = q * r;
            return true;
        }

        // An IFERROR wrapper with 0 or "" as fallback is peeled off, and the inner expression is
        // checked again by recursion.
        var errorGuard = Regex.Match(normalized, @"^IFERROR\((.+),(?:0|"""")\)$");
        return errorGuard.Success && TryLineTotal(errorGuard.Groups[1].Value, sheet, quantity, rate, q, r, out value);
    }

    /// <summary>
    /// Source cell references are excluded, so only cells added to the worksheet since loading are
    /// returned, and only when their inline text is exactly one of the four labels.
    /// </summary>
    private static IReadOnlyList<string> AddedPricingHeaders(XDocument worksheet, WorkbookSheetData source)
    {
        var existing = source.Rows.SelectMany(r => r.Cells.Values).Select(c => c.Reference).ToHashSet(StringComparer.Ordinal);
        return worksheet.Descendants(Main + "c")
            .Where(c => !existing.Contains((string?)c.Attribute("r")) && c.Element(Main + "is") is not null &&
                   new[] { "Unit Rate", "Quantity", "Unit", "Total Amount" }.Contains(c.Element(Main + "is")!.Value))
            .Select(c => (string)c.Attribute("r")!)
            .ToArray();
    }

    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace OfficeRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static readonly XNamespace ContentTypes = "http://schemas.openxmlformats.org/package/2006/content-types";
    private static readonly string[] Supported = [".xlsx", ".xlsm", ".xltx", ".xltm"];
    private static readonly string[] RateHeaders = ["unit rate", "unit price", "rate", "price", "سعر الوحدة", "السعر"];

    /// <summary>
    /// The lookbehind and lookahead stop matches inside longer names, and the trailing "("
    /// exclusion keeps a function name like LOG10( from reading as a cell. Pattern whitespace is
    /// ignored, and matching times out after one second.
    /// </summary>
    private static readonly Regex OverlayReference = new(
        @"(?<![\p{L}\p{N}_\.\[]) (?:(?<sheet>'(?:[^']|'')+'|[\p{L}_][\p{L}\p{N}_\.]*|\[[^\]]+\][\p{L}\p{N}_\.]+)!)? (?<column>\$?[A-Z]{1,3})(?<absolute>\$?)(?<row>[1-9][0-9]*)(?::(?<column2>\$?[A-Z]{1,3})(?<absolute2>\$?)(?<row2>[1-9][0-9]*))?(?![\p{L}\p{N}_\(])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Inclusive rectangle test, for example C7 lies within B5:D9 because column 3 is in 2..4 and
    /// row 7 is in 5..9.
    /// </summary>
    internal static bool RangeContains(string cell, string start, string end)
    {
        var c = OpenXmlWorkbookProbeService.ColumnIndex(cell); var s = OpenXmlWorkbookProbeService.ColumnIndex(start); var e = OpenXmlWorkbookProbeService.ColumnIndex(end);
        return c >= s && c <= e && Row(cell) >= Row(start) && Row(cell) <= Row(end);
    }

    /// <summary>
    /// Joins every digit in the address, so $B$12 gives 12.
    /// </summary>
    internal static int Row(string address) => int.Parse(new string(address.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture);

    internal static XElement Row(int index, params XElement[] cells) => new(Main + "row", new XAttribute("r", index), cells);

    /// <summary>
    /// Finds the cell at this column on the context row, or appends a new one. It then clears its
    /// children and type but keeps other attributes such as style.
    /// </summary>
    private static XElement C(int column, ref Ctx a)
    {
        var addr = $"{OpenXmlWorkbookProbeService.ColumnName(column)}{a.rowIndex}"; var cell = a.row.Elements(Main + "c").SingleOrDefault(c => (string?)c.Attribute("r") == addr);
        if (cell is null) { cell = new XElement(Main + "c", new XAttribute("r", addr)); a.row.Add(cell); }
        cell.Elements().Remove(); cell.SetAttributeValue("t", null); return cell;
    }

    /// <summary>
    /// xml:space="preserve" keeps leading and trailing spaces of the text.
    /// </summary>
    private static void Text(int column, string text, ref Ctx a)
    {
        var cell = C(column, ref a); cell.SetAttributeValue("t", "inlineStr");
        cell.Add(new XElement(Main + "is", new XElement(Main + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));
    }

    private sealed record AdditionRate(string Formula, decimal Rate, string TargetSheet, string TargetCell, string Workbook, bool Blank = false);
    private sealed record PlannedInsertion(string Sheet, int At, ManualBoqAddition[] Additions);
    private sealed partial class PricingSheet
    {
        /// <summary>
        /// Keyed by the subtotal's own address, such as F20, ignoring case. Partial is true for a
        /// single-cell reference rather than a SUM range.
        /// </summary>
        private readonly Dictionary<string, (int Column, int First, int Last, bool Partial)> subtotals;
        private readonly Dictionary<string, int> headers;
        private readonly Dictionary<string, int> added;
        private Dictionary<string, XElement>? sharedAnchors;

        public PricingSheet(XDocument document, WorkbookSheetData source)
        {
            Document = document;
            Source = source;
            // A row without an r attribute, or a repeated row number, makes this throw.
            Rows = document.Root!.Element(Main + "sheetData")!.Elements(Main + "row").ToDictionary(r => (int)r.Attribute("r")!);
            SourceRows = source.Rows.ToDictionary(r => r.RowIndex);
            subtotals = new(StringComparer.OrdinalIgnoreCase);
            headers = new(StringComparer.Ordinal);
            added = new(StringComparer.Ordinal);
        }
        public XDocument Document { get; }
        public WorkbookSheetData Source { get; }
        public Dictionary<int, XElement> Rows { get; }
        public Dictionary<int, WorkbookRow> SourceRows { get; }

        /// <summary>Registers an integral single-column SUM/single-cell subtotal and returns whether it is analyzable source arithmetic.</summary>
        public bool RegisterSubtotal(string expression, int column, int row)
        {
            var trimmed = expression.Trim().TrimStart('=').Trim();
            // The SUM range form is tried first. Only when it fails is a bare single-cell
            // reference tried, which makes partial true.
            var match = System.Text.RegularExpressions.Regex.Match(trimmed, @"^SUM\(\s*\$?([A-Z]{1,3})\$?(\d{1,7})\s*:\s*\$?([A-Z]{1,3})\$?(\d{1,7})\s*\)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            var partial = !match.Success; if (partial) match = System.Text.RegularExpressions.Regex.Match(trimmed, @"^\$?([A-Z]{1,3})\$?(\d{1,7})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!match.Success) return false;
            var sourceColumn = OpenXmlWorkbookProbeService.ColumnName(column); var first = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            var last = partial ? first : int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
            // Rejects a range in another column, a row outside 1..1048576, a reversed range, or a
            // range that contains the subtotal's own row.
            if (!match.Groups[1].Value.Equals(sourceColumn, StringComparison.OrdinalIgnoreCase) || (!partial && !match.Groups[3].Value.Equals(sourceColumn, StringComparison.OrdinalIgnoreCase)) || first < 1 || last > 1048576 || first > last || row >= first && row <= last) return false;
            // Example: =SUM(F5:F19) in column 6, row 20 adds F20 with (6, 5, 19, false), and =F19
            // adds (6, 19, 19, true). Registering the same address twice throws.
            subtotals.Add(sourceColumn + row, (column, first, last, partial)); return true;
        }

        /// <summary>Computes each registered subtotal from the cached cell values, writes it into its cell and returns the totals by address.</summary>
        public Dictionary<string, decimal?> FinalizeSubtotals()
        {
            var results = new Dictionary<string, decimal?>(StringComparer.OrdinalIgnoreCase); if (subtotals.Count == 0) return results;
            var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            decimal? Sum(string address)
            {
                // Results memoise each address. An address seen again while still being computed
                // means a cycle, which throws.
                if (results.TryGetValue(address, out var known)) return known; if (!visiting.Add(address)) throw new System.IO.InvalidDataException("Circular dependency in a source subtotal.");
                decimal? total = 0m; var plan = subtotals[address];
                // Only row numbers present in the worksheet XML are visited, so missing rows add
                // nothing.
                foreach (var row in Rows.Keys.Where(r => r >= plan.First && r <= plan.Last))
                {
                    var cell = Cell(row, plan.Column); if (cell is null) continue;
                    var reference = (string)cell.Attribute("r")!;
                    // A nested subtotal adds its own total. Once 128 addresses are in progress the
                    // total becomes null instead of recursing deeper, and a null total stays null.
                    if (subtotals.ContainsKey(reference)) total += visiting.Count >= 128 ? null : Sum(reference);
                    else
                    {
                        var type = (string?)cell.Attribute("t");
                        // Text and boolean cells are skipped in a SUM, but they make a direct
                        // single-cell reference unknown.
                        if (type is "str" or "s" or "inlineStr" or "b") { if (plan.Partial) total = null; continue; }
                        // A parsable cached value is added. An error cell, or a formula with no
                        // usable cached value, makes the total unknown. An empty cell adds
                        // nothing.
                        if (decimal.TryParse(cell.Element(Main + "v")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numeric)) total += numeric;
                        else if (type == "e" || cell.Element(Main + "f") is not null) total = null;
                    }
                }
                visiting.Remove(address); results.Add(address, total); return total;
            }
            foreach (var address in subtotals.Keys)
            {
                // Each address is written after its total is known. The formula element stays and
                // only the cached value changes.
                var total = Sum(address); var row = int.Parse(new string(address.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture);
                var cell = Cell(row, subtotals[address].Column); cell.Attribute("t")?.Remove();
                // A null total removes the value element, so the subtotal is left without a cached
                // value.
                cell.SetElementValue(Main + "v", total?.ToString(CultureInfo.InvariantCulture));
            }
            return results;
        }
    }
}
