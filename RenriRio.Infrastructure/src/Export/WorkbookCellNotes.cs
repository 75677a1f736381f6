/*
 * Adds or replaces a note on the column B cell of one row of a worksheet held in a
 * QsWorkbookPackage. Add finds the sheet's relationships part, creating an empty one if needed,
 * then calls Target twice: once for the comments part and once for the VML drawing. Target reuses
 * a part already related to the sheet, or creates one under the first free number and registers it
 * in both the relationships and the content types. Add then links the drawing from the sheet XML,
 * drops any earlier comment and shape for that cell, and appends new ones. The sheet element
 * passed in must be the XML of the named sheet.
 */
using System.Globalization;
using System.Xml.Linq;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Attaches an item's manual tender notes as an Excel note on the description cell (column B) of its
/// breakdown row. A note needs the sheet's comments part and the legacy VML drawing that shows it.
/// </summary>
internal static class WorkbookCellNotes
{
    static readonly XNamespace S = QsWorkbookPackage.S, R = QsWorkbookPackage.R;
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    static readonly XNamespace V = "urn:schemas-microsoft-com:vml", O = "urn:schemas-microsoft-com:office:office", X = "urn:schemas-microsoft-com:office:excel";
    const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

    public static void Add(QsWorkbookPackage book, string sheetName, XElement sheet, int row, string notes)
    {
        // Blank notes change nothing, so an existing note on that cell is kept.
        if (string.IsNullOrWhiteSpace(notes)) return;
        // Single throws when no sheet, or more than one, has exactly this name.
        string part = book.Sheets.Single(s => s.Name == sheetName).XmlPath, relsPath = QsWorkbookPackage.RelsPath(part);
        if (!book.HasPart(relsPath)) book.AddXml(relsPath, new XDocument(new XElement(P + "Relationships")));
        var rels = book.Xml(relsPath).Root!;
        // A new comments part gets one author, which is why each comment below uses authorId 0.
        var comments = book.Xml(Target(book, rels, part, "comments", "xl/comments{0}.xml",
            () => new XElement(S + "comments", new XElement(S + "authors", new XElement(S + "author", "MEP RalviNo")), new XElement(S + "commentList")),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.comments+xml", out _)).Root!;
        // The drawing's relationship id is needed for legacyDrawing. The comments id is discarded
        // because the comments part is found through the relationship alone.
        string drawing = Target(book, rels, part, "vmlDrawing", "xl/drawings/vmlDrawing{0}.vml",
            () => new XElement("xml", new XAttribute(XNamespace.Xmlns + "v", V), new XAttribute(XNamespace.Xmlns + "o", O), new XAttribute(XNamespace.Xmlns + "x", X),
                new XElement(V + "shapetype", new XAttribute("id", "_x0000_t202"), new XAttribute("coordsize", "21600,21600"), new XAttribute(O + "spt", "202"),
                    new XAttribute("path", "m,l,21600r21600,l21600,xe"), new XElement(V + "stroke", new XAttribute("joinstyle", "miter")),
                    new XElement(V + "path", new XAttribute("gradientshapeok", "t"), new XAttribute(O + "connecttype", "rect")))),
            "application/vnd.openxmlformats-officedocument.vmlDrawing", out string drawingId);
        // legacyDrawing follows drawing and precedes the header/footer drawing, pictures and later parts.
        if (sheet.Element(S + "legacyDrawing") is null)
        {
            // Added only once per sheet; later notes reuse the same drawing.
            var legacy = new XElement(S + "legacyDrawing", new XAttribute(R + "id", drawingId));
            // Schema order requires legacyDrawing before these elements, so it goes before the
            // first one present, or at the end if none is present.
            var next = sheet.Elements().FirstOrDefault(e => e.Name.LocalName is "legacyDrawingHF" or "drawingHF" or "picture" or "oleObjects" or "controls" or "webPublishItems" or "tableParts" or "extLst");
            if (next is null) sheet.Add(legacy); else next.AddBeforeSelf(legacy);
        }
        // row is the 1-based sheet row, so row 12 gives "B12".
        string reference = "B" + row.ToString(CultureInfo.InvariantCulture);
        var list = comments.Element(S + "commentList")!;
        // Removing the old comment for this cell makes repeated calls replace the note rather than
        // stack duplicates.
        list.Elements().Where(c => (string?)c.Attribute("ref") == reference).Remove();
        list.Add(new XElement(S + "comment", new XAttribute("ref", reference), new XAttribute("authorId", 0),
            new XElement(S + "text", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), notes))));
        var vml = book.Xml(drawing).Root!;
        // VML anchors are zero-based: row 12 is stored as Row 11, and column B as Column 1. This
        // removes the earlier shape for the same cell.
        vml.Elements(V + "shape").Where(s => (string?)s.Element(X + "ClientData")?.Element(X + "Row") == (row - 1).ToString(CultureInfo.InvariantCulture)
            && (string?)s.Element(X + "ClientData")?.Element(X + "Column") == "1").Remove();
        // The shape id comes from the number of shapes left after the removal, so with 2 remaining
        // shapes the id is "_x0000_s1027".
        vml.Add(new XElement(V + "shape", new XAttribute("id", "_x0000_s" + (1025 + vml.Elements(V + "shape").Count()).ToString(CultureInfo.InvariantCulture)),
            new XAttribute("type", "#_x0000_t202"), new XAttribute("style", "position:absolute;margin-left:80pt;margin-top:2pt;width:220pt;height:90pt;z-index:1;visibility:hidden"),
            new XAttribute("fillcolor", "#ffffe1"), new XAttribute(O + "insetmode", "auto"),
            new XElement(V + "fill", new XAttribute("color2", "#ffffe1")), new XElement(V + "textbox"),
            new XElement(X + "ClientData", new XAttribute("ObjectType", "Note"), new XElement(X + "MoveWithCells"), new XElement(X + "SizeWithCells"),
                new XElement(X + "AutoFill", "False"), new XElement(X + "Row", row - 1), new XElement(X + "Column", 1))));
    }

