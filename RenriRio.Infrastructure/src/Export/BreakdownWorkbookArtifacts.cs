/*
 * Decides where the Pricing Basis workbook goes and checks that a finished export pair is
 * consistent. PricingBasisPath chooses between the template 2 exporter, passing a flag for Arabic
 * profiles, and the default integrator. Validate opens the basis as a zip package and collects its
 * external-link targets and cached sheet names. It compares them with the Breakdown's filename and
 * worksheet list and throws at the first mismatch.
 */
using System.IO.Compression;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

/// <summary>Validates and names the complementary workbooks emitted by one export attempt.</summary>
public static class BreakdownWorkbookArtifacts
{
    public const int CurrentVersion = 5;

    public static string PricingBasisPath(ProjectState project, string breakdown) =>
        Template2WorkbookExporter.Selected(project)
            ? Template2PricingBasisExporter.OutputPath(breakdown,
                project.QsProfile.Language == "ar")
            : PricingBasisWorkbookIntegrator.OutputPath(breakdown);

    /// <summary>Requires both workbooks and at least one package-owned cross-workbook formula.</summary>
    public static void Validate(string breakdown, string basis)
    {
        // A missing file of either kind stops validation before any package is opened.
        foreach (var path in new[] { breakdown, basis })
            if (!File.Exists(path))
                throw new FileNotFoundException(
                    "Required export workbook was not created: " + path +
                    ". Retry the export; if repeated, restore the selected template installation.", path);
        // The ownership check receives only the Breakdown's bare filename and runs before any
        // package parsing.
        PricingBasisExternalReferences.VerifyOwner(basis, Path.GetFileName(breakdown));
        var book = QsWorkbookPackage.Open(basis);
        var breakdownSheets = QsWorkbookPackage.ReadSheetNames(breakdown).ToHashSet(StringComparer.OrdinalIgnoreCase);
        using var package = ZipFile.OpenRead(basis);
        // Only the .rels parts under xl/externalLinks/ carry the linked file path. Targets are
        // URL-unescaped, so "My%20Book.xlsx" is compared as "My Book.xlsx".
        var links = package.Entries.Where(entry => entry.FullName.StartsWith("xl/externalLinks/", StringComparison.Ordinal)
                && entry.FullName.EndsWith(".rels", StringComparison.Ordinal))
            .SelectMany(entry =>
            {
                using var stream = entry.Open();
                return XDocument.Load(stream).Root!.Elements()
                    .Where(rel => ((string?)rel.Attribute("Type"))?.EndsWith(
                        "/externalLinkPath", StringComparison.Ordinal) == true)
                    .Select(rel => Uri.UnescapeDataString((string)rel.Attribute("Target")!))
                    .ToArray();
            }).ToArray();
        // This fails in two cases. In the first, a formula uses an external index such as
        // "[1]Sheet!A1" but no link exists. In the second, a link targets anything other than the
        // Breakdown's exact filename, compared ordinally. The && binds before the ||.
        if (book.Sheets.SelectMany(sheet => book.Xml(sheet.XmlPath)
                    .Descendants(QsWorkbookPackage.S + "f"))
                .Any(formula => Regex.IsMatch(formula.Value, @"\[\d+\]")) && links.Length == 0
            || links.Any(link => link != Path.GetFileName(breakdown)))
            throw new InvalidDataException("Pricing Basis must reference its corresponding Breakdown using a relative filename: " + basis);
        foreach (var entry in package.Entries.Where(entry =>
            entry.FullName.StartsWith("xl/externalLinks/", StringComparison.Ordinal)
            && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)))
        {
            using var stream = entry.Open();
            // Every cached sheetName must match a Breakdown worksheet, with case ignored.
            if (XDocument.Load(stream).Descendants(QsWorkbookPackage.S + "sheetName")
                .Any(name => !breakdownSheets.Contains((string)name.Attribute("val")!)))
                throw new InvalidDataException(
                    "Pricing Basis references a missing Breakdown worksheet: " + basis);
        }
        // A basis with no formula in any sheet is rejected.
        if (!book.Sheets.Any(sheet => book.Xml(sheet.XmlPath).Descendants(QsWorkbookPackage.S + "f").Any()))
            throw new InvalidDataException("Pricing Basis formulas are missing: " + basis);
    }
}
