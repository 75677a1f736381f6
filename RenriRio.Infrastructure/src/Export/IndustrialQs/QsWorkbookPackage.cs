using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export.IndustrialQs;

/// <summary>
/// An xlsx package held in memory. Parts are read once; an XML part is parsed on first use and
/// written back from its edited document on Save, every other part is copied byte for byte.
/// Cell text written here is stored inline, so no shared-string table has to be rebuilt.
/// </summary>
public sealed class QsWorkbookPackage : IDisposable
{
    public static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    public static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    const string WorkbookPart = "xl/workbook.xml", WorkbookRels = "xl/_rels/workbook.xml.rels";
    readonly List<string> order = [];
    readonly Dictionary<string, byte[]> raw = new(StringComparer.Ordinal);
    readonly Dictionary<string, XDocument> xml = new(StringComparer.Ordinal);
    string[]? sharedStrings;
    string? mapPart;

    QsWorkbookPackage() { }

    public static QsWorkbookPackage Create() => new();

    public static QsWorkbookPackage Open(string path)
    {
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    public static QsWorkbookPackage Resource(string name)
    {
        using var stream = OpenResource(name);
        return Load(stream);
    }

    /// <summary>Opens a workbook embedded in this assembly, matched by its file name.</summary>
    public static Stream OpenResource(string name)
    {
        var assembly = typeof(QsWorkbookPackage).Assembly;
        string? resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n == name || n.EndsWith("." + name, StringComparison.Ordinal));
        return (resource is null ? null : assembly.GetManifestResourceStream(resource))
            ?? throw new FileNotFoundException("The workbook template " + name + " is not installed with this build.", name);
    }

    /// <summary>Reads only the workbook part to list the sheet names in tab order.</summary>
    public static IReadOnlyList<string> ReadSheetNames(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        using var stream = (zip.GetEntry(WorkbookPart) ?? throw new InvalidDataException("The workbook part is missing: " + path)).Open();
        return XDocument.Load(stream).Root!.Element(S + "sheets")?.Elements(S + "sheet")
            .Select(s => (string)s.Attribute("name")!).ToArray() ?? [];
    }

