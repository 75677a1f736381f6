using System.Globalization;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

/// <summary>
/// Gives the QS workbook the look of the dynamic-analysis reference workbook. Each analysis sheet of
/// the reference holds its heading band in rows 1–5 and then one sample item block: the family row,
/// the scope row, the column header row, a component row and the total row (the first row below the
/// component whose column A reads as a total). Rows copied from it carry the reference styles, which
/// are imported into the target workbook's stylesheet once each.
/// </summary>
internal sealed class DynamicAnalysisStyleReference
{
    static readonly XNamespace S = QsWorkbookPackage.S;
    static readonly string[] WorksheetOrder =
    [
        "sheetPr", "dimension", "sheetViews", "sheetFormatPr", "cols", "sheetData", "sheetCalcPr", "sheetProtection", "protectedRanges",
        "scenarios", "autoFilter", "sortState", "dataConsolidate", "customSheetViews", "mergeCells", "phoneticPr", "conditionalFormatting",
        "dataValidations", "hyperlinks", "printOptions", "pageMargins", "pageSetup", "headerFooter", "rowBreaks", "colBreaks",
        "customProperties", "cellWatches", "ignoredErrors", "smartTags", "drawing", "legacyDrawing", "legacyDrawingHF", "drawingHF",
        "picture", "oleObjects", "controls", "webPublishItems", "tableParts", "extLst",
    ];
    static readonly string[] LayoutParts = ["sheetFormatPr", "cols", "printOptions", "pageMargins", "pageSetup", "headerFooter"];
    const int HeadingRowCount = 5;

    readonly QsWorkbookPackage reference;
    readonly QsWorkbookPackage book;
    readonly Dictionary<int, int> styles = [];
    readonly Dictionary<(string Collection, int Index), int> parts = [];

    public DynamicAnalysisStyleReference(QsWorkbookPackage reference, QsWorkbookPackage book)
    {
        this.reference = reference;
        this.book = book;
    }

    XElement ReferenceSheet(string name) =>
        reference.Xml(reference.Sheets.FirstOrDefault(s => s.Name == name).XmlPath
            ?? throw new InvalidDataException("The analysis style reference has no sheet " + name + ".")).Root!;

    XElement BookSheet(string name) => book.Xml(book.Sheets.Single(s => s.Name == name).XmlPath).Root!;

    /// <summary>The reference row number of a block row kind.</summary>
    int PrototypeRow(string sheet, string kind)
    {
        var rows = ReferenceSheet(sheet).Element(S + "sheetData")!.Elements(S + "row").Where(r => QsWorkbookPackage.RowNumber(r) > HeadingRowCount).ToArray();
        if (rows.Length == 0) throw new InvalidDataException("The analysis style reference has no sample block on " + sheet + ".");
        int family = QsWorkbookPackage.RowNumber(rows[0]);
        return kind switch
        {
            "family" => family,
            "scope" => family + 1,
            "header" => family + 2,
            "component" => family + 3,
            "total" => rows.Where(r => QsWorkbookPackage.RowNumber(r) > family + 3)
                .FirstOrDefault(r => r.Elements(S + "c").FirstOrDefault(c => QsWorkbookPackage.Column((string)c.Attribute("r")!) == "A") is { } a
                    && reference.Text(a) is var text && (text.Contains("TOTAL", StringComparison.OrdinalIgnoreCase) || text.Contains("إجمالي", StringComparison.Ordinal)))
                is { } total ? QsWorkbookPackage.RowNumber(total) : family + 4,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown analysis row kind."),
        };
    }

    /// <summary>An empty copy of the reference row of this kind, renumbered to <paramref name="row"/>, in the target's styles.</summary>
    public XElement Row(string sheet, string kind, int row)
    {
        int source = PrototypeRow(sheet, kind);
        var prototype = ReferenceSheet(sheet).Element(S + "sheetData")!.Elements(S + "row").FirstOrDefault(r => QsWorkbookPackage.RowNumber(r) == source);
        return Copy(prototype ?? new XElement(S + "row"), row, clear: true);
    }

    XElement Copy(XElement prototype, int row, bool clear)
    {
        var copy = new XElement(prototype);
        copy.SetAttributeValue("r", row);
        copy.Attribute("spans")?.Remove();
        if ((int?)copy.Attribute("s") is { } rowStyle) copy.SetAttributeValue("s", Style(rowStyle));
        foreach (var cell in copy.Elements(S + "c"))
        {
            cell.SetAttributeValue("r", QsWorkbookPackage.Column((string)cell.Attribute("r")!) + row.ToString(CultureInfo.InvariantCulture));
            if ((int?)cell.Attribute("s") is { } style) cell.SetAttributeValue("s", Style(style));
            if (clear) { cell.Elements().Remove(); cell.Attribute("t")?.Remove(); }
            else if ((string?)cell.Attribute("t") is "s") QsWorkbookPackage.SetText(cell, reference.Text(cell));
        }
        return copy;
    }

