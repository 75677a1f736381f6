/*
 * Deletes one column from a sheet of an Excel workbook package held as XML parts, then shifts
 * references to later columns left by one. RemovePo first checks the column's header, edits that
 * sheet's cells, column definitions, merges, validations, panes and breaks, rewrites formulas on
 * every sheet, and finally rewrites defined names in workbook.xml. All reference rewriting goes
 * through Ref, which matches references with the References regex and only changes those that
 * point at the edited sheet.
 */
using System.IO; using System.Linq; using System.Xml.Linq; using System.Text.RegularExpressions; using RenriRio.Infrastructure.Workbooks;
namespace RenriRio.Infrastructure.Export.IndustrialQs;
/// <summary>Removes an entire breakdown column while keeping the workbook's references consistent.</summary>
internal static class QsBreakdownColumns
{
    /// <summary>Removes the trailing PO Number breakdown column and updates the cells, ranges, names and formulas that refer to the sheet.</summary>
    public static void RemovePo(QsWorkbookPackage book, string sheetName, int column)
    {
        (string Name, string Path) q = book.Sheets.Single(s => s.Name == sheetName); var ns = QsWorkbookPackage.S;
        // This guard runs before any XML is changed. Some cell in the column must equal "PO
        // Number" (ignoring case) or the second header string, after runs of whitespace are
        // collapsed to single spaces; otherwise nothing is removed.
        if (!book.Xml(q.Path).Descendants(ns + "c").Any(c => OpenXmlWorkbookProbeService.ColumnIndex((string)c.Attribute("r")!) == column && (string.Join(" ", book.Text(c).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Equals("PO Number", StringComparison.OrdinalIgnoreCase) || string.Join(" ", book.Text(c).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) == "رقم أمر الشراء"))) throw new InvalidDataException("The expected PO Number export schema changed; no column was removed.");
        foreach ((string Name, string Path) sheet in book.Sheets)
        {
            var xml = book.Xml(sheet.Path);
            // Only the named sheet loses the column; every other sheet only has its formulas
            // rewritten below.
            if (sheet.Name == q.Name && sheet.Path == q.Path)
            {
                // ToArray snapshots the cells so they can be removed inside the loop. Surviving
                // cells get their r address shifted, e.g. with column 4 removed, F7 becomes E7.
                foreach (var c in xml.Descendants(ns + "c").ToArray()) if (OpenXmlWorkbookProbeService.ColumnIndex((string)c.Attribute("r")!) == column) c.Remove(); else c.SetAttributeValue("r", Ref((string)c.Attribute("r")!, sheetName, true, sheetName, column));
                // A col element covering only the removed column is dropped, and wider spans
                // shrink; e.g. with column 4 removed, min 3 max 5 becomes 3..4 and min 5 max 7
                // becomes 4..6.
                foreach (var col in xml.Descendants(ns + "col").ToArray()) { int min = (int)col.Attribute("min")!, max = (int)col.Attribute("max")!; if (min == column && max == column) col.Remove(); else { col.SetAttributeValue("min", min > column ? min - 1 : min); col.SetAttributeValue("max", max >= column ? max - 1 : max); } }
                // Drops merges, validations and conditional formats whose single cell or two-cell
                // range lies wholly in the removed column; space-separated lists are left to the
                // rewrite below.
                foreach (var e in xml.Descendants().Where(e => e.Name.LocalName is "mergeCell" or "dataValidation" or "conditionalFormatting").ToArray()) { var text = (string?)e.Attribute("ref") ?? (string?)e.Attribute("sqref") ?? ""; var parts = text.Split(':'); if (!text.Contains(' ') && parts.Length <= 2 && parts.All(p => Regex.IsMatch(p, @"^\$?[A-Z]+\$?\d+$") && OpenXmlWorkbookProbeService.ColumnIndex(p.Replace("$", "", StringComparison.Ordinal)) == column)) e.Remove(); }
                // Range mode lets these references into the removed column shift instead of
                // throwing.
                foreach (var a in xml.Descendants().SelectMany(e => e.Attributes()).Where(a => a.Name.LocalName is "ref" or "sqref" or "activeCell" or "topLeftCell").ToArray()) a.Value = Ref(a.Value, sheetName, true, sheetName, column);
                // Row spans would be stale after the shift, so they are removed.
                foreach (var row in xml.Descendants(ns + "row")) row.Attribute("spans")?.Remove();
                // A frozen split at or right of the removed column loses one column.
                foreach (var p in xml.Descendants(ns + "pane")) { var x = (double?)p.Attribute("xSplit"); if (x is { } v && v >= column) p.SetAttributeValue("xSplit", v - 1); }
                foreach (var b in xml.Descendants(ns + "colBreaks").Elements(ns + "brk").ToArray()) { int id = (int)b.Attribute("id")!; if (id == column) b.Remove(); else if (id > column) b.SetAttributeValue("id", id - 1); }
                // Counts are recomputed after the removals above, including how many breaks carry
                // man=1.
                foreach (var breaks in xml.Descendants(ns + "colBreaks")) { breaks.SetAttributeValue("count", breaks.Elements().Count()); breaks.SetAttributeValue("manualBreakCount", breaks.Elements().Count(b => (int?)b.Attribute("man") == 1)); }
                foreach (var merges in xml.Descendants(ns + "mergeCells")) merges.SetAttributeValue("count", merges.Elements().Count());
                foreach (var validations in xml.Descendants(ns + "dataValidations")) validations.SetAttributeValue("count", validations.Elements().Count());
            }
            // Formulas use single-reference mode, so a lone cell reference into the removed column
            // on the edited sheet throws InvalidDataException.
            foreach (var formula in xml.Descendants().Where(e => e.Name.LocalName is "f" or "formula" or "formula1" or "formula2")) formula.Value = Ref(formula.Value, sheet.Name, false, sheetName, column);
        }
        // Names scoped by localSheetId resolve unqualified references against that sheet.
        // Workbook-level names get no context, so only their sheet-qualified references change.
        // Values containing a colon use range mode.
        foreach (var d in book.Xml("xl/workbook.xml").Descendants(ns + "definedName")) d.Value = Ref(d.Value, (int?)d.Attribute("localSheetId") is int i && i < book.Sheets.Count ? book.Sheets[i].Name : null, d.Value.Contains(':'), sheetName, column);
    }
    /// <summary>
    /// The first alternative consumes quoted string literals so text inside them is never
    /// rewritten; the lookbehind stops matches inside longer identifiers.
    /// </summary>
    private static readonly Regex References = new(@"""(?:[^""]|"""")*""|(?<![A-Za-z0-9_])(?:(?<sheet>'(?:[^']|'')*'|[A-Za-z_][A-Za-z0-9_.]*)!)?(?<column>\$?[A-Z]{1,3})(?<row>\$?[0-9]+)(?::(?<endColumn>\$?[A-Z]{1,3})(?<endRow>\$?[0-9]+))?", RegexOptions.CultureInvariant);
    private static string Ref(string expression, string? context, bool range, string sheetName, int column) => References.Replace(expression, m =>
    {
        // String-literal matches have no column group and pass through unchanged.
        if (!m.Groups["column"].Success) return m.Value;
        string sheet = m.Groups["sheet"].Value; string name = sheet.Trim('\'').Replace("''", "'", StringComparison.Ordinal);
        // Unqualified references take the context sheet; quoted names are unescaped first, so
        // 'It''s'!A1 compares as It's.
        if ((sheet.Length == 0 ? context : name) != sheetName) return m.Value;
        string Value(string col, string row, bool start)
        {
            int c = OpenXmlWorkbookProbeService.ColumnIndex(col.Replace("$", "", StringComparison.Ordinal));
            if (c == column && !range && !m.Groups["endColumn"].Success) throw new InvalidDataException("Unexpected formula dependency on removed PO Number: " + expression);
            // Columns right of the removed one move left. A removed-column reference that starts a
            // range stays, since the next column now sits there; otherwise it moves left, never
            // below column 1. E.g. removing D maps B2:F9 to B2:E9 and C2:D9 to C2:C9.
            int next = c > column ? c - 1 : (c == column && (!start || !m.Groups["endColumn"].Success)) ? Math.Max(1, c - 1) : c;
            // A $ on the column is kept; the row group carries its own $.
            return (col.StartsWith('$') ? "$" : "") + OpenXmlWorkbookProbeService.ColumnName(next) + row;
        }
        // The original sheet prefix, quotes included, is reused as written.
        return (sheet.Length == 0 ? "" : sheet + "!") + Value(m.Groups["column"].Value, m.Groups["row"].Value, true) + (m.Groups["endColumn"].Success ? ":" + Value(m.Groups["endColumn"].Value, m.Groups["endRow"].Value, false) : "");
    });
}