    static QsWorkbookPackage Load(Stream stream)
    {
        var package = new QsWorkbookPackage();
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
        {
            using var source = entry.Open();
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);
            package.raw[entry.FullName] = buffer.ToArray();
            package.order.Add(entry.FullName);
        }
        return package;
    }

    public IReadOnlyList<(string Name, string XmlPath)> Sheets
    {
        get
        {
            var targets = Xml(WorkbookRels).Root!.Elements(P + "Relationship")
                .ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!);
            return Xml(WorkbookPart).Root!.Element(S + "sheets")!.Elements(S + "sheet")
                .Select(s => ((string)s.Attribute("name")!, Resolve(targets[(string)s.Attribute(R + "id")!])))
                .ToArray();
        }
    }

    /// <summary>Relative targets are resolved against xl/workbook.xml, absolute ones against the package root.</summary>
    static string Resolve(string target) =>
        Uri.UnescapeDataString(new Uri(new Uri("https://package.invalid/" + WorkbookPart), target).AbsolutePath.TrimStart('/'));

    internal static string RelsPath(string part) =>
        (Path.GetDirectoryName(part) ?? "").Replace('\\', '/') + "/_rels/" + Path.GetFileName(part) + ".rels";

    public bool HasPart(string part) => xml.ContainsKey(part) || raw.ContainsKey(part);

    public XDocument Xml(string part)
    {
        if (xml.TryGetValue(part, out var document)) return document;
        if (!raw.Remove(part, out var bytes)) throw new InvalidDataException("The workbook part is missing: " + part);
        using var stream = new MemoryStream(bytes);
        return xml[part] = XDocument.Load(stream);
    }

    public void AddXml(string part, XDocument document)
    {
        raw.Remove(part);
        if (!HasPart(part)) order.Add(part);
        xml[part] = document;
        if (part == "xl/sharedStrings.xml") sharedStrings = null;
    }

    public void RemovePart(string part)
    {
        raw.Remove(part);
        xml.Remove(part);
        order.Remove(part);
    }

    /// <summary>Returns row <paramref name="number"/> of the sheet part, adding it in row order when it is missing.</summary>
    public XElement Row(string part, int number)
    {
        var data = Xml(part).Root!.Element(S + "sheetData")!;
        XElement? before = null;
        foreach (var row in data.Elements(S + "row"))
        {
            int current = RowNumber(row);
            if (current == number) return row;
            if (current > number) break;
            before = row;
        }
        var created = new XElement(S + "row", new XAttribute("r", number));
        if (before is null) data.AddFirst(created); else before.AddAfterSelf(created);
        return created;
    }

    /// <summary>The shown text of a cell: shared or inline string, otherwise the cached value.</summary>
    public string Text(XElement cell)
    {
        string? type = (string?)cell.Attribute("t");
        if (type == "inlineStr") return StringItem(cell.Element(S + "is"));
        string value = cell.Element(S + "v")?.Value ?? "";
        if (type != "s") return value;
        sharedStrings ??= HasPart("xl/sharedStrings.xml")
            ? Xml("xl/sharedStrings.xml").Root!.Elements(S + "si").Select(StringItem).ToArray()
            : [];
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)
               && index >= 0 && index < sharedStrings.Length ? sharedStrings[index] : "";
    }

    /// <summary>Plain text and rich-text runs in order; phonetic runs are not part of the text.</summary>
    static string StringItem(XElement? item) => item is null ? "" : string.Concat(item.Elements()
        .Select(e => e.Name == S + "t" ? e.Value : e.Name == S + "r" ? e.Element(S + "t")?.Value : null));

    /// <summary>
    /// Copies a worksheet under a new name, placed after the source and its earlier copies. Parts that
    /// only one sheet may own (drawings, comments, tables) are not carried over.
    /// </summary>
    public void CloneSheet(string source, string name, XElement? root)
    {
        var sheets = Xml(WorkbookPart).Root!.Element(S + "sheets")!;
        var entries = sheets.Elements(S + "sheet").ToList();
        int index = entries.FindIndex(s => (string?)s.Attribute("name") == source);
        if (index < 0) throw new InvalidDataException("The worksheet to copy is missing: " + source);
        if (entries.Any(s => string.Equals((string?)s.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("A worksheet with this name already exists: " + name);
        string sourcePart = Sheets[index].XmlPath;
        var copy = root ?? new XElement(Xml(sourcePart).Root!);
        foreach (var view in copy.Descendants(S + "sheetView")) view.Attribute("tabSelected")?.Remove();
        int number = 1;
        string part;
        do part = $"xl/worksheets/sheet{number++}.xml"; while (HasPart(part));
        if (HasPart(RelsPath(sourcePart)))
        {
            var relationships = new XElement(Xml(RelsPath(sourcePart)).Root!);
            var owned = relationships.Elements().Where(r => ((string?)r.Attribute("Type"))?.Split('/')[^1]
                is "drawing" or "vmlDrawing" or "comments" or "table" or "pivotTable" or "threadedComment").ToArray();
            var ids = owned.Select(r => (string?)r.Attribute("Id")).ToHashSet();
            copy.Descendants().Where(e => ids.Contains((string?)e.Attribute(R + "id"))).Remove();
            owned.Remove();
            AddXml(RelsPath(part), new XDocument(relationships));
        }
        AddXml(part, new XDocument(copy));
        int position = index + 1;
        while (position < entries.Count && ((string?)entries[position].Attribute("name"))?.StartsWith(source + " ", StringComparison.Ordinal) == true)
            position++;
        entries[position - 1].AddAfterSelf(new XElement(S + "sheet", new XAttribute("name", name),
            new XAttribute("sheetId", entries.Max(s => (int?)s.Attribute("sheetId") ?? 0) + 1), new XAttribute(R + "id", AddWorksheet(part))));
        ShiftSheetIndexes(position, 1);
    }

    /// <summary>Removes a worksheet with its part, relationship, content type and sheet-scoped names.</summary>
    public void RemoveSheet(string name)
    {
        var sheets = Xml(WorkbookPart).Root!.Element(S + "sheets")!;
        var entries = sheets.Elements(S + "sheet").ToList();
        int index = entries.FindIndex(s => (string?)s.Attribute("name") == name);
        if (index < 0) return;
        string part = Sheets[index].XmlPath, id = (string)entries[index].Attribute(R + "id")!;
        entries[index].Remove();
        RemovePart(part);
        RemovePart(RelsPath(part));
        Xml(WorkbookRels).Root!.Elements().Where(r => (string?)r.Attribute("Id") == id).Remove();
        if (HasPart("[Content_Types].xml"))
            Xml("[Content_Types].xml").Root!.Elements().Where(e => (string?)e.Attribute("PartName") == "/" + part).Remove();
        Xml(WorkbookPart).Root!.Element(S + "definedNames")?.Elements().Where(n => (int?)n.Attribute("localSheetId") == index).Remove();
        ShiftSheetIndexes(index + 1, -1);
        foreach (var view in Xml(WorkbookPart).Root!.Descendants(S + "workbookView"))
            foreach (var attribute in new[] { view.Attribute("activeTab"), view.Attribute("firstSheet") })
                if (attribute is not null && (int)attribute >= entries.Count - 1) attribute.Value = "0";
    }

    /// <summary>Sheet-scoped names and the active tab follow a sheet whose position moves.</summary>
    void ShiftSheetIndexes(int from, int by)
    {
        var workbook = Xml(WorkbookPart).Root!;
        foreach (var attribute in workbook.Element(S + "definedNames")?.Elements().Attributes("localSheetId") ?? [])
            if ((int)attribute >= from) attribute.Value = ((int)attribute + by).ToString(CultureInfo.InvariantCulture);
        foreach (var attribute in workbook.Descendants(S + "workbookView").Attributes("activeTab"))
            if ((int)attribute >= from) attribute.Value = ((int)attribute + by).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Adds the workbook relationship and content type of a new worksheet part and returns the relationship id.</summary>
    string AddWorksheet(string part)
    {
        var relationships = Xml(WorkbookRels).Root!;
        int number = 1;
        string id;
        do id = "rIdQs" + number++; while (relationships.Elements().Any(r => (string?)r.Attribute("Id") == id));
        relationships.Add(new XElement(P + "Relationship", new XAttribute("Id", id),
            new XAttribute("Type", R.NamespaceName + "/worksheet"), new XAttribute("Target", part[3..])));
        var types = Xml("[Content_Types].xml").Root!;
        types.Add(new XElement(C + "Override", new XAttribute("PartName", "/" + part),
            new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
        return id;
    }

    /// <summary>Leaves only the active tab selected, so Excel does not open with grouped sheets.</summary>
    public void SelectSingleSheet()
    {
        int active = (int?)Xml(WorkbookPart).Root!.Descendants(S + "workbookView").FirstOrDefault()?.Attribute("activeTab") ?? 0;
        var sheets = Sheets;
        for (int index = 0; index < sheets.Count; index++)
            foreach (var view in Xml(sheets[index].XmlPath).Root!.Descendants(S + "sheetView"))
                view.SetAttributeValue("tabSelected", index == active ? "1" : null);
    }

    /// <summary>
    /// Appends the very hidden "_QSMap" sheet that holds cost allocations and export evidence and
    /// returns its worksheet element. Rows passed to Save are streamed after its own rows.
    /// </summary>
    public XElement AddInternalMappingSheet()
    {
        var sheets = Xml(WorkbookPart).Root!.Element(S + "sheets")!;
        int number = 1;
        string part;
        do part = $"xl/worksheets/sheet{number++}.xml"; while (HasPart(part));
        var root = new XElement(S + "worksheet", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), new XElement(S + "sheetData"));
        AddXml(part, new XDocument(root));
        sheets.Add(new XElement(S + "sheet", new XAttribute("name", "_QSMap"),
            new XAttribute("sheetId", sheets.Elements().Max(s => (int?)s.Attribute("sheetId") ?? 0) + 1),
            new XAttribute("state", "veryHidden"), new XAttribute(R + "id", AddWorksheet(part))));
        mapPart = part;
        return root;
    }

    /// <summary>
    /// Writes the package to a temporary file beside <paramref name="path"/> and moves it into place,
    /// so a failed or cancelled save leaves any existing file untouched. With <paramref name="verify"/>
    /// every XML part of the written file is parsed again before the move.
    /// </summary>
    public void Save(string path, CancellationToken token = default, bool overwrite = false,
        IEnumerable<XElement>? mapRows = null, bool verify = false)
    {
        string full = Path.GetFullPath(path), folder = Path.GetDirectoryName(full)!;
        if (!overwrite && File.Exists(full)) throw new IOException("The workbook already exists: " + full);
        if (mapRows is not null && mapPart is null) throw new InvalidOperationException("The workbook has no internal mapping sheet.");
        Directory.CreateDirectory(folder);
        string temporary = Path.Combine(folder, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                foreach (string part in order.OrderBy(p => p == "[Content_Types].xml" ? 0 : 1))
                {
                    token.ThrowIfCancellationRequested();
                    using var target = zip.CreateEntry(part, CompressionLevel.Optimal).Open();
                    if (!xml.TryGetValue(part, out var document)) target.Write(raw[part]);
                    else if (part == mapPart && mapRows is not null)
                    {
                        var root = document.Root!;
                        new XStreamingElement(root.Name, root.Attributes(), root.Nodes().Select(node =>
                            node is XElement { Name.LocalName: "sheetData" } data
                                ? new XStreamingElement(data.Name, data.Attributes(), data.Nodes(), mapRows)
                                : (object)node)).Save(target, SaveOptions.DisableFormatting);
                    }
                    else document.Save(target, SaveOptions.DisableFormatting);
                }
            if (verify) Verify(temporary);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, full, overwrite);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    static void Verify(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.Ordinal) || e.FullName.EndsWith(".rels", StringComparison.Ordinal)))
            {
                using var stream = entry.Open();
                XDocument.Load(stream);
            }
            var written = Open(path);
            if (written.Sheets.Count == 0 || written.Sheets.Any(s => !written.HasPart(s.XmlPath)))
                throw new InvalidDataException("The written workbook has a missing worksheet part.");
        }
        catch (System.Xml.XmlException exception)
        {
            throw new InvalidDataException("The written workbook is not well-formed: " + exception.Message, exception);
        }
    }

    public void Dispose()
    {
        raw.Clear();
        xml.Clear();
        order.Clear();
    }

    public static int RowNumber(XElement row) => (int)row.Attribute("r")!;

    /// <summary>The column letters of an A1 address, e.g. "AB" for "$AB$12" or "Sheet1!AB12".</summary>
    public static string Column(string address) =>
        string.Concat(address[(address.LastIndexOf('!') + 1)..].Where(char.IsAsciiLetter)).ToUpperInvariant();

    /// <summary>The row number of an A1 address, e.g. 12 for "$AB$12".</summary>
    public static int AddressRow(string address) =>
        int.Parse(string.Concat(address[(address.LastIndexOf('!') + 1)..].Where(char.IsAsciiDigit)), CultureInfo.InvariantCulture);

    static int ColumnIndex(string column) => column.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

    /// <summary>Returns the cell of <paramref name="column"/> in the row, adding it in column order when it is missing.</summary>
    public static XElement Cell(XElement row, string column)
    {
        int index = ColumnIndex(column);
        XElement? before = null;
        foreach (var cell in row.Elements(S + "c"))
        {
            int current = ColumnIndex(Column((string)cell.Attribute("r")!));
            if (current == index) return cell;
            if (current > index) break;
            before = cell;
        }
        var created = new XElement(S + "c", new XAttribute("r", column + RowNumber(row).ToString(CultureInfo.InvariantCulture)));
        if (before is null) row.AddFirst(created); else before.AddAfterSelf(created);
        return created;
    }

    /// <summary>Writes the text as an inline string; the cell keeps its style and loses any formula.</summary>
    public static void SetText(XElement cell, string text)
    {
        cell.Elements().Remove();
        cell.SetAttributeValue("t", "inlineStr");
        var value = new XElement(S + "t", text);
        if (text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1])))
            value.Add(new XAttribute(XNamespace.Xml + "space", "preserve"));
        cell.Add(new XElement(S + "is", value));
    }

    /// <summary>
    /// Writes a number, or no cached value when it is null. A given formula replaces the cell's
    /// formula; without one an existing formula stays and only its cached value changes.
    /// </summary>
    public static void SetNumber(XElement cell, decimal? value = null, string? formula = null)
    {
        var existing = cell.Element(S + "f");
        cell.Elements().Remove();
        cell.Attribute("t")?.Remove();
        if (formula is not null) cell.Add(new XElement(S + "f", formula));
        else if (existing is not null) cell.Add(existing);
        if (value is { } number) cell.Add(new XElement(S + "v", number.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>Keeps the formula and caches an empty text result, so the cell shows blank until recalculated.</summary>
    public static void SetEmptyStringFormulaCache(XElement cell)
    {
        cell.Elements().Where(e => e.Name != S + "f").Remove();
        cell.SetAttributeValue("t", "str");
        cell.Add(new XElement(S + "v", ""));
    }
}