    /// <summary>Repeats the merges of the reference row of this kind on <paramref name="row"/> of the target sheet.</summary>
    public void CopyMerges(string sheet, string kind, int row, XElement destination)
    {
        int source = PrototypeRow(sheet, kind);
        foreach (var merge in ReferenceSheet(sheet).Element(S + "mergeCells")?.Elements(S + "mergeCell") ?? [])
        {
            string[] ends = ((string)merge.Attribute("ref")!).Split(':');
            if (ends.All(end => QsWorkbookPackage.AddressRow(end) == source))
                QsTemplateBlocks.Merge(destination, string.Join(":", ends.Select(end => QsWorkbookPackage.Column(end) + row.ToString(CultureInfo.InvariantCulture))));
        }
    }

    /// <summary>The reference heading band (rows 1–5) with its text, in the target's styles.</summary>
    public IEnumerable<XElement> HeadingRows(string sheet) =>
        ReferenceSheet(sheet).Element(S + "sheetData")!.Elements(S + "row")
            .Where(r => QsWorkbookPackage.RowNumber(r) <= HeadingRowCount)
            .Select(r => Copy(r, QsWorkbookPackage.RowNumber(r), clear: false)).ToArray();

    /// <summary>Gives the target sheet the reference column widths, page setup, margins and header/footer.</summary>
    public void CopySheetLayout(string sheet)
    {
        var source = ReferenceSheet(sheet);
        var target = BookSheet(sheet);
        foreach (string part in LayoutParts)
        {
            if (source.Element(S + part) is not { } element) continue;
            var copy = new XElement(element);
            copy.Attribute(QsWorkbookPackage.R + "id")?.Remove();
            foreach (var column in copy.Elements(S + "col"))
                if ((int?)column.Attribute("style") is { } style) column.SetAttributeValue("style", Style(style));
            Put(target, copy);
        }
    }

    /// <summary>Replaces or inserts a worksheet child at its schema position.</summary>
    static void Put(XElement sheet, XElement element)
    {
        if (sheet.Element(element.Name) is { } existing) { existing.ReplaceWith(element); return; }
        int position = Array.IndexOf(WorksheetOrder, element.Name.LocalName);
        var next = sheet.Elements().FirstOrDefault(e => Array.IndexOf(WorksheetOrder, e.Name.LocalName) > position);
        if (next is null) sheet.Add(element); else next.AddBeforeSelf(element);
    }

    /// <summary>
    /// A copy of the reference driver-input style (column H of the component row) whose number format
    /// shows the driver's label before the value and its unit after it, e.g. "Length: 12.5 m".
    /// </summary>
    public int LabeledDriverStyle(string sheet, string label, string unit)
    {
        int source = PrototypeRow(sheet, "component");
        var cell = ReferenceSheet(sheet).Element(S + "sheetData")!.Elements(S + "row")
            .FirstOrDefault(r => QsWorkbookPackage.RowNumber(r) == source)?.Elements(S + "c")
            .FirstOrDefault(c => QsWorkbookPackage.Column((string)c.Attribute("r")!) == "H");
        var cellXfs = Styles(book).Element(S + "cellXfs")!;
        var xf = new XElement(cellXfs.Elements().ElementAt(Style((int?)cell?.Attribute("s") ?? 0)));
        static string Literal(string text) => text.Replace("\"", "", StringComparison.Ordinal);
        string code = (label.Length > 0 ? "\"" + Literal(label) + ": \"" : "") + "#,##0.###" + (unit.Length > 0 ? "\" " + Literal(unit) + "\"" : "");
        xf.SetAttributeValue("numFmtId", NumberFormat(code));
        xf.SetAttributeValue("applyNumberFormat", 1);
        cellXfs.Add(xf);
        cellXfs.SetAttributeValue("count", cellXfs.Elements().Count());
        return cellXfs.Elements().Count() - 1;
    }

    /// <summary>Drops custom number formats that no cell format, cell style or differential format uses any more.</summary>
    public void CompactUnusedNumberFormats()
    {
        var root = Styles(book);
        if (root.Element(S + "numFmts") is not { } formats) return;
        var used = root.Descendants().Where(e => e.Name.LocalName is "xf").Attributes("numFmtId")
            .Concat(root.Element(S + "dxfs")?.Descendants(S + "numFmt").Attributes("numFmtId") ?? [])
            .Select(a => (int)a).ToHashSet();
        formats.Elements(S + "numFmt").Where(f => !used.Contains((int)f.Attribute("numFmtId")!)).Remove();
        formats.SetAttributeValue("count", formats.Elements().Count());
    }

