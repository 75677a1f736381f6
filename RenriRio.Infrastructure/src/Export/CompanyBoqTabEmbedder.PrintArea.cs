/*
 * Keeps the print area defined name of one worksheet in an xlsx zip package up to date, and finds
 * or removes formulas and defined names that point at removed sheets or at external workbooks.
 * Each sheet is reached by matching its workbook sheet element to a workbook relationship by id,
 * then loading the part that target resolves to relative to xl/workbook.xml. Cell references go
 * through TryAddress, which turns A1 text into one-based row and column numbers within worksheet
 * limits. Workbook edits stay in memory here, and only RemoveDeletedSheetReferences writes
 * worksheet parts back to the zip.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    /// <summary>
    /// Finds the sheet by case-insensitive name and stretches its print area so it reaches at least
    /// requiredRow and the last used row. An existing range keeps its first row and its columns.
    /// lastRow reports the final bottom row.
    /// </summary>
    private static int EnsurePrintArea(ZipArchive zip, XDocument workbook, XDocument relationships, string sheetName, int requiredRow, out int lastRow)
    {
        // The position of the sheet element is kept because localSheetId on a defined name is this
        // zero-based position, not the sheet id.
        var sheets = workbook.Descendants(Main + "sheet").Select((sheet, index) => (sheet, index)).ToArray();
        var selected = sheets.Single(pair => string.Equals((string?)pair.sheet.Attribute("name"), sheetName, StringComparison.OrdinalIgnoreCase));
        var relationId = (string)selected.sheet.Attribute(Office + "id")!;
        // Single throws when the sheet's relationship id is missing or duplicated.
        var target = (string)relationships.Root!.Elements(Package + "Relationship").Single(node => (string?)node.Attribute("Id") == relationId).Attribute("Target")!;
        var worksheet = Load(zip, ResolvePart("xl/workbook.xml", target));
        // Only cells holding a formula, value or inline string count as used. With no such cells,
        // DefaultIfEmpty makes this 0, and cells whose r attribute fails to parse also count as 0.
        var used = worksheet.Descendants(Main + "c").Where(cell => cell.Element(Main + "f") != null || cell.Element(Main + "v") != null || cell.Element(Main + "is") != null).DefaultIfEmpty().Select(cell => cell == null || !TryAddress((string?)cell.Attribute("r"), out var row, out _) ? 0 : row).Max();

        var definedNames = workbook.Root!.Element(Main + "definedNames");
        if (definedNames == null)
        {
            definedNames = new XElement(Main + "definedNames");
            var calculation = workbook.Root.Element(Main + "calcPr");
            // A new definedNames element goes before calcPr, or else after the last of sheets,
            // functionGroups or externalReferences, which keeps the schema's element order.
            var previous = workbook.Root.Elements().LastOrDefault(node => node.Name == Main + "sheets" || node.Name == Main + "functionGroups" || node.Name == Main + "externalReferences");
            if (calculation != null) calculation.AddBeforeSelf(definedNames); else if (previous != null) previous.AddAfterSelf(definedNames); else workbook.Root.Add(definedNames);
        }
        var printArea = definedNames.Elements(Main + "definedName").FirstOrDefault(name => (string?)name.Attribute("name") == "_xlnm.Print_Area" && (int?)name.Attribute("localSheetId") == selected.index);
        var firstRow = 1;
        var firstColumn = 1;
        // Unlike the used-row scan, this uses every cell, including empty styled ones, and gives
        // column 1 when there are none.
        var lastColumn = worksheet.Descendants(Main + "c").Select(cell => TryAddress((string?)cell.Attribute("r"), out _, out var column) ? column : 0).DefaultIfEmpty(1).Max();
        var existingLastRow = 0;
        if (printArea != null && TryPrintArea(printArea.Value, out var existing))
        {
            firstRow = existing.FirstRow;
            firstColumn = existing.FirstColumn;
            lastColumn = existing.LastColumn;
            existingLastRow = existing.LastRow;
        }
        // Example: requiredRow 40, last used row 35 and an existing area ending at row 50 give
        // lastRow 50, so a print area only grows here.
        lastRow = Math.Max(Math.Max(requiredRow, used), existingLastRow);
        if (printArea == null)
        {
            printArea = new XElement(Main + "definedName", new XAttribute("name", "_xlnm.Print_Area"), new XAttribute("localSheetId", selected.index));
            definedNames.Add(printArea);
        }
        // Embedded apostrophes are doubled inside the quoted name, so Q1's becomes 'Q1''s'!.
        var quotedName = "'" + sheetName.Replace("'", "''", StringComparison.Ordinal) + "'!";
        // Example: columns 1 to 8 and rows 1 to 50 give the absolute range $A$1:$H$50 after the
        // sheet prefix.
        printArea.Value = quotedName + "$" + ColumnName(firstColumn) + "$" + firstRow.ToString(CultureInfo.InvariantCulture) + ":$" + ColumnName(lastColumn) + "$" + lastRow.ToString(CultureInfo.InvariantCulture);
        return requiredRow > lastRow ? 1 : 0;
    }

    /// <summary>
    /// Reads only the first range after a "!" and orders the corners, so a reversed range such as
    /// $H$50:$A$1 gives rows 1 to 50 and columns 1 to 8.
    /// </summary>
    private static bool TryPrintArea(string value, out (int FirstRow, int LastRow, int FirstColumn, int LastColumn) area)
    {
        var match = Regex.Match(value, "!(?:\\$?)(?<c1>[A-Z]{1,3})\\$?(?<r1>\\d+):(?:\\$?)(?<c2>[A-Z]{1,3})\\$?(?<r2>\\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!match.Success || !TryAddress(match.Groups["c1"].Value + match.Groups["r1"].Value, out var r1, out var c1) || !TryAddress(match.Groups["c2"].Value + match.Groups["r2"].Value, out var r2, out var c2)) { area = default; return false; }
        area = (Math.Min(r1, r2), Math.Max(r1, r2), Math.Min(c1, c2), Math.Max(c1, c2)); return true;
    }

    /// <summary>
    /// Checks only sheets whose print area parses, and counts row breaks with an id outside 1 to
    /// 1048576 and column breaks outside 1 to 16384. A missing id also counts, because null fails
    /// the range pattern.
    /// </summary>
    private static int CountInvalidPageBreaks(ZipArchive zip, XDocument workbook, XDocument relationships)
    {
        var rels = relationships.Root!.Elements(Package + "Relationship").ToDictionary(node => (string?)node.Attribute("Id") ?? string.Empty, node => (string?)node.Attribute("Target"), StringComparer.Ordinal);
        var errors = 0;
        foreach (var sheet in workbook.Descendants(Main + "sheet"))
        {
            // Recomputes the sheet's zero-based position so it can be matched against
            // localSheetId.
            var index = workbook.Descendants(Main + "sheet").TakeWhile(node => !ReferenceEquals(node, sheet)).Count();
            var printArea = workbook.Descendants(Main + "definedName").FirstOrDefault(node => (string?)node.Attribute("name") == "_xlnm.Print_Area" && ((int?)node.Attribute("localSheetId")) == index);
            if (printArea == null || !TryPrintArea(printArea.Value, out var area)) continue;
            // The dictionary indexer throws when a sheet's relationship id is absent from the
            // relationships.
            var worksheet = Load(zip, ResolvePart("xl/workbook.xml", rels[(string)sheet.Attribute(Office + "id")!]));
            errors += worksheet.Descendants(Main + "rowBreaks").Descendants(Main + "brk").Count(node => (int?)node.Attribute("id") is not (>= 1 and <= 1048576));
            errors += worksheet.Descendants(Main + "colBreaks").Descendants(Main + "brk").Count(node => (int?)node.Attribute("id") is not (>= 1 and <= 16384));
        }
        return errors;
    }

    /// <summary>
    /// Deletes defined names that mention any removed sheet, then strips matching formulas from
    /// every sheet still listed. A worksheet part is rewritten only if something was removed from
    /// it.
    /// </summary>
    private static void RemoveDeletedSheetReferences(ZipArchive zip, XDocument workbook, XDocument relationships, ISet<string> removed)
    {
        if (removed.Count == 0) return;
        foreach (var name in workbook.Descendants(Main + "definedName").Where(name => removed.Any(sheet => ReferencesSheet(name.Value, sheet))).ToArray()) name.Remove();
        var rels = relationships.Root!.Elements(Package + "Relationship").ToDictionary(node => (string?)node.Attribute("Id") ?? string.Empty, node => (string?)node.Attribute("Target"), StringComparer.Ordinal);
        foreach (var sheet in workbook.Descendants(Main + "sheet"))
        {
            var target = ResolvePart("xl/workbook.xml", rels[(string)sheet.Attribute(Office + "id")!]);
            var worksheet = Load(zip, target);
            // In a shared formula group, only the master cell carries the formula text and the
            // others carry just si. The si values of offending formulas are collected so the whole
            // group is removed with its master.
            var staleSharedIndexes = worksheet.Descendants(Main + "f").Where(formula => removed.Any(name => ReferencesSheet(formula.Value, name))).Select(formula => (string?)formula.Attribute("si")).Where(index => !string.IsNullOrWhiteSpace(index)).ToHashSet(StringComparer.Ordinal);
            var staleFormulas = worksheet.Descendants(Main + "f").Where(formula => removed.Any(name => ReferencesSheet(formula.Value, name)) || ((string?)formula.Attribute("si") is { } index && staleSharedIndexes.Contains(index))).ToArray();
            if (staleFormulas.Length == 0) continue;
            foreach (var formula in staleFormulas)
            {
                // The cached value goes too, so the cell is not left showing a result of a formula
                // it no longer has.
                formula.Parent?.Element(Main + "v")?.Remove();
                formula.Remove();
            }
            Write(zip, target, worksheet);
        }
    }

    /// <summary>
    /// Counts the same defined names as the removal. Worksheet formulas count only when their own
    /// text names a removed sheet, so shared-group children that carry only si are not counted.
    /// </summary>
    private static int CountDeletedSheetReferences(ZipArchive zip, XDocument workbook, XDocument relationships, ISet<string> removed)
    {
        if (removed.Count == 0) return 0;
        var count = workbook.Descendants(Main + "definedName").Count(name => removed.Any(sheet => ReferencesSheet(name.Value, sheet)));
        foreach (var document in RemainingWorksheets(zip, workbook, relationships)) count += document.Descendants(Main + "f").Count(formula => removed.Any(sheet => ReferencesSheet(formula.Value, sheet)));
        return count;
    }

    private static int CountFormulaText(ZipArchive zip, XDocument workbook, XDocument relationships, string text)
    {
        // A case-insensitive substring match, so text found anywhere in a formula counts once per
        // formula or defined name.
        var count = workbook.Descendants(Main + "definedName").Count(name => name.Value.Contains(text, StringComparison.OrdinalIgnoreCase));
        foreach (var document in RemainingWorksheets(zip, workbook, relationships)) count += document.Descendants(Main + "f").Count(formula => formula.Value.Contains(text, StringComparison.OrdinalIgnoreCase));
        return count;
    }

    private static int CountExternalFormulas(ZipArchive zip, XDocument workbook, XDocument relationships)
    {
        var count = workbook.Descendants(Main + "definedName").Count(name => IsExternalWorkbookReference(name.Value));
        foreach (var document in RemainingWorksheets(zip, workbook, relationships)) count += document.Descendants(Main + "f").Count(formula => IsExternalWorkbookReference(formula.Value));
        return count;
    }

    /// <summary>
    /// Yields sheets lazily, and every enumeration loads each part from the zip again.
    /// </summary>
    private static IEnumerable<XDocument> RemainingWorksheets(ZipArchive zip, XDocument workbook, XDocument relationships)
    {
        var rels = relationships.Root!.Elements(Package + "Relationship").ToDictionary(node => (string?)node.Attribute("Id") ?? string.Empty, node => (string?)node.Attribute("Target"), StringComparer.Ordinal);
        foreach (var sheet in workbook.Descendants(Main + "sheet")) yield return Load(zip, ResolvePart("xl/workbook.xml", rels[(string)sheet.Attribute(Office + "id")!]));
    }

    /// <summary>
    /// Sets the dimension ref to the bounding box of all parseable cell references. Cells at B2 and
    /// D10 give B2:D10, and a sheet with no such cells is left unchanged.
    /// </summary>
    private static void UpdateWorksheetDimension(XDocument worksheet)
    {
        var refs = worksheet.Descendants(Main + "c").Select(cell => (string?)cell.Attribute("r")).Where(value => TryAddress(value, out _, out _)).ToArray();
        if (refs.Length == 0) return;
        var bounds = refs.Select(address => { TryAddress(address, out var r, out var c); return (Row: r, Column: c); }).ToArray();
        var reference = Address(bounds.Min(value => value.Row), bounds.Min(value => value.Column)) + ":" + Address(bounds.Max(value => value.Row), bounds.Max(value => value.Column));
        var dimension = worksheet.Root!.Element(Main + "dimension");
        // dimension has to follow sheetPr, so it is placed right after sheetPr or at the start of
        // the worksheet.
        var properties = worksheet.Root.Element(Main + "sheetPr");
        // An existing dimension element is updated in place, so its position is kept.
        if (dimension != null) dimension.SetAttributeValue("ref", reference);
        else if (properties != null) properties.AddAfterSelf(new XElement(Main + "dimension", new XAttribute("ref", reference)));
        else worksheet.Root.AddFirst(new XElement(Main + "dimension", new XAttribute("ref", reference)));
    }

    private static int ParseRow(string address)
    {
        return TryAddress(address, out var row, out _) ? row : 0;
    }

    /// <summary>
    /// Matches bracketed text followed by a "!" with no comma, parenthesis, plus, asterisk or slash
    /// between them, as in [Book1.xlsx]Sheet1!A1, so a bracket in one argument cannot pair with a
    /// "!" in another.
    /// </summary>
    private static bool IsExternalWorkbookReference(string formula)
        => Regex.IsMatch(formula, "\\[[^\\]]+\\][^,()+*/]*!", RegexOptions.CultureInvariant);

    private static bool ReferencesSheet(string formula, string sheetName)
    {
        var quotedName = "'" + sheetName.Replace("'", "''", StringComparison.Ordinal) + "'!";
        // The unquoted form must not follow a letter, digit, underscore, "]" or apostrophe, so for
        // sheet Sales the text =Sales!A1 matches but =MySales!A1 does not.
        return formula.Contains(quotedName, StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(formula, "(?<![A-Za-z0-9_\\]'])" + Regex.Escape(sheetName) + "!", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static bool TryAddress(string? address, out int row, out int column)
    {
        row = 0;
        var match = Regex.Match(address ?? string.Empty, "^\\$?(?<column>[A-Z]{1,3})\\$?(?<row>\\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // NumberStyles.None rejects signs and spaces, and a row too large for int fails the parse,
        // so the result is false.
        if (!match.Success || !int.TryParse(match.Groups["row"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out row))
        { column = 0; return false; }
        column = 0;
        var letters = match.Groups["column"].Value.ToUpperInvariant();
        // Reads the letters as base 26 with A as 1, so AB gives 1*26+2 = 28. Three letters at most
        // cannot overflow int.
        for (var i = 0; i < letters.Length; i++) column = column * 26 + letters[i] - 'A' + 1;
        // Upper bounds are the worksheet limits of 16384 columns and 1048576 rows, so XFE1 or A0
        // is rejected.
        return column is >= 1 and <= 16384 && row is >= 1 and <= 1048576;
    }

    private static string Address(int row, int column)
    {
        return ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Lowercases the text, turns each run of characters that are not letters or digits into one
    /// space, and trims, so "Bill-of  Qty" becomes "bill of qty".
    /// </summary>
    private static string NormalizeLabel(string value)
        => Regex.Replace(value.ToLowerInvariant(), "[^\\p{L}\\p{N}]+", " ").Trim();

    /// <summary>
    /// Matches when any term is a case-insensitive substring. With no terms it is false.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms) => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    private static bool IsSummaryName(string name)
    {
        // Checks the normalized name for the English word summary or the Arabic term given below.
        var value = NormalizeLabel(name);
        return value.Contains("summary", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("ملخص", StringComparison.OrdinalIgnoreCase);
    }
}
