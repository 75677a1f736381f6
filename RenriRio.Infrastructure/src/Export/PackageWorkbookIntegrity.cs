using System.IO.Compression;
using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

/// <summary>Checks on the source BOQ workbooks a package copies and on the linked copies it wrote.</summary>
internal static class PackageWorkbookIntegrity
{
    static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace Office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Package = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Source workbooks carrying a digital signature (an XML package signature or a signed VBA project).</summary>
    public static string[] SignedSources(IEnumerable<string> sources) => sources.Where(File.Exists).Where(source =>
    {
        try
        {
            using var zip = ZipFile.OpenRead(source);
            return zip.Entries.Any(e => e.FullName.StartsWith("_xmlsignatures/", StringComparison.OrdinalIgnoreCase)
                || e.FullName.StartsWith("xl/vbaProjectSignature", StringComparison.OrdinalIgnoreCase));
        }
        catch (InvalidDataException) { return false; }
    }).ToArray();

    /// <summary>
    /// Every linked copy must exist inside the package folder, open as a workbook, and hold each managed
    /// rate formula in the cell it was written to. Validation rows that could not be linked are reported.
    /// </summary>
    public static void Validate(ExternalBoqExportResult result, string breakdownPath, string? packageFolder, ProjectState state, List<string> warnings)
    {
        string? root = packageFolder is null ? null : Path.GetFullPath(packageFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string file in result.Files)
        {
            if (!File.Exists(file)) throw new InvalidDataException("A linked BOQ copy was not written: " + file);
            if (root is not null && !Path.GetFullPath(file).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A linked BOQ copy lies outside the package: " + file);
        }
        foreach (var copy in result.ManagedLinks.GroupBy(link => link.CopyPath, StringComparer.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(copy.Key);
            foreach (var part in copy.GroupBy(link => link.WorksheetPart, StringComparer.OrdinalIgnoreCase))
            {
                var entry = zip.GetEntry(part.Key) ?? throw new InvalidDataException("A linked BOQ worksheet is missing from " + Path.GetFileName(copy.Key) + ": " + part.Key);
                using var stream = entry.Open();
                var cells = XDocument.Load(stream).Descendants(Main + "c")
                    .GroupBy(c => (string?)c.Attribute("r") ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                foreach (var link in part)
                    if (!cells.TryGetValue(link.SourceCell, out var cell) || cell.Element(Main + "f")?.Value.TrimStart('=') != link.Formula.TrimStart('='))
                        throw new InvalidDataException($"The rate link {link.SourceSheet}!{link.SourceCell} in {Path.GetFileName(copy.Key)} does not hold its formula.");
            }
            // A copy linked to the breakdown must name it by a relative path, so the pair still
            // links after the package folder is moved.
            if (copy.Any(link => link.BreakdownPath.Length > 0))
                foreach (var rels in zip.Entries.Where(e => e.FullName.StartsWith("xl/externalLinks/_rels/", StringComparison.Ordinal)))
                {
                    using var stream = rels.Open();
                    foreach (var target in XDocument.Load(stream).Root!.Elements(Package + "Relationship").Attributes("Target"))
                        if (Path.IsPathRooted(Uri.UnescapeDataString(target.Value)))
                            throw new InvalidDataException("A linked BOQ copy refers to its breakdown by an absolute path: " + Path.GetFileName(copy.Key));
                }
        }
        int unlinked = result.Validation.Count(row => row.LinkStatus == "Source rate preserved");
        if (unlinked > 0)
            warnings.Add($"{unlinked:N0} BOQ row(s) of {state.ProjectName} kept their source rate; review them against {Path.GetFileName(breakdownPath)}.");
    }
}
