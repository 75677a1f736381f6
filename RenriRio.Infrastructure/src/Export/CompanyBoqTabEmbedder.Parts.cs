/*
 * Copies worksheets from source BOQ workbooks into a company template workbook by editing the raw
 * parts of both xlsx packages held in ZipArchive objects. MergeStyles appends a source stylesheet
 * to the destination and returns index maps, which RemapStyles then applies to each copied
 * worksheet. ConvertSharedStrings moves text out of the source shared-string table into the cells
 * themselves, SetRateFormula points confirmed rate cells at a rate sheet, and CopyPrintNames and
 * CopyContentType carry over print names and content types. The remaining helpers build unique
 * sheet names, relationship ids and part paths. Load and Write read and replace package parts.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    /// <summary>
    /// SpreadsheetML, officeDocument relationship, package relationship and content-type
    /// namespaces, used to build qualified names when querying and creating workbook XML.
    /// </summary>
    private static readonly XNamespace Main = XNamespace.Get("http://schemas.openxmlformats.org/spreadsheetml/2006/main");
    private static readonly XNamespace Office = XNamespace.Get("http://schemas.openxmlformats.org/officeDocument/2006/relationships");
    private static readonly XNamespace Package = XNamespace.Get("http://schemas.openxmlformats.org/package/2006/relationships");
    private static readonly XNamespace Types = XNamespace.Get("http://schemas.openxmlformats.org/package/2006/content-types");
    private static readonly XNamespace Map = XNamespace.Get("urn:mep-ralvino:custom-breakdown:item-map:v1");

    /// <summary>
    /// Locates one discipline's summary table on the summary sheet; the row numbers are settable so
    /// they can move when rows are inserted or removed. Capacity is the number of rows from
    /// FirstRow up to but not including TotalRow, clamped at zero: FirstRow 5 and TotalRow 9 give
    /// 4.
    /// </summary>
    private sealed class SummaryBlock
    {
        public required MepDiscipline Discipline { get; init; }
        public required int HeaderRow { get; set; }
        public required int FirstRow { get; set; }
        public required int TotalRow { get; set; }
        public required int WorkColumn { get; init; }
        public required int NameColumn { get; init; }
        public required int AmountColumn { get; init; }
        public required string WorkLabel { get; init; }
        public int Capacity => Math.Max(0, TotalRow - FirstRow);
    }

    /// <summary>
    /// One summary line to be written, made of a discipline, the sheet it refers to and the formula
    /// text for its amount.
    /// </summary>
    private sealed record SummaryEntry(MepDiscipline Discipline, string SheetName, string AmountFormula);

    /// <summary>
    /// Mutable state for one cleanup pass: the loaded summary sheet, the blocks found on it, the
    /// sheet names removed, the entries to write and running counters. Removed names are compared
    /// ignoring case, as workbook sheet names are.
    /// </summary>
    private sealed class CompanyCleanupContext
    {
        public string SummaryName { get; init; }
        public string SummaryPart { get; init; }
        public XDocument SummaryDocument { get; init; }
        public IReadOnlyList<string> SharedStrings { get; init; } = [];
        public List<SummaryBlock> SummaryBlocks { get; } = [];
        public HashSet<string> RemovedSheetNames { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<SummaryEntry> SummaryEntries { get; } = [];
        public int PermanentSheetsPreserved { get; set; }
        public int OldProjectTabsDetected { get; set; }
        public int OldProjectTabsRemoved { get; set; }
        public int OldSummaryRowsRemoved { get; set; }
        public int NewSummaryRowsCreated { get; set; }
        public int SummaryFormulasRebuilt { get; set; }
        public int RemovedExternalRateLinks { get; set; }
    }

    private sealed partial record CompanyPrintCleanupReport(
        int PermanentSheetsPreserved,
        int OldProjectTabsDetected,
        int OldProjectTabsRemoved,
        int OldSummaryRowsRemoved,
        int NewSummaryRowsCreated,
        int SummaryFormulasRebuilt,
        int RemovedExternalRateLinks,
        int PrintConfigurationProperlyRejected,
        int ImportedPrintConfigurationsRepaired,
        int RemovedExternalDefinedNames,
        int ImportedPrintConfigurationsDisabled,
        int CalculationSafelyRepaired,
        int SafelyOmittedSourceParts,
        int PreservedApplicationParts);

    /// <summary>
    /// Counts the targets that cannot be resolved, so zero means every target was found. A target
    /// counts as missing when no sheet has its name, when the sheet's relationship id has no entry
    /// in the workbook relationships, or when the worksheet has no explicit c element with that
    /// reference. ToDictionary throws on duplicate relationship ids, and SingleOrDefault throws if
    /// two sheets share a name ignoring case.
    /// </summary>
    private static int ValidateTargets(
        ZipArchive destination,
        XDocument workbook,
        XDocument relationships,
        IReadOnlyCollection<CustomTemplateRateTarget> targets)
    {
        var targetsById = relationships.Root!.Elements(Package + "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!);
        var missing = 0;
        foreach (var target in targets)
        {
            var relationshipId = (string?)workbook.Descendants(Main + "sheet")
                .SingleOrDefault(node =>
                    string.Equals((string?)node.Attribute("name"), target.SheetName, StringComparison.OrdinalIgnoreCase))
                ?.Attribute(Office + "id");
            if (relationshipId is null || !targetsById.TryGetValue(relationshipId, out var sheetTarget))
            {
                missing++;
                continue;
            }

            // Workbook relationship targets are relative to xl/workbook.xml, so they are resolved
            // against that part. The worksheet is loaded again for every target.
            var worksheet = Load(destination, ResolvePart("xl/workbook.xml", sheetTarget));
            var hasReference = worksheet.Descendants(Main + "c").Any(cell =>
                string.Equals((string?)cell.Attribute("r"), target.CellReference, StringComparison.OrdinalIgnoreCase));
            if (!hasReference) missing++;
        }

        return missing;
    }

    /// <summary>
    /// A row without its own row element is never reported as hidden. Both "1" and "true" are
    /// accepted for the hidden attribute.
    /// </summary>
    private static bool IsHiddenRow(XDocument worksheet, int rowNumber)
    {
        var hidden = (string?)worksheet.Descendants(Main + "row")
            .SingleOrDefault(node => (int?)node.Attribute("r") == rowNumber)
            ?.Attribute("hidden");
        return string.Equals(hidden, "1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(hidden, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The path is made absolute, so relative and absolute spellings of one file give the same key.
    /// Numbers use the invariant culture so the key does not change with locale.
    /// </summary>
    private static string LinkKey(string path, string sheet, int row, int column) =>
        $"{Path.GetFullPath(path)}|{sheet}|{row.ToString(CultureInfo.InvariantCulture)}|{column.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Splits the file name into runs of letters and digits and drops generic words. It then keeps
    /// the first token that contains a digit together with the token before it, or the first two
    /// tokens when none has a digit. For "Tower-A Rev3 MEP BOQ" the tokens are Tower, A and Rev3;
    /// Rev3 sits at index 2, so the label is "A Rev3". No tokens at all gives "BOQ".
    /// </summary>
    private static string BuildingLabel(string path)
    {
        var tokens = System.Text.RegularExpressions.Regex.Matches(
                Path.GetFileNameWithoutExtension(path), @"[\p{L}\p{N}]+")
            .Select(match => match.Value)
            .Where(value => !new[] { "boq", "mep", "elec", "electrical", "mech", "mechanical", "works" }
                .Contains(value, StringComparer.OrdinalIgnoreCase))
            .ToArray();
        var revisionIndex = Array.FindIndex(
            tokens,
            token => token.Any(char.IsDigit));
        var meaningful = revisionIndex >= 0
            ? tokens.Skip(Math.Max(0, revisionIndex - 1)).Take(2).ToArray()
            : tokens.Take(2).ToArray();
        var label = string.Join(" ", meaningful);
        return label.Length > 0 ? label : "BOQ";
    }

    /// <summary>
    /// Appends the source style records to the destination stylesheet and returns maps from source
    /// indexes to their new destination indexes. The order matters: fonts, fills, borders and
    /// number formats are mapped first because cellStyleXfs refer to them, and cellStyleXfs come
    /// before cellXfs because cellXfs refer to them through xfId. The dxfs map is used for
    /// conditional-format rules.
    /// </summary>
    private static StyleMap MergeStyles(ZipArchive destination, ZipArchive source, int sourceIndex)
    {
        if (source.GetEntry("xl/styles.xml") is null)
        {
            // Empty maps make RemapStyles leave every style index unchanged.
            return new StyleMap(new Dictionary<int, int>(), new Dictionary<int, int>());
        }

        if (destination.GetEntry("xl/styles.xml") is null)
        {
            throw new InvalidDataException("The company template needs a valid styles part to preserve imported BOQ formatting.");
        }

        var original = Load(source, "xl/styles.xml");
        var result = Load(destination, "xl/styles.xml");
        var numberFormats = new Dictionary<int, int>();
        var resultNumberFormats = EnsureElement(result, "numFmts");
        // Ids below 164 are built-in number formats, so copied custom formats are numbered from
        // the larger of 164 and the highest existing id plus one. With no existing formats,
        // DefaultIfEmpty(163) plus one gives 164. An existing format without an id counts as 0.
        var nextFormat = Math.Max(
            164,
            resultNumberFormats.Elements().Select(element => (int?)element.Attribute("numFmtId") ?? 0).DefaultIfEmpty(163).Max() + 1);
        foreach (var originalNumberFormat in original.Root!.Element(Main + "numFmts")?.Elements() ?? [])
        {
            // The explicit int conversion throws when a source number format has no numFmtId.
            var originalId = (int)originalNumberFormat.Attribute("numFmtId")!;
            var copiedNumberFormat = new XElement(originalNumberFormat);
            numberFormats[originalId] = nextFormat;
            copiedNumberFormat.SetAttributeValue("numFmtId", nextFormat++);
            resultNumberFormats.Add(copiedNumberFormat);
        }
        // The count attribute is rewritten to match the number of child elements after appending.
        resultNumberFormats.SetAttributeValue("count", resultNumberFormats.Elements().Count());

        var fonts = AppendChildren(original, result, "fonts", null);
        var fills = AppendChildren(original, result, "fills", null);
        var borders = AppendChildren(original, result, "borders", null);
        // Each copied record is rewritten to use destination font, fill, border and number-format
        // indexes.
        var baseStyles = AppendChildren(original, result, "cellStyleXfs", copy =>
        {
            RemapAttribute(copy, "fontId", fonts);
            RemapAttribute(copy, "fillId", fills);
            RemapAttribute(copy, "borderId", borders);
            RemapAttribute(copy, "numFmtId", numberFormats);
        });

        var cellStyles = AppendChildren(original, result, "cellXfs", copy =>
        {
            RemapAttribute(copy, "xfId", baseStyles);
            RemapAttribute(copy, "numFmtId", numberFormats);
            RemapAttribute(copy, "fontId", fonts);
            RemapAttribute(copy, "fillId", fills);
            RemapAttribute(copy, "borderId", borders);
        });
        var differentialStyles = AppendChildren(original, result, "dxfs", null);

        var destinationStyles = EnsureElement(result, "cellStyles");
        foreach (var originalStyle in original.Root!.Element(Main + "cellStyles")?.Elements() ?? [])
        {
            var copy = new XElement(originalStyle);
            RemapAttribute(copy, "xfId", baseStyles);
            var originalName = (string?)copy.Attribute("name") ?? "Style";
            // A copied named style that clashes with a destination name is renamed with the source
            // index, so "Normal" from source 2 becomes "BOQ2 Normal". The new name is not checked
            // again.
            if (destinationStyles.Elements().Any(element => (string?)element.Attribute("name") == originalName))
            {
                copy.SetAttributeValue("name", "BOQ" + sourceIndex + " " + originalName);
            }

            destinationStyles.Add(copy);
        }
        destinationStyles.SetAttributeValue("count", destinationStyles.Elements().Count());
        Write(destination, "xl/styles.xml", result);
        return new StyleMap(cellStyles, differentialStyles);
    }

    /// <summary>
    /// Cell and row s attributes and column style attributes index cellXfs, so they use the
    /// cell-style map. cfRule dxfId indexes dxfs and uses the differential map.
    /// </summary>
    private static void RemapStyles(XDocument worksheet, StyleMap mapping)
    {
        foreach (var cell in worksheet.Descendants(Main + "c"))
        {
            RemapAttribute(cell, "s", mapping.CellStyles);
        }

        foreach (var row in worksheet.Descendants(Main + "row"))
        {
            RemapAttribute(row, "s", mapping.CellStyles);
        }

        foreach (var column in worksheet.Descendants(Main + "col"))
        {
            RemapAttribute(column, "style", mapping.CellStyles);
        }

        foreach (var rule in worksheet.Descendants(Main + "cfRule"))
        {
            RemapAttribute(rule, "dxfId", mapping.DifferentialStyles);
        }
    }

    /// <summary>
    /// An attribute that is missing or holds an id not in the map is left as it is. A value that is
    /// not an integer makes the int conversion throw.
    /// </summary>
    private static void RemapAttribute(
        XElement element,
        string name,
        IReadOnlyDictionary<int, int> mapping)
    {
        if ((int?)element.Attribute(name) is { } id && mapping.TryGetValue(id, out var replacement))
        {
            element.SetAttributeValue(name, replacement);
        }
    }

    /// <summary>
    /// Each shared-string cell becomes an inline-string cell holding copies of the children of the
    /// referenced string item. The copied sheet then no longer depends on the source workbook's
    /// shared-string table. A missing, non-numeric or out-of-range index throws.
    /// </summary>
    private static void ConvertSharedStrings(XDocument worksheet, IReadOnlyList<XElement> strings)
    {
        foreach (var cell in worksheet.Descendants(Main + "c")
                     .Where(cell => (string?)cell.Attribute("t") == "s"))
        {
            if (!int.TryParse(cell.Element(Main + "v")?.Value, out var index) || index < 0 || index >= strings.Count)
            {
                throw new InvalidDataException("Invalid original BOQ shared string.");
            }

            cell.Elements(Main + "v").Remove();
            cell.SetAttributeValue("t", "inlineStr");
            cell.Add(new XElement(Main + "is", strings[index].Nodes().Select(CloneNode)));
        }
    }

    /// <summary>
    /// Elements are deep-copied. Every other node is treated as text, so a CDATA section comes out
    /// as plain text.
    /// </summary>
    private static XNode CloneNode(XNode node) =>
        node is XElement element ? new XElement(element) : new XText(((XText)node).Value);

    /// <summary>
    /// The cell must already exist, otherwise this throws. Its type, inline string, formula and
    /// value are cleared, so it becomes a numeric formula cell. For sheet "Unit Rates" and
    /// reference D12 the formula is 'Unit Rates'!$D$12, with apostrophes in the sheet name doubled.
    /// CachedRate is written as the cached value.
    /// </summary>
    private static void SetRateFormula(
        XDocument worksheet,
        int rowNumber,
        int column,
        CustomTemplateRateTarget target)
    {
        var reference = ColumnName(column) + rowNumber.ToString(CultureInfo.InvariantCulture);
        var cell = worksheet.Descendants(Main + "c")
            .SingleOrDefault(node => (string?)node.Attribute("r") == reference)
                ?? throw new InvalidDataException("Confirmed original BOQ rate cell is missing: " + reference);
        var targetColumn = new string(target.CellReference.TakeWhile(char.IsLetter).ToArray());
        var targetRow = new string(target.CellReference.SkipWhile(char.IsLetter).ToArray());
        cell.Attribute("t")?.Remove();
        cell.Elements(Main + "is").Remove();
        cell.Elements(Main + "f").Remove();
        cell.Elements(Main + "v").Remove();
        cell.Add(
            new XElement(
                Main + "f",
                "'" + target.SheetName.Replace("'", "''", StringComparison.Ordinal) + "'!$" + targetColumn + "$" + targetRow),
            new XElement(Main + "v", target.CachedRate.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// localSheetId is a zero-based position among the workbook's sheets, so the source sheet's
    /// position is found first. Its usable print names are then copied with the new sheet's index
    /// and with references to the sheet renamed. Single throws if no source sheet has exactly that
    /// name.
    /// </summary>
    private static void CopyPrintNames(
        XDocument destination,
        XDocument source,
        string originalSheet,
        string newSheet,
        int index)
    {
        var sourceIndex = source.Descendants(Main + "sheet")
            .Select((sheet, i) => (sheet, i))
            .Single(pair => (string?)pair.sheet.Attribute("name") == originalSheet)
            .i;
        foreach (var definedName in source.Descendants(Main + "definedName")
                     .Where(name =>
                         (int?)name.Attribute("localSheetId") == sourceIndex &&
                         IsUsablePrintName(name)))
        {
            var definedNames = destination.Root!.Element(Main + "definedNames");
            if (definedNames is null)
            {
                definedNames = new XElement(Main + "definedNames");
                var calculationProperties = destination.Root.Element(Main + "calcPr");
                if (calculationProperties is null)
                {
                    // definedNames follows sheets in the workbook schema order, ahead of later
                    // elements such as pivotCaches or extLst.
                    destination.Root.Elements().Last(node => node.Name == Main + "sheets" || node.Name == Main + "functionGroups" || node.Name == Main + "externalReferences").AddAfterSelf(definedNames);
                }
                else
                {
                    // calcPr comes after definedNames in the workbook schema order, so the new
                    // element goes directly before it.
                    calculationProperties.AddBeforeSelf(definedNames);
                }
            }

            var copied = new XElement(definedName);
            copied.SetAttributeValue("localSheetId", index);
            copied.Value = RenameSheetReferences(copied.Value, new Dictionary<string, string> { [originalSheet] = newSheet });
            definedNames.Add(copied);
        }
    }

    /// <summary>
    /// Only the built-in print area and print titles names are accepted. Their value must be
    /// non-blank, free of #REF! and not a reference to another workbook.
    /// </summary>
    private static bool IsUsablePrintName(XElement name)
    {
        var builtInName = (string?)name.Attribute("name");
        if (builtInName is not ("_xlnm.Print_Area" or "_xlnm.Print_Titles"))
        {
            return false;
        }

        var value = name.Value;
        return !string.IsNullOrWhiteSpace(value)
            && !value.Contains("#REF!", StringComparison.OrdinalIgnoreCase)
            && !IsExternalWorkbookReference(value);
    }

    /// <summary>
    /// Longer names are handled first, so a name that ends a longer one cannot match inside it
    /// before the longer name is renamed. Quoted references are matched with apostrophes doubled.
    /// Unquoted references must not follow a word character or an apostrophe. Output is always
    /// quoted, so Sheet1!A1 renamed to "Copy 1" becomes 'Copy 1'!A1.
    /// </summary>
    private static string RenameSheetReferences(
        string formula,
        IReadOnlyDictionary<string, string> names)
    {
        foreach (var rename in names.OrderByDescending(pair => pair.Key.Length))
        {
            formula = formula.Replace(
                "'" + rename.Key.Replace("'", "''", StringComparison.Ordinal) + "'!",
                "'" + rename.Value.Replace("'", "''", StringComparison.Ordinal) + "'!",
                StringComparison.OrdinalIgnoreCase);
            formula = System.Text.RegularExpressions.Regex.Replace(
                formula,
                "(?<![\\w'])" + System.Text.RegularExpressions.Regex.Escape(rename.Key) + "!",
                "'" + rename.Value.Replace("'", "''", StringComparison.Ordinal) + "'!",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        return formula;
    }

    /// <summary>
    /// Part names in content types begin with "/". An Override for the original part is repeated
    /// under the copied part's name, so xl/worksheets/sheet3.xml copied as sheet9.xml gets an
    /// Override for /xl/worksheets/sheet9.xml. A Default for the file extension is copied only when
    /// the destination has none.
    /// </summary>
    private static void CopyContentType(
        string original,
        string copied,
        XDocument source,
        XDocument destination)
    {
        var sourceOverride = source.Root!.Elements(Types + "Override").FirstOrDefault(element =>
            (string?)element.Attribute("PartName") == "/" + original);
        if (sourceOverride is not null)
        {
            destination.Root!.Add(new XElement(
                Types + "Override",
                new XAttribute("PartName", "/" + copied),
                new XAttribute("ContentType", (string?)sourceOverride.Attribute("ContentType"))));
        }

        var extension = Path.GetExtension(original).TrimStart('.');
        if (!destination.Root!.Elements(Types + "Default").Any(element => (string?)element.Attribute("Extension") == extension))
        {
            var sourceDefault = source.Root!.Elements(Types + "Default")
                .FirstOrDefault(element => (string?)element.Attribute("Extension") == extension);
            if (sourceDefault is not null)
            {
                destination.Root.Add(new XElement(sourceDefault));
            }
        }
    }

    /// <summary>
    /// Applies workbook sheet-name rules. The characters [ ] : * ? / \ become spaces, the result is
    /// trimmed of spaces and apostrophes, and it is cut to 31 characters. used.Add both tests and
    /// reserves the name. On a clash a suffix " 2", " 3" and so on is added, and the base is
    /// shortened so the total stays at 31 or less; a taken 31-character name retries as its first
    /// 29 characters plus " 2".
    /// </summary>
    private static string UniqueName(string requested, ISet<string> used)
    {
        var cleaned = System.Text.RegularExpressions.Regex.Replace(requested, @"[\[\]:*?/\\]", " ").Trim().Trim('\'');
        if (cleaned.Length == 0) cleaned = "BOQ";
        var name = cleaned[..Math.Min(31, cleaned.Length)];
        var suffix = 2;
        while (!used.Add(name))
        {
            var tail = " " + suffix++.ToString(CultureInfo.InvariantCulture);
            name = cleaned[..Math.Min(31 - tail.Length, cleaned.Length)] + tail;
        }
        return name;
    }

    /// <summary>
    /// Returns the first free id from mepxBoq1 upward and reserves it in the set.
    /// </summary>
    private static string UniqueRelationship(ISet<string> used)
    {
        var number = 1;
        while (!used.Add("mepxBoq" + number))
        {
            number++;
        }

        return "mepxBoq" + number;
    }

    /// <summary>
    /// Only the left path is checked for blank, in which case the result is false. The right path
    /// must be a non-empty path. The comparison ignores case.
    /// </summary>
    private static bool SamePath(string left, string right) =>
        !string.IsNullOrWhiteSpace(left) &&
        Path.GetFullPath(left).Equals(Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The share flags let the hash be taken while other handles have the file open for writing or
    /// deletion. The result is uppercase hexadecimal SHA-256.
    /// </summary>
    private static string FileHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// A dummy http base lets Uri resolve a relationship target against its owner part. Owner
    /// xl/workbook.xml with target worksheets/sheet1.xml gives xl/worksheets/sheet1.xml, and a
    /// target starting with "/" resolves from the package root. Characters such as spaces come back
    /// percent-escaped.
    /// </summary>
    private static string ResolvePart(string owner, string target) =>
        new Uri(new Uri("http://package/" + owner), target.Replace('\\', '/')).AbsolutePath.TrimStart('/');

    /// <summary>
    /// The inverse of ResolvePart: from xl/workbook.xml, the part xl/worksheets/sheet2.xml becomes
    /// worksheets/sheet2.xml.
    /// </summary>
    private static string RelativePart(string owner, string target) =>
        new Uri("http://package/" + owner).MakeRelativeUri(new Uri("http://package/" + target)).ToString();

    /// <summary>
    /// xl/worksheets/sheet1.xml maps to xl/worksheets/_rels/sheet1.xml.rels. A part at the package
    /// root gives a result that starts with "/".
    /// </summary>
    private static string RelationshipPart(string part) =>
        (Path.GetDirectoryName(part)?.Replace('\\', '/') ?? "") + "/_rels/" + Path.GetFileName(part) + ".rels";

    /// <summary>
    /// Converts a one-based column number to letters in bijective base 26. For 28: 27 % 26 = 1
    /// gives B, then 27 / 26 = 1 and 0 % 26 gives A, so the result is AB. Zero or less gives an
    /// empty string.
    /// </summary>
    private static string ColumnName(int column)
    {
        var name = "";
        while (column > 0)
        {
            column--;
            name = (char)('A' + column % 26) + name;
            column /= 26;
        }

        return name;
    }

    /// <summary>
    /// Throws when the part is absent. Whitespace is preserved so text in cells and formulas is
    /// read exactly.
    /// </summary>
    private static XDocument Load(ZipArchive zip, string part)
    {
        using var stream = (zip.GetEntry(part) ?? throw new InvalidDataException("Missing package part: " + part)).Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Any existing entry is deleted first, so the archive never holds two entries with the same
    /// name. Formatting is disabled so saving adds no indentation whitespace.
    /// </summary>
    private static void Write(ZipArchive zip, string part, XDocument document)
    {
        zip.GetEntry(part)?.Delete();
        using var stream = zip.CreateEntry(part, CompressionLevel.Optimal).Open();
        document.Save(stream, SaveOptions.DisableFormatting);
    }
}
