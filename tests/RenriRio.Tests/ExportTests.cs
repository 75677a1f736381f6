/*
 * Builds small xlsx packages by hand with QsWorkbookPackage and checks two export guards. One test
 * rewrites pricing-basis formulas that point at breakdown sheets into an external link owned by a
 * given workbook, then saves and reopens the file. The other checks that a linked export accepts
 * only its registered destination folder and paths inside it.
 */
using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using Xunit;

namespace RenriRio.Tests;

public sealed partial class ExportTests : IDisposable
{
    static readonly XNamespace S = QsWorkbookPackage.S, R = QsWorkbookPackage.R;
    /// <summary>
    /// These are the standard Open Packaging Conventions namespaces for relationship parts and for
    /// [Content_Types].xml.
    /// </summary>
    static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace C = "http://schemas.openxmlformats.org/package/2006/content-types";
    readonly string folder = Directory.CreateTempSubdirectory("renririo-export-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A plain xlsx as spreadsheet programs save it: shared strings, a calc chain, one row list a sheet.</summary>
    static string Workbook(string path, IReadOnlyList<string> names, Func<int, IEnumerable<XElement>> rows, params string[] shared)
    {
        var book = QsWorkbookPackage.Create();
        // Only default content types for rels and xml are listed, so a part added later, such as
        // an external link, needs its own entry.
        var types = new XElement(C + "Types",
            new XElement(C + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(C + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")));
        var relationships = new XElement(P + "Relationships");
        var sheets = new XElement(S + "sheets");
        for (int index = 0; index < names.Count; index++)
        {
            // The same rId ties each sheet element in workbook.xml to its relationship: sheet n
            // gets rIdn and worksheets/sheetn.xml.
            string id = "rId" + (index + 1);
            sheets.Add(new XElement(S + "sheet", new XAttribute("name", names[index]), new XAttribute("sheetId", index + 1), new XAttribute(R + "id", id)));
            relationships.Add(new XElement(P + "Relationship", new XAttribute("Id", id), new XAttribute("Type", R.NamespaceName + "/worksheet"), new XAttribute("Target", $"worksheets/sheet{index + 1}.xml")));
            book.AddXml($"xl/worksheets/sheet{index + 1}.xml", new XDocument(new XElement(S + "worksheet", new XElement(S + "sheetData", rows(index)))));
        }
        // rIdStrings cannot collide with the numbered sheet ids.
        relationships.Add(new XElement(P + "Relationship", new XAttribute("Id", "rIdStrings"), new XAttribute("Type", R.NamespaceName + "/sharedStrings"), new XAttribute("Target", "sharedStrings.xml")));
        book.AddXml("[Content_Types].xml", new XDocument(types));
        book.AddXml("_rels/.rels", new XDocument(new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))));
        book.AddXml("xl/workbook.xml", new XDocument(new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R.NamespaceName), sheets,
            new XElement(S + "calcPr"))));
        book.AddXml("xl/_rels/workbook.xml.rels", new XDocument(relationships));
        book.AddXml("xl/styles.xml", new XDocument(new XElement(S + "styleSheet", new XElement(S + "cellXfs", new XElement(S + "xf")))));
        book.AddXml("xl/sharedStrings.xml", new XDocument(new XElement(S + "sst", shared.Select(text => new XElement(S + "si", new XElement(S + "t", text))))));
        book.AddXml("xl/calcChain.xml", new XDocument(new XElement(S + "calcChain")));
        book.Save(path);
        return path;
    }

    static XElement Row(int number, params XElement[] cells) => new(S + "row", new XAttribute("r", number), cells);
    static XElement Shared(string address, int index) => new(S + "c", new XAttribute("r", address), new XAttribute("t", "s"), new XElement(S + "v", index));
    /// <summary>
    /// A formula cell with a cached value of 0, as if it had never been recalculated.
    /// </summary>
    static XElement Formula(string address, string formula) => new(S + "c", new XAttribute("r", address), new XElement(S + "f", formula), new XElement(S + "v", 0));

    [Fact]
    public void Pricing_basis_references_to_the_breakdown_become_an_owned_external_link()
    {
        // A1 points at the breakdown sheet. B1 points at Basis itself, holds a string literal
        // containing Labour!, and then has a real Labour!C3 reference.
        string basisPath = Workbook(Path.Combine(folder, "basis.xlsx"), ["Basis"], _ =>
            [Row(1, Formula("A1", "'Mechanical works breakdown'!D8*2"), Formula("B1", "Basis!A1+\"Labour!\"&Labour!C3"))]);
        using (var basis = QsWorkbookPackage.Open(basisPath))
        {
            // References to the listed sheet names become external references to Breakdown.xlsx,
            // and references to the Basis sheet are renamed to Pricing Basis.
            PricingBasisExternalReferences.Convert(basis, "Basis", "Pricing Basis", ["Mechanical works breakdown", "Labour"], "Breakdown.xlsx");
            basis.Save(basisPath, overwrite: true, verify: true);
        }

        using var written = QsWorkbookPackage.Open(basisPath);
        var formulas = written.Xml(written.Sheets[0].XmlPath).Descendants(S + "f").Select(f => f.Value).ToArray();
        // Both external sheets map to link [1], and the quoted text inside B1 is left as it was.
        Assert.Equal(["'[1]Mechanical works breakdown'!D8*2", "'Pricing Basis'!A1+\"Labour!\"&'[1]Labour'!C3"], formulas);
        Assert.True(written.HasPart("xl/externalLinks/pricingBasis1.xml"));
        Assert.Contains(written.Xml("[Content_Types].xml").Root!.Elements(), e => (string?)e.Attribute("PartName") == "/xl/externalLinks/pricingBasis1.xml");
        // VerifyOwner passes when the link names Breakdown.xlsx and throws IOException for
        // Other.xlsx.
        PricingBasisExternalReferences.VerifyOwner(basisPath, "Breakdown.xlsx");
        Assert.Throws<IOException>(() => PricingBasisExternalReferences.VerifyOwner(basisPath, "Other.xlsx"));
        // A save that may not overwrite leaves the existing file as it was.
        Assert.Throws<IOException>(() => written.Save(basisPath));
        // The refused save leaves only basis.xlsx in the folder.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void Linked_export_refuses_a_replaced_destination_and_paths_that_leave_it()
    {
        string destination = Directory.CreateDirectory(Path.Combine(folder, "Package")).FullName;
        // The identity read here is what VerifyDestination later compares the folder against.
        var package = new LinkedExportPackage { Version = 2, Destination = destination, DirectoryIdentity = ExportDirectoryIdentity.Read(destination) };
        LinkedExportStore.VerifyDestination(package);
        // Child joins a relative path onto the destination. A path that climbs out with .. or an
        // absolute path elsewhere throws IOException.
        Assert.Equal(Path.Combine(destination, "02 - Price Breakdown", "Breakdown.xlsx"), LinkedExportStore.Child(destination, Path.Combine("02 - Price Breakdown", "Breakdown.xlsx")));
        Assert.Throws<IOException>(() => LinkedExportStore.Child(destination, Path.Combine("..", "Elsewhere", "Breakdown.xlsx")));
        Assert.Throws<IOException>(() => LinkedExportStore.Child(destination, Path.Combine(folder, "Breakdown.xlsx")));

        // A folder deleted and made again under the same name is not the registered destination.
        Directory.Delete(destination);
        Thread.Sleep(20);
        Directory.CreateDirectory(destination);
        var replaced = Assert.Throws<IOException>(() => LinkedExportStore.VerifyDestination(package));
        Assert.Contains("replaced", replaced.Message);
    }
}
