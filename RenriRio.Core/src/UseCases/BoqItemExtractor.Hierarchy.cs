/*
 * Rebuilds the section hierarchy of extracted bill-of-quantities items from their workbook sheets
 * and decides tender eligibility for measured rows. PreserveNumberedSourceHierarchy finds
 * unmeasured rows carrying dotted numeric codes, nests them by code prefix while walking rows in
 * order, and rewrites each item's source occurrences with ancestor texts and section row bounds.
 * TenderRowDecisions walks rows below the header row, feeds unmeasured description rows into a
 * hierarchy tracker, and evaluates each measured row using its cells, parent context and
 * status-column values. The other members are row and formula helpers, header keyword lists and
 * capture records.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed partial class BoqItemExtractor
{
    /// <summary>
    /// Replaces SourceOccurrences on the given items rather than returning anything; a sheet is
    /// processed only when its map has positive item-number and description columns.
    /// </summary>
    private static void PreserveNumberedSourceHierarchy(WorkbookData workbook, IReadOnlyDictionary<string, HeaderMap> maps, IReadOnlyList<BoqItem> items)
    {
        foreach (var sheet in workbook.Sheets)
        {
            if (!maps.TryGetValue(sheet.Name, out var map) || map is null || map.ItemNumberColumn <= 0 || map.DescriptionColumn <= 0) continue;
            // Rows already claimed by an item occurrence on this sheet are excluded from the
            // heading candidates.
            var itemRows = items.SelectMany(i => i.SourceOccurrences).Where(s => s.SourceSheet == sheet.Name).Select(s => s.SourceRow).ToHashSet();
            // A heading is a row below the header row with no unit, no quantity and non-empty
            // text, whose code after trimming one or more trailing dots is digits joined by dots,
            // so "2.1." becomes "2.1"; single-level codes such as "3" qualify here.
            var headings = sheet.Rows.Where(r => r.RowIndex > map.RowIndex && !itemRows.Contains(r.RowIndex) && string.IsNullOrWhiteSpace(r.ValueAt(map.UnitColumn)) && string.IsNullOrWhiteSpace(r.ValueAt(map.QuantityColumn)))
                .Select(r => (Row: r.RowIndex, Code: r.ValueAt(map.ItemNumberColumn).Trim().TrimEnd('.'), Text: r.ValueAt(map.DescriptionColumn).Trim()))
                .Where(h => h.Text.Length > 0 && Regex.IsMatch(h.Code, @"^\d+(?:\.\d+)*$"))
                .ToDictionary(h => h.Row, h => new NumberedSourceHeading(h.Row, h.Code, h.Text));
            if (headings.Count == 0) continue;
            // An open section is assumed to run to the sheet's last row until a later heading
            // closes it.
            var lastRow = sheet.Rows.Max(r => r.RowIndex);
            var stack = new List<NumberedSourceHeading>();
            var ancestryByItemRow = new Dictionary<int, NumberedSourceHeading[]>();
            foreach (var row in OrderedRows(sheet.Rows))
            {
                if (headings.TryGetValue(row.RowIndex, out var heading))
                {
                    // Pops every heading that is not a prefix ancestor of the new one, ending it
                    // on the previous row: with stack [1, 1.2], heading "1.3" pops only "1.2",
                    // while "2" pops both. Appending "." keeps "1.10" from counting as a child of
                    // "1.1".
                    while (stack.Count > 0 && !heading.Code.StartsWith(stack[^1].Code + ".", StringComparison.Ordinal)) { stack[^1].EndRow = row.RowIndex - 1; stack.RemoveAt(stack.Count - 1); }
                    heading.EndRow = lastRow;
                    stack.Add(heading);
                }
                if (!itemRows.Contains(row.RowIndex)) continue;
                var code = row.ValueAt(map.ItemNumberColumn).Trim().TrimEnd('.');
                // Only item codes with at least one dot get ancestry; item "1.2.3" under stack [1,
                // 1.2] receives both headings, outermost first.
                if (Regex.IsMatch(code, @"^\d+(?:\.\d+)+$"))
                    ancestryByItemRow[row.RowIndex] = stack.Where(h => code.StartsWith(h.Code + ".", StringComparison.Ordinal)).ToArray();
            }
            foreach (var item in items)
            {
                item.SourceOccurrences = item.SourceOccurrences.Select(source =>
                {
                    // Occurrences from other sheets, or whose row has no recorded ancestors, pass
                    // through unchanged.
                    if (source.SourceSheet != sheet.Name || !ancestryByItemRow.TryGetValue(source.SourceRow, out var ancestors) || ancestors.Length == 0) return source;
                    // The innermost ancestor supplies the section's start and end rows.
                    var section = ancestors[^1];
                    // Heading texts come before any existing hierarchy, and Distinct keeps the
                    // first copy of a repeated text. A positive existing end row is narrowed to
                    // the smaller of the two ends; zero or below counts as unset.
                    return source with
                    {
                        OriginalHierarchy = ancestors.Select(h => h.Text).Concat(source.OriginalHierarchy ?? Array.Empty<string>()).Distinct().ToArray(),
                        SourceSectionStartRow = section.Row,
                        SourceSectionEndRow = source.SourceSectionEndRow > 0 ? Math.Min(section.EndRow, source.SourceSectionEndRow) : section.EndRow
                    };
                }).ToList();
            }
        }
    }
    /// <summary>
    /// Non-positive columns always give false; a formula alone counts as content even when the
    /// value is blank.
    /// </summary>
    internal static bool HasCellContent(WorkbookRow row, int column) { return column > 0 && row.Cells.TryGetValue(column, out var cell) && (!string.IsNullOrWhiteSpace(cell.Value) || !string.IsNullOrWhiteSpace(cell.Formula)); }
    /// <summary>
    /// Matching ignores case and gives up after 100 ms, at which point .NET throws
    /// RegexMatchTimeoutException.
    /// </summary>
    internal static bool MatchesPattern(string text, string pattern) { return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)); }
    internal static int PatternStrength(string text) { return MatchesPattern(text, "") ? 3 : MatchesPattern(text, "") ? 2 : MatchesPattern(text, "") ? 1 : 0; }
    /// <summary>
    /// True only when the result cell's formula, after removing "$", spaces and leading "=", is
    /// exactly left*right or right*left on this same row, compared ignoring case.
    /// </summary>
    internal static bool IsRowProductFormula(WorkbookRow row, int result, int left, int right) { var f = row.Cells.GetValueOrDefault(result)?.Formula?.Replace("$", "").Replace(" ", "").TrimStart('='); var a = ColumnName(left) + row.RowIndex.ToString(); var b = ColumnName(right) + row.RowIndex.ToString(); return string.Equals(f, a + "*" + b, StringComparison.OrdinalIgnoreCase) || string.Equals(f, b + "*" + a, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Header label variants in English and Arabic, one list per column role.
    /// </summary>
    private static readonly string[] DescriptionHeaders = ["description", "item description", "work description", "description of work", "boq description", "scope description", "وصف البند", "توصيف البند", "بيان الأعمال", "البيان", "الوصف"];
    private static readonly string[] UnitHeaders = ["unit", "uom", "unit of measure", "الوحدة", "وحدة"];
    private static readonly string[] QuantityHeaders = ["quantity", "qty", "quant", "الكمية", "كمية"];
    private static readonly string[] RateHeaders = ["unit rate", "unit price", "rate", "السعر", "سعر الوحدة", "الفئة"];
    private static readonly string[] AmountHeaders = ["amount", "total amount", "total price", "total", "القيمة", "الاجمالي", "الاجمال"];
    private static readonly string[] ItemNumberHeaders = ["item", "item no", "item number", "item code", "work item", "رقم البند", "مسلسل", "الكود"];
    private static readonly string[] WorkStageHeaders = ["work stage", "installation stage", "fix stage", "stage", "مرحلة الأعمال", "مرحلة التركيب", "المرحلة"];
    private static readonly string[] ItemNameHeaders = ["item name", "name of item", "اسم البند", "اسم الصنف"];
    /// <summary>
    /// Lookups ignore case, so "M2" and "LS" match.
    /// </summary>
    private static readonly HashSet<string> KnownUnits = new(["ls", "l.s", "l.s.", "no", "nr", "set", "unit", "m", "m2", "m²", "m3", "m³", "kg", "ton", "litre", "liter", "each", "ech", "lot", "job", "وحدة", "عدد", "متر", "م ط", "م2", "م3"], StringComparer.OrdinalIgnoreCase);
    private static Dictionary<(string Sheet, int Row), TenderRowDecision> TenderRowDecisions(WorkbookData workbook, IReadOnlyDictionary<string, HeaderMap> headers)
    {
        var result = new Dictionary<(string, int), TenderRowDecision>();
        foreach (var sheet in workbook.Sheets)
        {
            if (!headers.TryGetValue(sheet.Name, out var map) || map is null) continue;
            var tracker = new BoqHierarchyTracker(sheet, map.DescriptionColumn, map.QuantityColumn, map.UnitColumn, map.ItemNumberColumn);
            // Status columns are the header-row cells that TenderRowEligibility recognises as
            // status headers.
            var statusColumns = sheet.Rows.Where(row => row.RowIndex == map.RowIndex).SelectMany(row => row.Cells.Values)
                .Where(cell => TenderRowEligibility.IsStatusHeader(cell.Value)).Select(cell => cell.ColumnIndex).ToArray();
            foreach (var row in OrderedRows(sheet.Rows).Where(r => r.RowIndex > map.RowIndex))
            {
                var description = row.ValueAt(map.DescriptionColumn);
                var measured = !string.IsNullOrWhiteSpace(row.ValueAt(map.UnitColumn)) || !string.IsNullOrWhiteSpace(row.ValueAt(map.QuantityColumn));
                // Only unmeasured, non-empty, non-total descriptions are fed to the tracker as
                // possible parent headings.
                if (!measured && !string.IsNullOrWhiteSpace(description) && !IsTotal(description)) tracker.Observe(row, description);
                // ForItem runs for every row, with a null row when unmeasured, but its context is
                // used only for measured rows.
                var context = tracker.ForItem(description, measured ? row : null);
                if (!measured) continue;
                // The text evidence leaves out rate and amount cells and takes every other cell's
                // value and comment (a missing comment becomes empty), then the parent texts,
                // general description and sheet name; the row's status-column values go in as a
                // separate argument.
                var decision = TenderRowEligibility.Evaluate(
                    row.Cells.Values.Where(c => c.ColumnIndex != map.RateColumn && c.ColumnIndex != map.AmountColumn)
                        .SelectMany(c => new[] { c.Value, c.Comment ?? "" })
                        .Concat(context.Parents).Append(context.GeneralDescription).Append(sheet.Name),
                    "",
                    statusColumns.Select(row.ValueAt));
                // Rows whose disposition is the default value are left out of the result.
                if (decision.Disposition != default) result[(sheet.Name, row.RowIndex)] = decision;
            }
        }
        return result;
    }

    private sealed record CaptureBlock(string Sheet, string SheetId, string BlockId, CaptureAnchor SourceAnchor, int RowIndex, int DescriptionColumn, string Number, string Description, string Unit, decimal? Quantity, List<string> RowIds, string Reason)
    {
        /// <summary>
        /// Exposes the anchor row by reading SourceAnchor.Value on every access.
        /// </summary>
        public WorkbookRow Anchor => SourceAnchor.Value;
    }

    private sealed partial record StructuralCapture(WorkbookData Workbook, string WorkbookId, List<CapturedSourceRow> Rows, List<CaptureBlock> Blocks);
}
