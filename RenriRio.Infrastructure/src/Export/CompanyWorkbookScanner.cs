/*
 * Opens an .xlsx template as a zip package, hashes its workbook parts and builds a schema for each
 * sheet without writing anything back. Scan reads workbook.xml and its relationship part to
 * resolve each sheet to a zip entry. It then loads that sheet's XML to collect formulas, layout
 * metadata, merged ranges and zones built from the caller's item layouts. The per-part SHA-256
 * hashes are combined in ordinal path order into one fingerprint. Cancellation is checked once per
 * hashed part and once per sheet.
 */
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

/// <summary>Read-only structural pre-scan. It never writes or rewrites the template.</summary>
public static class CompanyWorkbookScanner
{
    /// <summary>
    /// Passed as the first value of every schema Scan returns.
    /// </summary>
    public const int Version = 1;
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Worksheet child elements whose serialized XML is captured per sheet; every name becomes a
    /// metadata key, with an empty string when the sheet has no such element.
    /// </summary>
    private static readonly string[] MetadataElements = new[] { "sheetPr", "sheetViews", "sheetFormatPr", "cols", "sheetProtection", "autoFilter", "conditionalFormatting", "dataValidations", "printOptions", "pageMargins", "pageSetup", "headerFooter", "rowBreaks", "colBreaks", "drawing", "legacyDrawing", "tableParts", "extLst" };

    public static CompanyWorkbookSchema Scan(string path, IReadOnlyList<CompanyItemLayout>? layouts = null, CancellationToken token = default)
    {
        using var span = TemplatePerformanceTrace.Measure("template.structural-prescan");
        using var zip = ZipFile.OpenRead(path);
        // A missing part aborts the scan with InvalidDataException; preserving whitespace keeps
        // whitespace text nodes in the serialized snippets.
        XDocument Read(string part)
        {
            using var stream = (zip.GetEntry(part) ?? throw new InvalidDataException("Missing template part: " + part)).Open();
            return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
        }
        var wb = Read("xl/workbook.xml");
        // Relationships with TargetMode External are dropped, so only package parts remain; a
        // duplicate Id makes ToDictionary throw.
        var rels = Read("xl/_rels/workbook.xml.rels").Root!.Elements(P + "Relationship").Where(x => (string?)x.Attribute("TargetMode") != "External").ToDictionary(x => (string)x.Attribute("Id")!, x => (string)x.Attribute("Target")!);
        var sheets = new List<CompanySheetSchema>();
        var hashes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Only xl/ parts and [Content_Types].xml are hashed, and ordinal ordering makes the
        // combined fingerprint independent of entry order in the zip.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("xl/", StringComparison.Ordinal) || e.FullName == "[Content_Types].xml").OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            using var stream = entry.Open(); hashes[entry.FullName] = Convert.ToHexString(SHA256.HashData(stream));
        }
        foreach (var sheet in wb.Descendants(S + "sheet"))
        {
            token.ThrowIfCancellationRequested();
            // A target starting with '/' is package-absolute, so the slash is stripped; otherwise
            // it is relative to xl/, e.g. "worksheets/sheet1.xml" becomes
            // "xl/worksheets/sheet1.xml". An r:id absent from rels throws KeyNotFoundException.
            string name = (string)sheet.Attribute("name")!, target = rels[(string)sheet.Attribute(R + "id")!]; string part = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            var doc = Read(part); var root = doc.Root!; var cells = doc.Descendants(S + "c").ToArray();
            // Maps each cell address to its raw f element; a repeated r address would make
            // ToDictionary throw.
            var formulas = cells.Where(c => c.Element(S + "f") != null).ToDictionary(c => (string)c.Attribute("r")!, c => c.Element(S + "f")!.ToString(SaveOptions.DisableFormatting));
            var metadata = MetadataElements.ToDictionary(key => key, key => string.Concat(root.Elements(S + key).Select(e => e.ToString(SaveOptions.DisableFormatting))));
            // Keeps only rows with height, hidden, style or outline attributes, each as its
            // attributes minus spans joined by ';', e.g. `r="3";ht="20"`, with rows joined by '|'.
            metadata["rowLayout"] = string.Join("|", root.Descendants(S + "row").Where(r => r.Attributes().Any(a => a.Name.LocalName is "ht" or "hidden" or "s" or "outlineLevel")).Select(r => string.Join(";", r.Attributes().Where(a => a.Name.LocalName != "spans").Select(a => a.ToString()))));
            var layout = layouts?.Where(l => l.SheetName == name && l.IsUsable).ToArray() ?? [];
            var zones = new List<CompanyTemplateZone>();
            foreach (var item in layout)
            {
                zones.AddRange(item.FixedRegions.Select(r => new CompanyTemplateZone("Protected", r, "Template fixed region")));
                // An item without dynamic regions falls back to its whole Block as the single
                // extendable zone.
                zones.AddRange((item.DynamicRegions.Count > 0 ? item.DynamicRegions : (IReadOnlyList<CompanyRange>)[item.Block]).Select(r => new CompanyTemplateZone("Extendable", r, "Validated item layout " + item.Id)));
                // Null anchors are skipped, and an anchor becomes a WritableInput zone only when
                // its cell holds no formula.
                foreach (var anchor in new[] { item.Description, item.Unit, item.Quantity, item.ItemCode, item.Size }.OfType<CompanyCell>())
                    if (!formulas.ContainsKey(Address(anchor.Row, anchor.Column))) zones.Add(new CompanyTemplateZone("WritableInput", new CompanyRange(anchor.Row, anchor.Row, anchor.Column, anchor.Column), "Detected input anchor"));
            }
            string state = (string?)sheet.Attribute("state") ?? "visible";
            // Precedence: any usable layout wins, then a non-visible state, then the presence of
            // formulas.
            string role = layout.Length > 0 ? "PricedItems" : state != "visible" ? "HiddenSupport" : formulas.Count > 0 ? "FormulaSupport" : "UnknownProtected";
            // Layouts mapping to more than one of Columns, Rows or RepeatedBlocks give Hybrid;
            // ColumnItems is checked before Horizontal.
            string shape = layout.Length == 0 ? "Unresolved" : layout.Select(l => l.LayoutType == "ColumnItems" ? "Columns" : l.Horizontal ? "Rows" : "RepeatedBlocks").Distinct().Count() > 1 ? "Hybrid" : layout[0].LayoutType == "ColumnItems" ? "Columns" : layout[0].Horizontal ? "Rows" : "RepeatedBlocks";
            sheets.Add(new CompanySheetSchema(name, part, state, (string?)root.Element(S + "dimension")?.Attribute("ref") ?? "", role, shape, cells.Length, formulas.Count,
                root.Descendants(S + "mergeCell").Select(m => (string)m.Attribute("ref")!).ToArray(), zones, metadata, formulas));
        }
        // The fingerprint is SHA-256 over "path:hex" lines joined by newlines in ordinal path
        // order.
        string fileHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", hashes.Select(p => p.Key + ":" + p.Value)))));
        return new CompanyWorkbookSchema(Version, fileHash, sheets, wb.Descendants(S + "definedName").Select(x => x.ToString(SaveOptions.DisableFormatting)).ToArray(), hashes);
    }
    /// <summary>
    /// Converts a 1-based column to letters in bijective base 26, e.g. column 28: 27 % 26 gives
    /// 'B', then 1 becomes 0 and gives 'A', so row 5 yields "AB5"; a column of 0 or less yields
    /// just the row.
    /// </summary>
    private static string Address(int row, int column) { string c = ""; while (column > 0) { column--; c = (char)('A' + column % 26) + c; column /= 26; } return c + row; }
}