    /// <summary>Returns the sheet's part of the given relationship kind, creating and registering it when the sheet has none.</summary>
    static string Target(QsWorkbookPackage book, XElement rels, string sheetPart, string kind, string pattern, Func<XElement> create, string contentType, out string id)
    {
        // An existing part is found by the relationship Type ending in "/comments" or
        // "/vmlDrawing"; the first match is used.
        var existing = rels.Elements(P + "Relationship").FirstOrDefault(r => ((string?)r.Attribute("Type"))?.EndsWith("/" + kind, StringComparison.Ordinal) == true);
        string folder = Path.GetDirectoryName(sheetPart)!.Replace('\\', '/');
        if (existing is not null)
        {
            id = (string)existing.Attribute("Id")!;
            // The Target is relative to the sheet part, so it is resolved as a URI against that
            // path: "../comments1.xml" from xl/worksheets/sheet1.xml gives xl/comments1.xml.
            return Uri.UnescapeDataString(new Uri(new Uri("https://package.invalid/" + sheetPart), (string)existing.Attribute("Target")!).AbsolutePath.TrimStart('/'));
        }
        int number = 1;
        string part;
        // Takes the first unused number: if xl/comments1.xml exists, the new part is
        // xl/comments2.xml.
        do part = string.Format(CultureInfo.InvariantCulture, pattern, number++); while (book.HasPart(part));
        book.AddXml(part, new XDocument(create()));
        int next = 1;
        string candidate;
        // Tries rIdNote1, rIdNote2 and so on until an id is free in this relationships part.
        do candidate = "rIdNote" + next++; while (rels.Elements().Any(r => (string?)r.Attribute("Id") == candidate));
        id = candidate;
        // The Target is written relative to the sheet's folder, so xl/comments1.xml from
        // xl/worksheets becomes "../comments1.xml".
        rels.Add(new XElement(P + "Relationship", new XAttribute("Id", id), new XAttribute("Type", Relationships + kind),
            new XAttribute("Target", Path.GetRelativePath(folder, part).Replace('\\', '/'))));
        // Without a content-type override, the new part is not recognised as comments or VML. Part
        // names in the override are absolute, hence the leading slash.
        book.Xml("[Content_Types].xml").Root!.Add(new XElement(C + "Override", new XAttribute("PartName", "/" + part), new XAttribute("ContentType", contentType)));
        return part;
    }
}
