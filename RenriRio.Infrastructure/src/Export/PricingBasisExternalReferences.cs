/*
 * Rewrites sheet references in a pricing basis workbook package so that references to a renamed
 * sheet follow the new name, and references to breakdown workbook sheets become external links. It
 * then stamps the basis with a hidden defined name recording which breakdown it belongs to.
 * Convert runs one regex replacement over every cell, validation-style and defined-name formula.
 * The first external hit lazily adds one external link part, whose index is reused for the rest of
 * the call. VerifyOwner later reads the stamp back to refuse overwriting a file stamped for a
 * different breakdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Deriving from IOException lets existing IOException handlers catch it.
/// </summary>
public sealed class SignedWorkbookReviewException : System.IO.IOException
{
    public SignedWorkbookReviewException(string message) : base(message) { }
}

/// <summary>Validates or refreshes linkage between Pricing Basis.xlsx and the generated breakdown workbook.</summary>
public static class PricingBasisExternalReferences
{
    private static readonly XNamespace S = QsWorkbookPackage.S;
    private static readonly XNamespace R = QsWorkbookPackage.R;
    private const string OwnerName = "_MEPX_PricingBasis_Breakdown";
    /// <summary>
    /// Group 1 captures a sheet prefix before '!', either a quoted name with doubled apostrophes or
    /// a bare identifier. The lookbehind stops matches inside longer names or after a bracket or
    /// quote. Double-quoted string literals are matched as a whole without group 1, so sheet-like
    /// text inside them stays untouched.
    /// </summary>
    private static readonly Regex Tokens = new(@"""(?:[^""]|"""")*""|(?<![\w.\]'])('(?:[^']|'')*'|[\p{L}_][\p{L}\p{N}_.]*)!", RegexOptions.CultureInvariant);
    public static void VerifyOwner(string output, string breakdownName)
    {
        // A missing file has no stamp to check, so a fresh export may proceed.
        if (!File.Exists(output)) return;
        var value = QsWorkbookPackage.Open(output).Xml("xl/workbook.xml").Descendants(S + "definedName").SingleOrDefault(n => (string?)n.Attribute("name") == OwnerName)?.Value;
        // The stamp is stored as a quoted formula string, so the comparison applies the same
        // quoting. An absent stamp yields null and fails.
        if (value != QuoteValue(breakdownName))
            throw new IOException("Pricing Basis.xlsx already belongs to another workbook or is not a generated output. Choose a separate export folder; the existing file was preserved.");
    }

    public static void Convert(QsWorkbookPackage basis, string previousName, string newName, QsWorkbookPackage breakdown, string breakdownName)
        => Convert(basis, previousName, newName, breakdown.Sheets.Select(s => s.Name), breakdownName);

    public static void Convert(QsWorkbookPackage basis, string previousName, string newName, IEnumerable<string> breakdownSheets, string breakdownName)
    {
        // The renamed sheet is excluded so its references stay local instead of becoming external
        // links. Matching ignores case, as sheet names do.
        var externalNames = new HashSet<string>(breakdownSheets.Where(n => n != newName), StringComparer.OrdinalIgnoreCase);
        int? externalIndex = null;
        string Convert(string formula) => Tokens.Replace(formula, match =>
        {
            if (!match.Groups[1].Success) return match.Value;
            var token = match.Groups[1].Value;
            string raw = token.StartsWith('\'') ? token[1..^1].Replace("''", "'", StringComparison.Ordinal) : token;
            // Example: with previousName Old and newName It's, Old!A1 becomes 'It''s'!A1.
            if (raw.Equals(previousName, StringComparison.OrdinalIgnoreCase)) return Sheet(newName) + "!";
            if (!externalNames.Contains(raw)) return match.Value;
            // For a breakdown sheet Summary with no existing external references, Summary!A1
            // becomes '[1]Summary'!A1, and later hits reuse index 1.
            externalIndex ??= AddExternalBook(basis, breakdownName, externalNames);
            return Sheet("[" + externalIndex + "]" + raw) + "!";
        });
        foreach (var sheet in basis.Sheets)
            foreach (var f in basis.Xml(sheet.XmlPath).Descendants().Where(e => e.Name.LocalName is "f" or "formula" or "formula1" or "formula2")) f.Value = Convert(f.Value);
        var workbook = basis.Xml("xl/workbook.xml").Root!;
        var defined = workbook.Element(S + "definedNames");
        if (defined == null) { defined = new XElement(S + "definedNames"); workbook.Element(S + "sheets")!.AddAfterSelf(defined); }
        // Any earlier stamp is a string literal, which the regex passes through unchanged, so
        // converting it before removal does no harm.
        foreach (var name in defined.Elements()) name.Value = Convert(name.Value);
        // Removing existing stamps first leaves exactly one owner name.
        defined.Elements().Where(n => (string?)n.Attribute("name") == OwnerName).Remove();
        defined.Add(new XElement(S + "definedName", new XAttribute("name", OwnerName), new XAttribute("hidden", 1), QuoteValue(breakdownName)));
    }
    private static string Sheet(string name)
        => "'" + name.Replace("'", "''", StringComparison.Ordinal) + "'";
    private static string QuoteValue(string value)
        => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    private static int AddExternalBook(QsWorkbookPackage book, string fileName, IEnumerable<string> sheets)
    {
        var workbook = book.Xml("xl/workbook.xml").Root!;
        var references = workbook.Element(S + "externalReferences");
        if (references == null)
        {
            references = new(S + "externalReferences");
            // externalReferences must precede these elements in the workbook schema order. It is
            // inserted before the first one present, or appended if none is.
            var next = workbook.Elements().FirstOrDefault(e => e.Name.LocalName is "definedNames" or "calcPr" or "oleSize" or "customWorkbookViews" or "pivotCaches" or "extLst");
            if (next == null) workbook.Add(references); else next.AddBeforeSelf(references);
        }
        // The new entry's 1-based position becomes the [n] index used in formulas.
        int number = references.Elements().Count() + 1;
        var part = "xl/externalLinks/pricingBasis" + number + ".xml";
        if (book.HasPart(part)) throw new InvalidDataException("Duplicate Pricing Basis external link part.");
        var rels = book.Xml("xl/_rels/workbook.xml.rels").Root!;
        var ns = rels.Name.Namespace;
        string id = "rIdBasisBreakdown" + number;
        while (rels.Elements().Any(e => (string?)e.Attribute("Id") == id)) id += "_";
        // Dropping the leading xl/ makes the target relative to the workbook part.
        rels.Add(new XElement(ns + "Relationship", new XAttribute("Id", id), new XAttribute("Type", R.NamespaceName + "/externalLink"), new XAttribute("Target", part[3..])));
        references.Add(new XElement(S + "externalReference", new XAttribute(R + "id", id)));
        book.AddXml(part, new XDocument(new XElement(S + "externalLink", new XElement(S + "externalBook", new XAttribute(R + "id", "rId1"), new XElement(S + "sheetNames", sheets.Select(n => new XElement(S + "sheetName", new XAttribute("val", n))))))));
        // The breakdown file name is URI-escaped and marked External, giving a relative link to
        // that file.
        book.AddXml("xl/externalLinks/_rels/" + Path.GetFileName(part) + ".rels", new XDocument(new XElement(ns + "Relationships", new XElement(ns + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", R.NamespaceName + "/externalLinkPath"), new XAttribute("Target", Uri.EscapeDataString(fileName)), new XAttribute("TargetMode", "External")))));
        var types = book.Xml("[Content_Types].xml").Root!;
        // The override registers a content type for the new part in the package.
        types.Add(new XElement(types.Name.Namespace + "Override", new XAttribute("PartName", "/" + part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.externalLink+xml")));
        return number;
    }
}
