/*
 * Fills a bundled one-discipline QS template workbook from a validated package. When the package
 * has more than the template's 30 item rows, the summary sheet grows to fit. Each source gets one
 * row on the tracking sheet, and a custom XML provenance part is embedded along with its
 * relationship and content-type entries. A presentation pass then sets page break preview and
 * right-to-left direction on every sheet, and in Arabic mode it clones cell formats to give text a
 * reading order. A separate entry point writes one workbook or a folder of package workbooks under
 * a temporary name, then moves it to the first free destination name.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export.IndustrialQs;
namespace RenriRio.Infrastructure.Export;
/// <summary>Token-efficient workbook generator preserving the one-discipline Quantity Survey format without spreadsheet dependencies.</summary>
public static class QuantitySurveyTemplateExporter
{
    /// <summary>
    /// The package is validated and then replaced by its normalized copy, so every later step sees
    /// normalized descriptions. Summary rows are located by their r attribute through the local Row
    /// helper, so every row number used here must already exist exactly once.
    /// </summary>
    public static void Export(ProjectState state, QuantitySurveyPackage package, string path, bool arabic, CancellationToken token = default)
    {
        QuantitySurveyIntegrity.Validate([package]);
        package = QuantitySurveyIntegrity.NormalizeDescriptions([package])[0];
        // The template is chosen by language; the first sheet is the summary and the second is the
        // tracking sheet.
        var book = QsWorkbookPackage.Resource(arabic ? "QS_Template_AR.xlsx" : "QS_Template_EN.xlsx");
        XNamespace s = QsWorkbookPackage.S;
        var summary = book.Xml(book.Sheets[0].Item2).Root;
        var data = summary.Element(s + "sheetData")!;
        Text(4, "B", state.ProjectName); Text(4, "F", package.Name); Text(5, "F", state.QsProfile.Country);
        // The template's item rows are 10 to 39, which is 30 rows. For example, 45 package rows
        // give an offset of 15, so the footer rows move down by 15 and rows 40 to 54 are inserted.
        int offset = Math.Max(0, package.Rows.Count - 30);
        if (offset > 0)
        {
            // Rows 38 and 39 are copied before anything moves, so inserted rows alternate their
            // formats: even row numbers use the copy of row 38 and odd ones the copy of row 39.
            var templates = new[] { new XElement(Row(38)), new XElement(Row(39)) };
            // The footer is shifted before the new rows are added so that their numbers never
            // collide. Each cell reference keeps its column letter and takes the new row number.
            foreach (var row in data.Elements(s + "row").Where(r => QsWorkbookPackage.RowNumber(r) >= 40).ToArray())
            {
                int number = QsWorkbookPackage.RowNumber(row) + offset;
                row.SetAttributeValue("r", number);
                foreach (var cell in row.Elements(s + "c")) cell.SetAttributeValue("r", QsWorkbookPackage.Column((string)cell.Attribute("r")!) + number);
            }
            // Inserted rows are appended at the end of sheetData; the reorder below restores the
            // ascending row order the sheet format requires.
            for (int r = 40; r < 40 + offset; r++)
            {
                var row = new XElement(templates[r % 2]);
                row.SetAttributeValue("r", r);
                foreach (var cell in row.Elements(s + "c")) cell.SetAttributeValue("r", QsWorkbookPackage.Column((string)cell.Attribute("r")!) + r);
                data.Add(row);
            }
            // Only ranges that exactly match the template's footer merge and the quantity-unit
            // validation are widened; any other merge or validation is left as it is.
            foreach (var merge in summary.Descendants(s + "mergeCell")) if ((string?)merge.Attribute("ref") == "A41:E41") merge.SetAttributeValue("ref", $"A{41 + offset}:E{41 + offset}");
            foreach (var validation in summary.Descendants(s + "dataValidation")) if ((string?)validation.Attribute("sqref") == "C10:C39") validation.SetAttributeValue("sqref", $"C10:C{39 + offset}");
            var ordered = data.Elements(s + "row").OrderBy(QsWorkbookPackage.RowNumber).ToArray();
            data.ReplaceNodes(ordered);
        }
        // Tracking rows start at row 2, below the header, and this counter is kept in step with
        // traceRow further down. For example, an item with 3 sources starting at 2 is labelled
        // "Trace 2–4", and the next item starts at 5.
        int trace = 2;
        for (int i = 0; i < package.Rows.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var item = package.Rows[i]; int r = 10 + i;
            Text(r, "A", item.Code); Text(r, "B", item.Description); Text(r, "C", item.Unit); Text(r, "D", package.Name);
            // The quantity is left blank when any of the item's sources has an unresolved
            // quantity.
            QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(Row(r), "E"), item.Sources.Any(x => x.QuantityUnresolved) ? null : item.Quantity);
            int end = trace + item.Sources.Count - 1; Text(r, "F", (arabic ? "المصدر " : "Trace ") + trace + (end > trace ? "–" + end : "")); trace = end + 1;
        }
        // Remove unused template cells without damaging other sheets or the 30-row master format.
        for (int r = 10 + package.Rows.Count; r <= 39 + offset; r++) foreach (var c in Row(r).Elements(s + "c")) { c.Elements().Remove(); c.Attribute("t")?.Remove(); }
        // The footer count is written both as a cached value and as a COUNTA formula over the
        // widened description range.
        QsWorkbookPackage.SetNumber(QsWorkbookPackage.Cell(Row(41 + offset), "G"), package.Rows.Count, $"COUNTA(B10:B{39 + offset})");
        var tracking = book.Xml(book.Sheets[1].Item2).Root;
        var tdata = tracking.Element(s + "sheetData")!;
        int traceRow = 1;
        // Row 2 is copied before it is overwritten, so rows created beyond the template start from
        // its formatting with their values cleared.
        var template = new XElement(tdata.Elements(s + "row").First(r => QsWorkbookPackage.RowNumber(r) == 2));
        foreach (var item in package.Rows) foreach (var source in item.Sources)
            {
                traceRow++;
                // Existing template rows are reused in place; a new row is only cloned when the
                // sheet has no row with that number.
                var row = tdata.Elements(s + "row").SingleOrDefault(r => QsWorkbookPackage.RowNumber(r) == traceRow);
                if (row is null)
                {
                    row = new XElement(template);
                    row.SetAttributeValue("r", traceRow);
                    foreach (var c in row.Elements(s + "c")) { c.SetAttributeValue("r", QsWorkbookPackage.Column((string)c.Attribute("r")!) + traceRow); c.Elements().Remove(); c.Attribute("t")?.Remove(); }
                    tdata.Add(row);
                }
                // The eleven values map to columns A to K; column D holds the folder part of the
                // source file path.
                string[] v = [item.Id.ToString("N"), package.Id, package.Name, Path.GetDirectoryName(source.SourceFile) ?? "", source.SourceFile, source.SourceSheet, source.SourceRow.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    source.ItemNumber, source.OriginalDescription, source.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture), source.OriginalUnit];
                for (int c = 0; c < v.Length; c++)
                {
                    var cell = QsWorkbookPackage.Cell(row, ((char)('A' + c)).ToString());
                    // Column G (the source row) and column J (the quantity) are written as
                    // numbers, with J left blank when unresolved; every other column is written as
                    // text.
                    if (c == 6) QsWorkbookPackage.SetNumber(cell, source.SourceRow); else if (c == 9) QsWorkbookPackage.SetNumber(cell, source.QuantityUnresolved ? null : source.Quantity); else QsWorkbookPackage.SetText(cell, v[c]);
                }
            }
        summary.Element(s + "dimension")?.SetAttributeValue("ref", $"A1:G{41 + offset}");
        // The tracking dimension covers whichever is larger: the rows written here or the
        // template's own rows.
        int tlast = Math.Max(traceRow, tdata.Elements(s + "row").Max(QsWorkbookPackage.RowNumber)); tracking.Element(s + "dimension")?.SetAttributeValue("ref", $"A1:K{tlast}");
        XNamespace provenance = "urn:mep-ralvino:qs-source-provenance:v1";
        // The provenance part records, for each item, the id, file, sheet and row of every source.
        book.AddXml("customXml/qs-provenance.xml", new XDocument(new XElement(provenance + "quantitySurvey", new XAttribute("packageId", package.Id), package.Rows.Select(item => new XElement(provenance + "item", new XAttribute("id", item.Id), item.Sources.Select(source => new XElement(provenance + "source", new XAttribute("id", source.SourceBoqItemId), new XAttribute("file", source.SourceFile), new XAttribute("sheet", source.SourceSheet), new XAttribute("row", source.SourceRow))))))));
        // Both the workbook relationship and the content-type override are added so that the
        // package declares the new custom XML part.
        var workbookXml = book.Xml("xl/_rels/workbook.xml.rels").Root; workbookXml.Add(new XElement(workbookXml.Name.Namespace + "Relationship", new XAttribute("Id", "rIdQsProvenance"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/customXml"), new XAttribute("Target", "../customXml/qs-provenance.xml")));
        var typesXml = book.Xml("[Content_Types].xml").Root; typesXml.Add(new XElement(typesXml.Name.Namespace + "Override", new XAttribute("PartName", "/customXml/qs-provenance.xml"), new XAttribute("ContentType", "application/xml")));
        QuantitySurveyWorkbookPresentation.Apply(book, arabic);
        book.Save(path, token, true);
        // Row uses Single, so it throws when the row number is absent or duplicated.
        void Text(int r, string c, string v) => QsWorkbookPackage.SetText(QsWorkbookPackage.Cell(Row(r), c), v);
        XElement Row(int n) => data.Elements(s + "row").Single(r => QsWorkbookPackage.RowNumber(r) == n);
    }
}
internal static class QuantitySurveyWorkbookPresentation
{
    /// <summary>
    /// Names are ordered mechanical summary, electrical summary, mechanical sources, electrical
    /// sources; Title indexes the same order.
    /// </summary>
    internal static string[] SheetNames(bool arabic) => arabic
        ? ["حصر الميكانيكا", "حصر الكهرباء", "مصادر الميكانيكا", "مصادر الكهرباء"]
        : ["Mechanical QS", "Electrical QS", "Mech. Sources", "Elec. Sources"];
    internal static string Title(int index, bool arabic) => arabic
        ? new string[] { "حصر الكميات الميكانيكية", "حصر الكميات الكهربائية", "مصادر الميكانيكا", "مصادر الكهرباء" }[index]
        : SheetNames(false)[index].ToUpperInvariant();
    /// <summary>
    /// For every sheet, this ensures a sheetViews element exists and then sets page break preview
    /// and the sheet direction. In Arabic mode, each cell that has text or a formula gets a cloned
    /// cell format carrying a reading order. Clones are cached by original style, reading order and
    /// formula flag, so each combination is appended only once, and the format count is updated at
    /// the end.
    /// </summary>
    internal static void Apply(QsWorkbookPackage book, bool arabic)
    {
        XNamespace s = QsWorkbookPackage.S;
        var styles = book.Xml("xl/styles.xml").Root;
        var cellFormats = styles.Element(s + "cellXfs")!;
        // This snapshot keeps style indexes pointing at the original formats, not at clones
        // appended during the loop.
        var priorFormats = cellFormats.Elements(s + "xf").ToArray();
        var directionalFormats = new Dictionary<(int Style, int Order, bool Formula), int>();
        foreach (var sheet in book.Sheets)
        {
            var x = book.Xml(sheet.Item2).Root;
            var views = x.Element(s + "sheetViews");
            if (views is null)
            {
                views = new XElement(s + "sheetViews");
                // A new sheetViews element is placed after sheetPr or dimension, or first in the
                // sheet when neither exists, to keep the element order the sheet format expects.
                var anchor = x.Elements().LastOrDefault(e => e.Name == s + "sheetPr" || e.Name == s + "dimension");
                if (anchor is null) x.AddFirst(views); else anchor.AddAfterSelf(views);
            }
            if (!views.Elements(s + "sheetView").Any()) views.Add(new XElement(s + "sheetView", new XAttribute("workbookViewId", 0)));
            foreach (var view in views.Elements(s + "sheetView"))
            {
                view.SetAttributeValue("view", "pageBreakPreview");
                view.SetAttributeValue("rightToLeft", arabic ? 1 : 0);
            }
            if (!arabic) continue;
            foreach (var cell in x.Descendants(s + "c"))
            {
                string text = book.Text(cell);
                if (text.Length == 0 && cell.Element(s + "f") is null) continue;
                // Excel XLSX normally represents formulas without t="str"; a resolved value may be absent in a formula-only cache row.
                bool formula = cell.Element(s + "f") is not null || (cell.Attribute("t") is null && cell.Element(s + "v") is not null);
                // Formulas always get reading order 1, left to right; text cells take their order
                // from their first letter.
                int readingOrder = formula ? 1 : ReadingOrder(text);
                int priorStyle = (int?)cell.Attribute("s") ?? 0;
                if (!directionalFormats.TryGetValue((priorStyle, readingOrder, formula), out int styleIndex))
                {
                    var prior = priorFormats[priorStyle];
                    var directional = new XElement(prior);
                    var alignment = directional.Element(s + "alignment");
                    if (alignment is null) directional.Add(alignment = new XElement(s + "alignment"));
                    alignment.SetAttributeValue("readingOrder", readingOrder);
                    // Horizontal alignment is replaced only when it is absent, left, right or
                    // general, so centred text stays centred; right-to-left text is aligned right.
                    if (!formula && ((string?)alignment.Attribute("horizontal") is null or "left" or "right" or "general")) alignment.SetAttributeValue("horizontal", readingOrder == 2 ? "right" : "left");
                    directional.SetAttributeValue("applyAlignment", 1);
                    // The clone is appended, so its index is the format count before the add.
                    styleIndex = cellFormats.Elements(s + "xf").Count();
                    cellFormats.Add(directional);
                    directionalFormats.Add((priorStyle, readingOrder, formula), styleIndex);
                }
                cell.SetAttributeValue("s", styleIndex);
            }
        }
        cellFormats.SetAttributeValue("count", cellFormats.Elements(s + "xf").Count());
    }
    /// <summary>
    /// The first letter decides the direction; digits and punctuation are skipped. For example, "12
    /// كابل" returns 2 because the first letter is Arabic, "Cable" returns 1, and text with no
    /// letters returns 1.
    /// </summary>
    private static int ReadingOrder(string text)
    {
        foreach (char c in text)
        {
            if (!char.IsLetter(c))
                continue;
            return c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF' ? 2 : 1;
        }
        return 1;
    }
}
/// <summary>Workbook-first QS output: a single workbook or a folder of package workbooks.</summary>
public static class QuickDropOutput
{
    /// <summary>
    /// Throws when no packages exist, and single-workbook mode accepts exactly one package. Output
    /// is first written under a temporary name in the destination folder and then moved to the
    /// destination name, so a name that is already taken becomes, for example, "QS (1).xlsx".
    /// </summary>
    public static string ExportQuantitySurvey(ProjectState state, IReadOnlyList<QuantitySurveyPackage> packages, string destination, bool singleWorkbook, bool arabic, CancellationToken token)
    {
        if (packages.Count == 0)
            throw new InvalidDataException("No Quantity Survey packages were produced.");
        if (singleWorkbook)
        {
            if (packages.Count != 1)
                throw new InvalidDataException("This workbook contains multiple independent QS packages. Use a folder drop to retain their boundaries.");
            string parent = Path.GetDirectoryName(destination)!;
            string temporary = Path.Combine(parent, ".mepx-qs-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                QuantitySurveyFourSheetExporter.Export(state, packages, temporary, arabic, token);
                token.ThrowIfCancellationRequested();
                for (int attempt = 0; attempt < 10000; attempt++)
                {
                    string candidate = attempt == 0 ? destination : Path.Combine(parent, Path.GetFileNameWithoutExtension(destination) + " (" + attempt + ")" + Path.GetExtension(destination));
                    // Only a collision with an existing file or folder moves on to the next
                    // suffix; any other I/O failure propagates.
                    try { File.Move(temporary, candidate); return candidate; }
                    catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate)) { }
                }
                throw new IOException("No unused QS filename is available within 10,000 suffixes.");
            }
            finally
            {
                // If no move happened, this removes the temporary workbook.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
        }
        // In folder mode, package workbooks are generated inside a temporary folder under the
        // destination, and the resulting folder is then moved into the destination with the same
        // suffix scheme.
        string generated = Path.Combine(destination, ".mepx-qs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(generated);
        bool complete = false;
        try
        {
            var server = QuantitySurveyExportService.Export(state, packages, generated, arabic, token, null, false, true);
            token.ThrowIfCancellationRequested();
            string folderName = Path.GetFileName(server.Folder);
            for (int attempt = 0; attempt < 10000; attempt++)
            {
                string candidate = Path.Combine(destination, folderName + (attempt == 0 ? "" : " (" + attempt + ")"));
                try { Directory.Move(server.Folder, candidate); complete = true; return candidate; }
                catch (IOException) when (Directory.Exists(candidate) || File.Exists(candidate)) { }
            }
            throw new IOException("No unused QS folder is available within 10,000 suffixes.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException)
        {
            // I/O, invalid-data and cancellation failures are rethrown as an IOException that
            // names the temporary folder, which is kept so partial output can be inspected.
            throw new IOException("QS export did not finish. Any completed workbooks are retained for review at: " + generated, ex);
        }
        finally
        {
            // The temporary folder is removed only after a successful move or when it holds no
            // entries.
            if (Directory.Exists(generated) && (complete || !Directory.EnumerateFileSystemEntries(generated).Any()))
                Directory.Delete(generated);
        }
    }
}
