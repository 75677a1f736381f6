/*
 * Links a priced BOQ workbook copy to its unit rates. It does this either by appending one rate
 * worksheet per discipline into the open workbook package, or by adding an external-workbook link
 * part whose cached values mirror a breakdown workbook. It then builds the formula text that
 * reaches a target cell through that link. It also works out where source BOQ files land under an
 * output root: relative folders are kept, paths that leave the root are refused, and name clashes
 * are settled by content hash. The workbook, relationship and content-type documents passed in are
 * changed in place, while new parts are written straight into the archive. A final check writes a
 * review JSON and throws when required rows stayed unlinked.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using ExcelDataReader;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Infrastructure.Export;

internal static partial class SourcePreservingBoqLinker
{
    private static void ThrowOnMissingRequiredLinks(IEnumerable<OriginalBoqValidationRow> validation, string outputRoot)
    {
        // A row counts as missing unless it has one of the two formula link statuses; rows marked
        // for commercial scope review are exempt whatever their link status.
        var missing = validation.Where(row => row.LinkStatus is not ("External formula linked" or "Formula linked") &&
            row.MatchStatus != "Commercial scope review").ToArray();
        if (missing.Length == 0) return;
        var reviewPath = Path.Combine(outputRoot, "BOQ linkage review.json");
        // The full list goes to disk before throwing, so the exception message can stop at 20 rows
        // and still point to every failure; an existing review file is overwritten.
        File.WriteAllText(reviewPath, JsonSerializer.Serialize(missing, new JsonSerializerOptions { WriteIndented = true }));
        throw new InvalidDataException($"Priced BOQ export is incomplete: {missing.Length:N0} required source occurrence(s) could not be linked to a Final Unit Rate. " +
            string.Join(Environment.NewLine, missing.Take(20).Select(row => $"{row.SourceFile} · {row.SourceSheet}!{row.SourceRow}: {row.Notes}")) +
            Environment.NewLine + "Full review: " + reviewPath);
    }

    private static string ExternalFormula(int externalBookIndex, BreakdownRateTarget target)
    {
        // Single quotes are doubled because the sheet name sits inside a quoted reference.
        // Example: index 1, sheet "Bob's", cell "d12" gives '[1]Bob''s'!$D$12.
        var sheet = target.SheetName.Replace("'", "''", StringComparison.Ordinal);
        // The cell reference is split into its leading letters (column) and everything after them
        // (row), and both parts are made absolute.
        var column = new string(target.CellReference.TakeWhile(char.IsLetter).ToArray());
        var row = new string(target.CellReference.SkipWhile(char.IsLetter).ToArray());
        return $"'[{externalBookIndex}]{sheet}'!${column.ToUpperInvariant()}${row}";
    }

    /// <summary>
    /// Returns the 1-based position of the new externalReference, which ExternalFormula uses as the
    /// bracketed book index.
    /// </summary>
    private static int EnsureExternalWorkbookLink(ZipArchive archive, XDocument workbook, XDocument workbookRelationships,
        XDocument contentTypes, string boqCopyPath, string breakdownPath, IReadOnlyCollection<BreakdownRateTarget> targets)
    {
        var workbookRoot = workbook.Root ?? throw new InvalidDataException("Workbook has no root element.");
        var relationshipsRoot = workbookRelationships.Root ?? throw new InvalidDataException("Workbook relationship package has no root element.");
        var contentTypesRoot = contentTypes.Root ?? throw new InvalidDataException("Workbook content type package has no root element.");
        var references = workbookRoot.Element(Main + "externalReferences");
        if (references is null)
        {
            references = new XElement(Main + "externalReferences");
            // InsertWorkbookChild places the new element ahead of later workbook children, because
            // the element sequence is ordered.
            InsertWorkbookChild(workbookRoot, references);
        }

        // With two external references already present, the new one becomes index 3.
        var externalReferenceIndex = references.Elements(Main + "externalReference").Count() + 1;
        var relationshipId = NextRelationshipId(relationshipsRoot.Elements(PackageRelationships + "Relationship")
            .Select(node => (string?)node.Attribute("Id") ?? string.Empty).ToHashSet(StringComparer.Ordinal));
        // Existing entry names are compared case-insensitively, so the new link part cannot
        // collide with an existing archive entry.
        var externalEntry = NextExternalLinkEntry(archive.Entries.Select(entry => entry.FullName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase));
        var externalFileName = Path.GetFileName(externalEntry);
        var externalRelationshipEntry = "xl/externalLinks/_rels/" + externalFileName + ".rels";

        relationshipsRoot.Add(new XElement(PackageRelationships + "Relationship",
            new XAttribute("Id", relationshipId),
            new XAttribute("Type", ExternalLinkRelationship),
            new XAttribute("Target", externalEntry[3..])));
        references.Add(new XElement(Main + "externalReference", new XAttribute(OfficeRelationships + "id", relationshipId)));

        var sheetNames = QsWorkbookPackage.ReadSheetNames(breakdownPath);
        var targetLookup = targets.ToLookup(target => target.SheetName, StringComparer.OrdinalIgnoreCase);
        // Fails when there are no targets at all, or when any target names a sheet the breakdown
        // workbook does not contain.
        if (targets.Count == 0 || targetLookup.Any(group => !sheetNames.Contains(group.Key, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException("The external pricing target worksheet is missing.");

        var dataSet = new XElement(Main + "sheetDataSet");
        // One sheetData is written per breakdown sheet, in workbook order, with sheetId set to its
        // zero-based position so it lines up with the sheetNames list. Sheets without targets get
        // an empty sheetData.
        for (var sheetIndex = 0; sheetIndex < sheetNames.Count; sheetIndex++)
        {
            var sheetData = new XElement(Main + "sheetData", new XAttribute("sheetId", sheetIndex));
            // Only targets with a cached rate not flagged blank get a cached cell. They are
            // grouped into rows in ascending row order, and cells keep their input order within a
            // row.
            foreach (var rateGroup in targetLookup[sheetNames[sheetIndex]].Where(target => target.CachedRate.HasValue && !target.CachedRateIsBlank)
                .GroupBy(target => target.Row).OrderBy(group => group.Key))
            {
                sheetData.Add(new XElement(Main + "row", new XAttribute("r", rateGroup.Key),
                    rateGroup.Select(target =>
                        new XElement(Main + "cell", new XAttribute("r", target.CellReference),
                            new XElement(Main + "v", target.CachedRate!.Value)))));
            }
            dataSet.Add(sheetData);
        }

        // rId1 is safe here because it refers to the link part's own, newly created relationship
        // part.
        var externalLink = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(Main + "externalLink", new XElement(Main + "externalBook",
                new XAttribute(OfficeRelationships + "id", "rId1"),
                new XElement(Main + "sheetNames", sheetNames.Select(name => new XElement(Main + "sheetName", new XAttribute("val", name)))),
                dataSet)));
        // The external target is a relative path from the BOQ copy's folder to the breakdown
        // workbook, marked External so it is not resolved inside the package.
        var externalLinkRelationships = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(PackageRelationships + "Relationships", new XElement(PackageRelationships + "Relationship",
                new XAttribute("Id", "rId1"), new XAttribute("Type", ExternalLinkPathRelationship),
                new XAttribute("Target", ExternalRelationshipTarget(boqCopyPath, breakdownPath)),
                new XAttribute("TargetMode", "External"))));
        WriteNew(archive, externalEntry, externalLink);
        WriteNew(archive, externalRelationshipEntry, externalLinkRelationships);

        var partName = "/" + externalEntry;
        // The content-type override is added only when no override for this part name exists yet.
        if (!contentTypesRoot.Elements(ContentTypes + "Override").Any(node =>
                string.Equals((string?)node.Attribute("PartName"), partName, StringComparison.OrdinalIgnoreCase)))
            contentTypesRoot.Add(new XElement(ContentTypes + "Override",
                new XAttribute("PartName", partName), new XAttribute("ContentType", ExternalLinkContentType)));
        return externalReferenceIndex;
    }

    private static void InsertWorkbookChild(XElement workbookRoot, XElement child)
    {
        // The new child is inserted before the first of these elements, which follow
        // externalReferences in the workbook sequence. If none are present, it is appended.
        var firstOptional = workbookRoot.Elements().FirstOrDefault(element => element.Name.LocalName is
            "definedNames" or "calcPr" or "extLst" or "oleSize" or "customWorkbookViews" or "pivotCaches" or
            "smartTagPr" or "smartTagTypes" or "webPublishing" or "fileRecoveryPr" or "webPublishObjects");
        if (firstOptional is null) workbookRoot.Add(child);
        else firstOptional.AddBeforeSelf(child);
    }

    private static string ExternalRelationshipTarget(string boqCopyPath, string breakdownPath)
    {
        // Example: a copy at C:\out\BOQ\a.xlsx and a breakdown at C:\out\Rates Book.xlsx give
        // "../Rates%20Book.xlsx". Dot segments stay unescaped so the relative steps survive.
        var relative = Path.GetRelativePath(Path.GetDirectoryName(boqCopyPath)!, breakdownPath).Replace('\\', '/');
        return string.Join('/', relative.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(segment => segment is "." or ".." ? segment : Uri.EscapeDataString(segment)));
    }

    internal static string ResolveBoqRelativePath(string sourcePath, string storedRelativePath, string projectRoot, bool preserveContainers = false)
    {
        // The path relative to the project root is preferred when the source lies below an
        // existing root; otherwise the stored relative path is used.
        var captured = !string.IsNullOrWhiteSpace(projectRoot) && Directory.Exists(projectRoot) && IsBelow(sourcePath, projectRoot)
            ? Path.GetRelativePath(projectRoot, sourcePath) : storedRelativePath;
        // Empty or rooted paths fall back to the bare file name, so the result never carries a
        // drive or absolute prefix.
        if (string.IsNullOrWhiteSpace(captured) || Path.IsPathRooted(captured))
            captured = Path.GetFileName(sourcePath);
        // "." and ".." segments are discarded so the result cannot climb out of whatever folder it
        // is later combined with.
        var parts = captured.Replace('/', Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .Where(part => part != "." && part != "..").ToList();
        if (parts.Count == 0) parts.Add(Path.GetFileName(sourcePath));
        // A leading BOQ container folder is dropped unless preserveContainers is set. Example:
        // "BOQs/Tower A/bill.xlsx" becomes "Tower A/bill.xlsx" when the first segment's compact
        // key matches the list.
        if (!preserveContainers && parts.Count > 1 && IsBoqContainer(parts[0])) parts.RemoveAt(0);
        // Guarantees the path ends in the source file name, appending it when the captured path
        // named a folder or another file.
        if (!parts[^1].Equals(Path.GetFileName(sourcePath), StringComparison.OrdinalIgnoreCase)) parts.Add(Path.GetFileName(sourcePath));
        return Path.Combine(parts.ToArray());
    }

    private static bool IsBoqContainer(string value) => TextNormalizer.CompactKey(value) is
        "boq" or "boqs" or "billofquantities" or "billsofquantities" or "billsquantity" or "مقايسات" or "المقايسات";

    private static string SafeDestination(string outputRoot, string relative)
    {
        // Appending a separator to the root stops a sibling such as "out2" from passing the prefix
        // check for "out".
        var root = Path.GetFullPath(outputRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var destination = Path.GetFullPath(Path.Combine(outputRoot, relative));
        if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A source-relative BOQ path escaped the package root.");
        return destination;
    }

    private static string ResolveCollision(string destination, string source)
    {
        if (!File.Exists(destination)) return destination;
        // A destination with identical SHA-256 content is reused, so the same file is not copied
        // twice.
        if (FileHash(destination).Equals(FileHash(source), StringComparison.Ordinal)) return destination;
        var folder = new DirectoryInfo(Path.GetDirectoryName(source) ?? string.Empty).Name;
        // Otherwise the file goes under a subfolder named after the source's parent folder, or
        // "Source" if that name is blank.
        var disambiguated = Path.Combine(Path.GetDirectoryName(destination)!, string.IsNullOrWhiteSpace(folder) ? "Source" : folder);
        var candidate = Path.Combine(disambiguated, Path.GetFileName(source));
        // Further clashes move to "Source 2", "Source 3" and so on inside that subfolder until a
        // free path is found.
        for (var number = 2; File.Exists(candidate);)
            candidate = Path.Combine(disambiguated, $"Source {number++}", Path.GetFileName(source));
        return candidate;
    }

    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool IsBelow(string path, string root)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator stops a prefix match on a partial folder name; the comparison
        // ignores case.
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a map from item id to the sheet and row holding its rate. Only Mechanical and
    /// Electrical items get a sheet, and the sheets are added in enum order.
    /// </summary>
    private static Dictionary<Guid, (string SheetName, int Row)> AddBreakdownRateSheets(
        ZipArchive archive, XDocument workbook, XDocument relationships, XDocument contentTypes,
        IReadOnlyList<BoqItem> items, string currency)
    {
        var map = new Dictionary<Guid, (string, int)>();
        var sheetNames = workbook.Descendants(Main + "sheet").Select(sheet => (string?)sheet.Attribute("name") ?? string.Empty).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var relationshipIds = relationships.Root!.Elements(PackageRelationships + "Relationship").Select(node => (string?)node.Attribute("Id") ?? string.Empty).ToHashSet(StringComparer.Ordinal);
        var entries = archive.Entries.Select(entry => entry.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // New sheet ids continue past the current maximum; a workbook with no sheets starts at 1.
        var sheetId = workbook.Descendants(Main + "sheet").Select(sheet => (uint?)sheet.Attribute("sheetId") ?? 0).DefaultIfEmpty(0u).Max() + 1;
        var sheets = workbook.Root!.Element(Main + "sheets") ?? throw new InvalidDataException("Workbook has no sheets collection.");
        foreach (var discipline in items.GroupBy(item => item.Discipline).Where(group => group.Key is MepDiscipline.Mechanical or MepDiscipline.Electrical).OrderBy(group => group.Key))
        {
            var sheetName = UniqueSheetName(discipline.Key == MepDiscipline.Mechanical ? "Mechanical Breakdown" : "Electrical Breakdown", sheetNames);
            var relationshipId = NextRelationshipId(relationshipIds);
            var entry = NextWorksheetEntry(entries);
            // Sorting by section and then description fixes which row each item id maps to.
            var ordered = discipline.OrderBy(item => item.Section).ThenBy(item => item.Description).ToArray();
            var document = BuildRateWorksheet(sheetName, ordered, map, currency);
            WriteNew(archive, entry, document);
            // Each sheet needs a workbook relationship, a sheets entry that references it, and a
            // content-type override; without all three, the part is not reachable as a worksheet.
            relationships.Root.Add(new XElement(PackageRelationships + "Relationship", new XAttribute("Id", relationshipId), new XAttribute("Type", WorksheetRelationship), new XAttribute("Target", entry[3..])));
            sheets.Add(new XElement(Main + "sheet", new XAttribute("name", sheetName), new XAttribute("sheetId", sheetId++), new XAttribute(OfficeRelationships + "id", relationshipId)));
            contentTypes.Root!.Add(new XElement(ContentTypes + "Override", new XAttribute("PartName", "/" + entry), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
        }
        return map;
    }

    /// <summary>
    /// Row 1 is a title, row 2 holds the headers, and items start at row 3. Map entries are written
    /// as each row is emitted, overwriting any earlier entry for the same id.
    /// </summary>
    private static XDocument BuildRateWorksheet(string sheetName, IReadOnlyList<BoqItem> items, IDictionary<Guid, (string, int)> map, string currency)
    {
        // Inline strings keep the new sheet independent of the workbook's shared string table.
        static XElement Text(string reference, string value) =>
            new(Main + "c", new XAttribute("r", reference), new XAttribute("t", "inlineStr"), new XElement(Main + "is", new XElement(Main + "t", value)));

        static XElement Number(string reference, decimal value) =>
            new(Main + "c", new XAttribute("r", reference), new XElement(Main + "v", value.ToString(CultureInfo.InvariantCulture)));

        var sheetData = new XElement(Main + "sheetData");
        sheetData.Add(Row(1, Text("A1", "MEP RalviNo — " + sheetName)));
        sheetData.Add(Row(2, Text("A2", "Canonical Item ID"), Text("B2", "Description"), Text("C2", "Unit"), Text("D2", "Unit Rate " + currency)));
        var sourceRow = 3;
        foreach (var item in items)
        {
            map[item.Id] = (sheetName, sourceRow);
            sheetData.Add(Row(sourceRow, Text($"A{sourceRow}", item.Id.ToString("D")), Text($"B{sourceRow}", item.Description), Text($"C{sourceRow}", item.Unit), Number($"D{sourceRow}", item.FinalUnitRate)));
            sourceRow++;
        }
        // Five items give lastRow 7. With no items it stays 2, so the dimension and the autoFilter
        // still cover the header row.
        var lastRow = Math.Max(2, items.Count + 2);
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement(Main + "worksheet",
            new XElement(Main + "dimension", new XAttribute("ref", $"A1:D{lastRow}")),
            new XElement(Main + "sheetViews", new XElement(Main + "sheetView", new XAttribute("workbookViewId", 0))),
            new XElement(Main + "cols", new XElement(Main + "col", new XAttribute("min", 1), new XAttribute("max", 1), new XAttribute("width", 38), new XAttribute("customWidth", 1)), new XElement(Main + "col", new XAttribute("min", 2), new XAttribute("max", 2), new XAttribute("width", 64), new XAttribute("customWidth", 1)), new XElement(Main + "col", new XAttribute("min", 3), new XAttribute("max", 4), new XAttribute("width", 18), new XAttribute("customWidth", 1))),
            sheetData,
            new XElement(Main + "autoFilter", new XAttribute("ref", $"A2:D{lastRow}"))));
    }
}
