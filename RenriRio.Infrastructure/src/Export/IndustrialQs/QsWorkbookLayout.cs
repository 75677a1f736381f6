/*
 * Post-processes an exported workbook so that every sheet keeps the print layout of a bundled
 * reference template while its rows grow to fit their text. ReferenceLayouts lazily reads three
 * template workbooks, once each, into per-sheet shells holding only the protected layout elements.
 * Finalize compares each sheet with its shell and throws if a protected part has changed. It then
 * gives cells derived alignment styles, measures text to grow row heights, and inserts manual row
 * breaks. Last, it rewrites the dimension, print area, print titles and fit-to-page settings.
 * DescriptionParts splits long text into chunks that fit the same row-height budget, so callers
 * can spread it over continuation rows before Finalize runs.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using RenriRio.Core.Analysis;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

public static class QsWorkbookLayout
{
    static readonly XNamespace S = QsWorkbookPackage.S;
    /// <summary>
    /// Worksheet child elements whose content must match the reference template exactly; Finalize
    /// throws when any of them differs.
    /// </summary>
    static readonly string[] Protected = ["cols", "pageSetup", "pageMargins", "printOptions", "headerFooter", "colBreaks"];
    /// <summary>
    /// Each Lazy loads its template only on first use and then keeps the parsed shells for later
    /// exports.
    /// </summary>
    static readonly Lazy<Dictionary<string, XElement>> EnglishLayouts = new(() => ReferenceLayouts("IndustrialQs.en.xlsx", false));
    static readonly Lazy<Dictionary<string, XElement>> ArabicLayouts = new(() => ReferenceLayouts("IndustrialQs.ar.xlsx", false));
    static readonly Lazy<Dictionary<string, XElement>> AnalysisLayouts = new(() => ReferenceLayouts("DynamicAnalysisReference.xlsx", true));

    /// <summary>
    /// Returns a map from sheet name to a bare worksheet element holding only sheetPr and the
    /// Protected children from that template sheet. When analysis is true, the shells are also
    /// adjusted by DynamicAnalysisStyleReference, so the comparisons in Finalize run against the
    /// adjusted form.
    /// </summary>
    static Dictionary<string, XElement> ReferenceLayouts(string name, bool analysis)
    {
        using var t = QsWorkbookPackage.OpenResource(name);
        using var zip = new ZipArchive(t, ZipArchiveMode.Read);

        ZipArchiveEntry E(string path) =>
            zip.GetEntry(path) ?? throw new InvalidDataException("Missing template part " + path);

        XDocument X(string path)
        {
            using var c = E(path).Open();
            return XDocument.Load(c);
        }

        // Maps relationship ids to targets so each sheet entry in workbook.xml can be resolved to
        // its part path.
        var rids = X("xl/_rels/workbook.xml.rels").Root!.Elements().ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!);
        var layouts = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var e in X("xl/workbook.xml").Root!.Element(S + "sheets")!.Elements())
        {
            var target = rids[(string)e.Attribute(QsWorkbookPackage.R + "id")!];
            // Resolves the target relative to xl/workbook.xml using a throwaway base URI, then
            // strips the leading slash and unescapes it to get the zip entry name. For example,
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
            var part = Uri.UnescapeDataString(new Uri(new Uri("https://template.invalid/xl/workbook.xml"), target).AbsolutePath.TrimStart('/'));
            using var sheet = E(part).Open();
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
            using var r = XmlReader.Create(sheet, settings);
            var shell = new XElement(S + "worksheet");
            r.MoveToContent();
            // Streams the sheet instead of loading it whole, copying only direct children of the
            // root (depth 1). ReadFrom and Skip both move past the element, while Read steps
            // through every other node.
            if (r.Read()) while (!r.EOF)
            {
                if (r.NodeType != XmlNodeType.Element || r.Depth != 1)
                    r.Read();
                else if (r.NamespaceURI == S.NamespaceName && (r.LocalName == "sheetPr" || Protected.Contains(r.LocalName)))
                    shell.Add(XNode.ReadFrom(r));
                else r.Skip();
            }
            if (analysis)
            {
                DynamicAnalysisStyleReference.EnsurePrintLayout(shell);
                DynamicAnalysisStyleReference.HideMechanicalComponentType(shell);
            }
            layouts.Add((string)e.Attribute("name")!, shell);
        }
        return layouts;
    }

    /// <summary>
    /// Splits text into pieces whose wrapped height fits 300 points across the combined width of
    /// columns 2 to 5, with at most 8000 characters per piece. Empty text, or text that already
    /// fits, comes back as a single piece.
    /// </summary>
    public static IReadOnlyList<string> DescriptionParts(QsWorkbookPackage book, string name, string text, bool arabic)
    {
        if (text.Length == 0) return [text];
        var targetRoot = book.Xml(book.Sheets.Single(s => s.Item1 == name).Item2).Root!;
        double width = 0;
        // Converts each column's character width to pixels with floor(width * 7 + 5), using 8.43
        // when no width is set. For example, width 10 gives 75 pixels.
        foreach (var column in targetRoot.Element(S + "cols")!.Elements())
            for (var i = (int)column.Attribute("min")!; i <= (int)column.Attribute("max")!; i++)
                if (i is >= 2 and <= 5) width += Math.Floor(((double?)column.Attribute("width") ?? 8.43) * 7d + 5);
        using var measure = new QsTextMetrics();
        var parts = new List<string>();
        int start = 0;
        // Height is converted to points with 0.75 and given 12 points of padding; the wrap width
        // loses 20 pixels but is never below 60.
        if (text.Length <= 8000 && measure.Height(text, "Calibri", 11, false, Math.Max(60, width - 20), true, arabic) * .75 + 12 <= 300)
            return [text];
        while (start < text.Length)
        {
            // Binary search for the longest prefix from start that still fits. It rounds up so
            // that low always advances, and low never drops below 1, so every pass consumes at
            // least one character.
            int low = 1, high = Math.Min(8000, text.Length - start);
            while (low < high)
            {
                int next = (low + high + 1) / 2;
                if (measure.Height(text[start..(start + next)], "Calibri", 11, false, Math.Max(60, width - 20), true, arabic) * .75 + 12 <= 300) low = next;
                else high = next - 1;
            }
            int best = low;
            if (start + best < text.Length)
            {
                // Searches backwards over the candidate chunk for a space, newline or tab. A break
                // there is used only if it lies in the second half of the chunk. With start 0 and
                // best 100, a space at 70 gives best 71, which keeps the space in the first piece;
                // a space at 30 leaves best at 100.
                int boundary = text.LastIndexOfAny([' ', '\n', '\t'], start + best - 1, best);
                if (boundary >= start + best / 2) best = boundary - start + 1;
                // Prevents a split between the two halves of a surrogate pair.
                if (best > 1 && char.IsHighSurrogate(text[start + best - 1])) best--;
            }
            parts.Add(text[start..(start + best)]);
            start += best;
        }
        return parts;
    }

    /// <summary>
    /// Rewrites every sheet in place. blocks gives each sheet's row ranges for page breaking, and
    /// keepTogether gives larger ranges to keep on one page where they fit. referenceSheets and
    /// analysisTemplates choose which template layout each sheet is compared with. A non-null
    /// referenceSheets also turns on fit-to-width scaling.
    /// </summary>
    public static void Finalize(QsWorkbookPackage book, Dictionary<string, List<(int, int)>> blocks, bool arabic, CancellationToken token,
        IReadOnlyDictionary<string, string>? referenceSheets = null, IReadOnlyDictionary<string, List<(int Start, int End)>>? keepTogether = null, bool compactDrawingQs = false,
        IReadOnlyDictionary<string, string>? analysisTemplates = null)
    {
        var references = arabic ? ArabicLayouts : EnglishLayouts;
        var styles = book.Xml("xl/styles.xml").Root!;
        var cellXfs = styles.Element(S + "cellXfs")!;
        // Snapshot of cellXfs. New styles are appended both here and to the XML, so a style index
        // always equals the list position.
        var existing = cellXfs.Elements().ToList();
        var fonts = styles.Element(S + "fonts")!.Elements().ToArray();
        var formats = styles.Element(S + "numFmts")!.Elements()
            .ToDictionary(e => (int)e.Attribute("numFmtId")!, e => (string)e.Attribute("formatCode")!);
        // Caches derived style indices by source style, text-versus-number, and Arabic right
        // alignment, so each combination adds only one new cellXfs entry.
        var arabicRotations = new Dictionary<(int Style, bool Quantity, bool ShortText), int>();
        using var metrics = new QsTextMetrics();
        foreach (var (name, part) in book.Sheets)
        {
            token.ThrowIfCancellationRequested();
            var sheet = book.Xml(part).Root!;
            var data = sheet.Element(S + "sheetData")!;
            // The _QSMap sheet has no layout template; its cells are only put back into column
            // order.
            if (name == "_QSMap") { SortCells(data); continue; }
            var analysisTemplate = analysisTemplates?.GetValueOrDefault(name) ?? name;
            bool analysisSheet = analysisTemplate.EndsWith(" Item Analysis", StringComparison.Ordinal);
            var layouts = analysisSheet ? AnalysisLayouts : references;
            var reference = referenceSheets?.GetValueOrDefault(name) ?? analysisTemplate;
            var layout = layouts.Value[reference];
            // For compact drawing breakdown sheets, column widths may differ from the template,
            // and the template column breaks are dropped.
            bool nativeDrawingBreakdown = compactDrawingQs && referenceSheets is not null && reference.Contains("breakdown", StringComparison.Ordinal);
            foreach (var protectedPart in Protected)
                if (!nativeDrawingBreakdown || protectedPart != "cols")
                    if (!XNode.DeepEquals(sheet.Element(S + protectedPart), layout.Element(S + protectedPart)))
                        throw new InvalidDataException(name + ": protected " + protectedPart + " changed.");
            if (nativeDrawingBreakdown) sheet.Element(S + "colBreaks")?.Remove();
            var rows = data.Elements().ToDictionary(QsWorkbookPackage.RowNumber);
            var widths = new Dictionary<int, double>();
            foreach (var column in sheet.Element(S + "cols")?.Elements() ?? [])
            {
                double wch = (double?)column.Attribute("width") ?? 8.43;
                if (wch <= 0) throw new InvalidDataException(name + ": invalid column width.");
                for (int i = (int)column.Attribute("min")!; i <= (int)column.Attribute("max")!; i++)
                    widths[i] = Math.Floor(wch * 7 + 5);
            }
            // Keys each merge by its top-left cell address, so a cell can look up the full
            // rectangle it spans.
            var merges = (sheet.Element(S + "mergeCells")?.Elements() ?? []).Select(e => ((string)e.Attribute("ref")!).Split(':'))
                .Select(a => (QsFormula.ParseAddress(a[0]), QsFormula.ParseAddress(a[^1]))).ToArray()
                .ToDictionary(m => QsFormula.ColumnName(m.Item1.Item1) + m.Item1.Item2, m => m);
            // Missing heights default to 20 points. Outside analysis sheets every row is at least
            // 18 points.
            var heights = rows.ToDictionary(p => p.Key, p => analysisSheet ? (double?)p.Value.Attribute("ht") ?? 20 : Math.Max(18, (double?)p.Value.Attribute("ht") ?? 20));
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                var element = row.Value;
                foreach (var cell in element.Elements(S + "c"))
                {
                    string reference2 = (string)cell.Attribute("r")!;
                    var address = QsFormula.ParseAddress(reference2);
                    int source = (int?)cell.Attribute("s") ?? 0;
                    string text = book.Text(cell);
                    if (text.Length == 0) continue;
                    if (text.Length > 32767) throw new InvalidDataException(name + "!" + reference2 + ": cell exceeds Excel's text limit.");
                    var template = existing[source];
                    int numbering = (int?)template.Attribute("numFmtId") ?? 0;
                    string cellType = (string?)cell.Attribute("t") ?? "";
                    bool shortText = cellType is "s" or "inlineStr";
                    string display = text;
                    // Text not stored as a shared or inline string that parses as a decimal is
                    // measured in its formatted display form. Built-in format ids missing from
                    // numFmts fall back to the codes listed here.
                    if (!shortText && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    {
                        string format = formats.GetValueOrDefault(numbering, numbering is 10 ? "0.00%" : numbering is 9 ? "0%" : numbering is 4 ? "#,##0.00" : "0.00");
                        display = Format(number, format);
                        // A format with a quoted literal makes the value wrap like text.
                        if (format.Contains('"')) shortText = true;
                    }
                    var key = (source, shortText, arabic && shortText);
                    if (!arabicRotations.TryGetValue(key, out int replacement))
                    {
                        var updated = new XElement(template);
                        var alignment = updated.Element(S + "alignment");
                        if (alignment is null) updated.Add(alignment = new XElement(S + "alignment"));
                        alignment.SetAttributeValue("vertical", "center");
                        alignment.SetAttributeValue("wrapText", shortText ? "1" : "0");
                        if (arabic && shortText && (string?)alignment.Attribute("horizontal") is null or "left") alignment.SetAttributeValue("horizontal", "right");
                        updated.SetAttributeValue("applyAlignment", "1");
                        replacement = existing.Count;
                        existing.Add(updated);
                        cellXfs.Add(updated);
                        arabicRotations[key] = replacement;
                    }
                    // Analysis sheets keep their original style unless the export is Arabic; the
                    // derived style is still created and cached.
                    if (!analysisSheet || arabic) cell.SetAttributeValue("s", replacement);
                    var span = merges.TryGetValue(reference2, out var mergedSpan) ? mergedSpan : (address, address);
                    // The usable width is the sum of the spanned columns' pixel widths minus 10.
                    // Columns with no width count as 64.
                    double available = -10;
                    for (int column = span.Item1.Item1; column <= span.Item2.Item1; column++) available += widths.GetValueOrDefault(column, 64);
                    var font = fonts[(int?)template.Attribute("fontId") ?? 0];
                    double size = (double?)font.Element(S + "sz")?.Attribute("val") ?? 11;
                    string faceName = (string?)font.Element(S + "name")?.Attribute("val") ?? "Calibri";
                    double required = metrics.Height(display, faceName, size, font.Element(S + "b") is not null, available, shortText, arabic) * .75 + 7;
                    // Numbers are not wrapped, so their single-line width must fit within 2 pixels
                    // of the available width or the export fails.
                    if (!shortText && metrics.Width(display, faceName, size, font.Element(S + "b") is not null) > available + 2)
                        throw new InvalidDataException(name + "!" + reference2 + ": number is wider than its protected column (" + display + ").");
                    double current = 0;
                    for (int r = span.Item1.Item2; r <= span.Item2.Item2; r++) current += heights.GetValueOrDefault(r, 20);
                    // Any shortfall is added to the last row of the span, rounded up to 3 points.
                    // For example, a need of 50 against 40 available adds 12, giving 52.
                    if (required > current) heights[span.Item2.Item2] = heights.GetValueOrDefault(span.Item2.Item2, 20) + Math.Ceiling((required - current) / 3) * 3;
                }
            }
            foreach (var height in heights)
            {
                // 409.5 points is Excel's maximum row height, so taller rows must be split, for
                // example with DescriptionParts, before this runs.
                if (height.Value > 409.5) throw new InvalidDataException(name + " row " + height.Key + ": description needs a continuation row before export.");

                if (rows.TryGetValue(height.Key, out var row))
                { row.SetAttributeValue("ht", analysisSheet ? height.Value : Math.Ceiling(height.Value / 3) * 3); row.SetAttributeValue("customHeight", "1"); }
            }
            SortCells(data);
            cellXfs.SetAttributeValue("count", existing.Count);
            sheet.Element(S + "rowBreaks")?.Remove();
            var rowBreaks = new List<int>();
            var margins = sheet.Element(S + "pageMargins");
            var pageSetup = sheet.Element(S + "pageSetup");
            // The template scale, converted to a fraction, is later used to turn the printed page
            // height into sheet points.
            double scale = ((double?)pageSetup?.Attribute("scale") ?? 100) / 100;
            if (referenceSheets is not null)
            {
                // The column count depends on the reference kind. The scale becomes the smaller of
                // 1 and the ratio of printable width (page points less margin inches times 72) to
                // the total width of those columns in points.
                int columns = nativeDrawingBreakdown ? 11 : reference.Contains("breakdown", StringComparison.Ordinal) ? reference.StartsWith("Mechanical", StringComparison.Ordinal) ? 34 : 35 : 2;
                int pageWidth = (string?)pageSetup?.Attribute("orientation") == "landscape" ? 842 : 595;
                double requested = 1d,
                       minimum = (pageWidth - 72 * ((double?)margins?.Attribute("left") ?? .7) - 72 * ((double?)margins?.Attribute("right") ?? .7))
                           / (Enumerable.Range(1, columns).Sum(c => widths.GetValueOrDefault(c, 64)) * .75);
                scale = Math.Min(requested, minimum);
            }
            // Page height is 842 points in portrait or 595 in landscape, less the top and bottom
            // margins. It is divided by the scale, because a scaled-down page holds more sheet
            // points.
            double pageHeight = (((string?)pageSetup?.Attribute("orientation") == "landscape" ? 595 : 842) - 72 * ((double?)margins?.Attribute("top") ?? .75d) - 72 * ((double?)margins?.Attribute("bottom") ?? .75d)) / scale;
            double header = heights.Where(p => p.Key <= 5).Sum(p => p.Value);
            // Breakdown sheets repeat rows 1 to 5 on every page, so each new page starts already
            // filled by the header height.
            double repeat = reference.Contains("breakdown", StringComparison.Ordinal) ? header : 0;
            double used = header, minimumUsed = repeat;
            var family = (blocks.GetValueOrDefault(name) ?? []).ToList();
            // A keep-together range that fits on one page, even with the repeated header, replaces
            // every block it fully contains.
            foreach (var (start, end) in (keepTogether?.GetValueOrDefault(name) ?? []))
                if (Enumerable.Range(start, end - start + 1).Sum(r => heights.GetValueOrDefault(r, 20)) + minimumUsed <= pageHeight)
                {
                    family.RemoveAll(b => b.Item1 >= start && b.Item2 <= end);
                    family.Add((start, end));
                }
            foreach (var (start, end) in family.OrderBy(b => b.Item1))
            {
                double length = Enumerable.Range(start, end - start + 1).Sum(r => heights.GetValueOrDefault(r, 20));
                // Breaks before a block that would overflow the page, unless the page holds
                // nothing beyond the repeated header. For example, with a page height of 700, 650
                // used and a 100-point block, a break goes above the block and used resets.
                if (used + length > pageHeight && used > minimumUsed) { rowBreaks.Add(start - 1); used = minimumUsed; }
                // A block taller than a page cannot be placed, so the export fails, except on
                // analysis sheets.
                if (length + minimumUsed > pageHeight && !analysisSheet) throw new InvalidDataException(name + ": block is taller than a printed page; a continuation header is required.");
                used += length;
            }
            if (rowBreaks.Count > 0)
            {
                var breaks = new XElement(S + "rowBreaks", new XAttribute("count", rowBreaks.Count), new XAttribute("manualBreakCount", rowBreaks.Count),
                    rowBreaks.Select(n => new XElement(S + "brk", new XAttribute("id", n), new XAttribute("max", 16383), new XAttribute("man", 1))));
                var vertical = sheet.Element(S + "colBreaks");
                // rowBreaks is placed before colBreaks when that element exists, keeping the
                // element order expected by the worksheet schema.
                if (vertical is not null) vertical.AddBeforeSelf(breaks); else sheet.Add(breaks);
            }
            int lastRow = rows.Keys.Max();
            string lastColumn = nativeDrawingBreakdown ? "K" : reference.Contains("breakdown", StringComparison.Ordinal) ? reference.StartsWith("Mechanical", StringComparison.Ordinal) ? "AH" : "AI" : analysisSheet ? "H" : "B";
            sheet.Element(S + "dimension")?.SetAttributeValue("ref", $"A1:{lastColumn}{lastRow}");
            // The defined name's localSheetId is the sheet's zero-based position in book.Sheets.
            int sheetIndex = Array.FindIndex(book.Sheets.ToArray(), s => s.Item1 == name);
            var names = book.Xml("xl/workbook.xml").Root!.Element(S + "definedNames");
            var printArea = names?.Elements().FirstOrDefault(e => (string?)e.Attribute("name") == "_xlnm.Print_Area" && (int?)e.Attribute("localSheetId") == sheetIndex);
            // Updates this sheet's existing print area, or adds one, covering A1 to the last row
            // and the last column used by the layout kind.
            if (printArea is not null) printArea.Value = $"'{name}'!$A$1:${lastColumn}${lastRow}";
            else book.Xml("xl/workbook.xml").Root!.Element(S + "definedNames")!.Add(new XElement(S + "definedName", new XAttribute("name", "_xlnm.Print_Area"), new XAttribute("localSheetId", sheetIndex), $"'{name}'!$A$1:${lastColumn}${lastRow}"));
            if (reference.Contains("breakdown", StringComparison.Ordinal))
            {
                var definedNames = book.Xml("xl/workbook.xml").Root!.Element(S + "definedNames")!;
                // Adds rows 1 to 5 as repeated print titles unless the sheet already has them.
                if (!definedNames.Elements().Any(e => (string?)e.Attribute("name") == "_xlnm.Print_Titles" && (int?)e.Attribute("localSheetId") == sheetIndex))
                    definedNames.Add(new XElement(S + "definedName", new XAttribute("name", "_xlnm.Print_Titles"), new XAttribute("localSheetId", sheetIndex), "'" + name + "'!$1:$5"));
            }
            if (referenceSheets is not null)
            {
                // Fits all columns onto one page width and lets the page count follow the length.
                pageSetup?.SetAttributeValue("fitToWidth", 1);
                pageSetup?.SetAttributeValue("fitToHeight", 0);
                var properties = sheet.Element(S + "sheetPr");
                if (properties is null) sheet.AddFirst(properties = new XElement(S + "sheetPr"));
                var fitToPage = properties.Element(S + "pageSetUpPr");
                if (fitToPage is null) properties.Add(fitToPage = new XElement(S + "pageSetUpPr"));
                fitToPage.SetAttributeValue("fitToPage", nativeDrawingBreakdown ? 0 : 1);
                // Compact drawing sheets turn off fit-to-page and print at the calculated scale as
                // a whole percent, floored and at least 10.
                if (nativeDrawingBreakdown) pageSetup?.SetAttributeValue("scale", Math.Max(10, (int)Math.Floor(scale * 100)));
            }
        }
    }

    /// <summary>
    /// Puts the cells of each row into ascending column order. Rows already in order, including
    /// repeated columns, are left as they are.
    /// </summary>
    static void SortCells(XElement data)
    {
        foreach (var row in data.Elements())
        {
            int position = 0;
            foreach (var cell in row.Elements(S + "c"))
            {
                int number = QsFormula.ParseAddress((string)cell.Attribute("r")!).Item1;
                if (number >= position) { position = number; continue; }
                // On the first out-of-order cell, the whole row is removed and re-added in sorted
                // order. The loop then stops, because the sequence it was walking has changed.
                var ordered = row.Elements(S + "c").OrderBy(c => QsFormula.ParseAddress((string)c.Attribute("r")!).Item1).ToArray();
                foreach (var child in ordered) child.Remove();
                row.Add(ordered);
                break;
            }
        }
    }

    /// <summary>
    /// Produces the text that measurement uses, not a full number-format renderer. Quoted literals
    /// surround the value written with up to four decimals: every literal but the last goes before
    /// it and the last goes after. For example, "Qty" 0 "m" with 12.5 gives "Qty 12.5 m".
    /// </summary>
    static string Format(decimal value, string format)
    {
        var literal = Regex.Matches(format, "\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToArray();
        if (literal.Length > 0) return string.Join(" ", literal.Take(literal.Length - 1)) + " " + value.ToString("0.####", CultureInfo.InvariantCulture) + " " + literal[^1];
        // Without literals, any format containing % is rendered as 0.00%, and all other formats as
        // #,##0.00.
        return value.ToString(format.Contains('%') ? "0.00%" : "#,##0.00", CultureInfo.InvariantCulture);
    }
}