    /// <summary>Analysis pages print one page wide and as many pages tall as the analyses need.</summary>
    public static void EnsurePrintLayout(XElement sheet)
    {
        var properties = sheet.Element(S + "sheetPr");
        if (properties is null) sheet.AddFirst(properties = new XElement(S + "sheetPr"));
        var fit = properties.Element(S + "pageSetUpPr");
        if (fit is null) properties.Add(fit = new XElement(S + "pageSetUpPr"));
        fit.SetAttributeValue("fitToPage", 1);
        var setup = sheet.Element(S + "pageSetup");
        if (setup is null) Put(sheet, setup = new XElement(S + "pageSetup"));
        setup.SetAttributeValue("fitToWidth", 1);
        setup.SetAttributeValue("fitToHeight", 0);
    }

    /// <summary>Hides column B (the component type), splitting any column range that covers it, as the analysis writer does.</summary>
    public static void HideMechanicalComponentType(XElement sheet)
    {
        var cols = sheet.Element(S + "cols");
        if (cols is null) Put(sheet, cols = new XElement(S + "cols"));
        var covering = cols.Elements(S + "col").Where(c => (int)c.Attribute("min")! <= 2 && (int)c.Attribute("max")! >= 2).ToArray();
        if (covering.Length == 0)
        {
            var column = new XElement(S + "col", new XAttribute("min", 2), new XAttribute("max", 2), new XAttribute("width", 0), new XAttribute("hidden", 1), new XAttribute("customWidth", 1));
            var after = cols.Elements(S + "col").FirstOrDefault(c => (int)c.Attribute("min")! > 2);
            if (after is null) cols.Add(column); else after.AddBeforeSelf(column);
        }
        foreach (var a in covering)
        {
            int min = (int)a.Attribute("min")!, max = (int)a.Attribute("max")!;
            if (min < 2) { var before = new XElement(a); before.SetAttributeValue("max", 1); a.AddBeforeSelf(before); }
            if (max > 2) { var after = new XElement(a); after.SetAttributeValue("min", 3); a.AddAfterSelf(after); }
            a.SetAttributeValue("min", 2); a.SetAttributeValue("max", 2);
            a.SetAttributeValue("hidden", 1);
        }
    }

    static XElement Styles(QsWorkbookPackage package) => package.Xml("xl/styles.xml").Root!;

    /// <summary>The target index of a reference cell format, importing it with its font, fill, border and number format.</summary>
    int Style(int referenceIndex)
    {
        if (styles.TryGetValue(referenceIndex, out int index)) return index;
        var xf = new XElement(Styles(reference).Element(S + "cellXfs")!.Elements().ElementAt(referenceIndex));
        foreach (var (attribute, collection) in new[] { ("fontId", "fonts"), ("fillId", "fills"), ("borderId", "borders") })
            if ((int?)xf.Attribute(attribute) is { } part) xf.SetAttributeValue(attribute, Part(collection, part));
        if ((int?)xf.Attribute("numFmtId") is >= 164 and var format)
            xf.SetAttributeValue("numFmtId", NumberFormat((string)Styles(reference).Element(S + "numFmts")!.Elements()
                .Single(f => (int)f.Attribute("numFmtId")! == format).Attribute("formatCode")!));
        xf.SetAttributeValue("xfId", 0);
        var cellXfs = Styles(book).Element(S + "cellXfs")!;
        cellXfs.Add(xf);
        cellXfs.SetAttributeValue("count", cellXfs.Elements().Count());
        return styles[referenceIndex] = cellXfs.Elements().Count() - 1;
    }

    int Part(string collection, int referenceIndex)
    {
        if (parts.TryGetValue((collection, referenceIndex), out int index)) return index;
        var target = Styles(book).Element(S + collection)!;
        target.Add(new XElement(Styles(reference).Element(S + collection)!.Elements().ElementAt(referenceIndex)));
        target.SetAttributeValue("count", target.Elements().Count());
        return parts[(collection, referenceIndex)] = target.Elements().Count() - 1;
    }

    /// <summary>The target id of a number format code, adding it after the highest custom id when the target lacks it.</summary>
    int NumberFormat(string code)
    {
        var root = Styles(book);
        var formats = root.Element(S + "numFmts");
        if (formats is null) root.AddFirst(formats = new XElement(S + "numFmts"));
        if (formats.Elements(S + "numFmt").FirstOrDefault(f => (string?)f.Attribute("formatCode") == code) is { } existing)
            return (int)existing.Attribute("numFmtId")!;
        int id = Math.Max(164, formats.Elements(S + "numFmt").Select(f => (int)f.Attribute("numFmtId")! + 1).DefaultIfEmpty(164).Max());
        formats.Add(new XElement(S + "numFmt", new XAttribute("numFmtId", id), new XAttribute("formatCode", code)));
        formats.SetAttributeValue("count", formats.Elements().Count());
        return id;
    }
}
