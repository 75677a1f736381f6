/*
 * Edits the XML parts of an xlsx workbook held in a ZipArchive. It writes formula cells into
 * worksheet XML and finds a price-rate column by its header text. It forces Excel to recalculate
 * the workbook on open, hands out unused relationship ids, part names, sheet names and file names,
 * and loads, replaces or adds package parts. It also rewrites row references in formulas when rows
 * are inserted into or removed from an overlay sheet. The naming helpers share one rule: a name
 * counts as taken once it is added to the caller's set, so each set must be kept for the whole
 * package edit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// Adds MEPE BOQ and fully formulated ANALYSIS sheets while preserving the original uploaded workbooks.
/// </summary>
internal static partial class SourcePreservingBoqLinker
{
    /// <summary>
    /// Writes a formula, and an optional cached result, into one cell and creates the row and cell
    /// elements if they are absent. New rows and cells are placed before the first sibling with a
    /// higher number, so sheetData stays in ascending row and column order. Excel expects that
    /// order.
    /// </summary>
    private static void SetFormula(PricingSheet edits, int rowIndex, int columnIndex, string formula, decimal? cachedValue)
    {
        var sheetData = edits.Document.Root!.Element(Main + "sheetData") ?? throw new InvalidDataException("Worksheet has no sheetData element.");
        // Rows are found only through edits.Rows, so that map must hold every existing row
        // element. A newly made row is added to it so later cells on the same row reuse it.
        if (!edits.Rows.TryGetValue(rowIndex, out var rowElement))
        {
            rowElement = new XElement(Main + "row", new XAttribute("r", rowIndex));
            // A row with no r attribute counts as int.MaxValue, so new rows always go in front of
            // it.
            var before = sheetData.Elements(Main + "row").FirstOrDefault(node => ((int?)node.Attribute("r") ?? int.MaxValue) > rowIndex);
            if (before is null) sheetData.Add(rowElement); else before.AddBeforeSelf(rowElement);
            edits.Rows.Add(rowIndex, rowElement);
        }

        string reference = OpenXmlWorkbookProbeService.ColumnName(columnIndex) + rowIndex;
        var cell = rowElement.Elements(Main + "c").FirstOrDefault(node => string.Equals((string?)node.Attribute("r"), reference, StringComparison.OrdinalIgnoreCase));
        if (cell is null)
        {
            cell = new XElement(Main + "c", new XAttribute("r", reference));
            var before = rowElement.Elements(Main + "c").FirstOrDefault(c => OpenXmlWorkbookProbeService.ColumnIndex((string?)c.Attribute("r")) > columnIndex);
            if (before is null) rowElement.Add(cell); else before.AddBeforeSelf(cell);
        }

        // A formula cell cannot also be an inline string. Preserve style but make the formula the
        // single visible value and include a number cache whenever the generator knows the result.
        cell.Attribute("t")?.Remove();
        cell.Elements(Main + "is").Remove();
        cell.Elements(Main + "f").Remove();
        cell.Elements(Main + "v").Remove();
        // With no known result the cell is typed as a formula string and gets an empty cached
        // value. A known result such as 12.5 is written as <v>12.5</v> in invariant culture.
        if (!cachedValue.HasValue)
        {
            cell.SetAttributeValue("t", "str");
        }
        cell.Add(
            new XElement(Main + "f", formula),
            new XElement(Main + "v", cachedValue?.ToString(CultureInfo.InvariantCulture) ?? ""));
    }

    /// <summary>
    /// Scans the first 250 rows and returns the column of the cell that best matches a RateHeaders
    /// term, or 0 if none matches.
    /// </summary>
    private static int DetectRateColumn(WorkbookSheetData sheet)
    {
        int best = 0;
        int bestScore = 0;
        foreach (var row in sheet.Rows.Take(250))
        foreach (var cell in row.Cells.Values)
        {
            var text = TextNormalizer.Normalize(cell.Value);
            // Earlier terms in RateHeaders score higher. With four terms, the first scores 4 and
            // the last scores 1, and only a strictly higher score replaces the current best, so
            // ties keep the first cell found.
            int score = RateHeaders.Select((term, index) => TextNormalizer.ContainsPhrase(text, term) ? RateHeaders.Length - index : 0).Max();
            if (score > bestScore) { bestScore = score; best = cell.ColumnIndex; }
        }

        return best;
    }

    /// <summary>
    /// Sets calcPr to automatic, full recalculation on load and removes the calculation chain. A
    /// stale chain would not list the formulas added here. Only the entry is deleted from the
    /// archive; the caller must still save the three XDocuments.
    /// </summary>
    private static void ForceRecalculation(XDocument workbook, XDocument relationships, XDocument contentTypes, ZipArchive archive)
    {
        var calculation = workbook.Root!.Element(Main + "calcPr");
        if (calculation is null) { calculation = new XElement(Main + "calcPr"); workbook.Root.Add(calculation); }
        calculation.SetAttributeValue("calcMode", "auto");
        calculation.SetAttributeValue("fullCalcOnLoad", 1);
        calculation.SetAttributeValue("forceFullCalc", 1);

        // ToArray takes a snapshot first because removing nodes while enumerating Elements would
        // disturb the loop.
        foreach (var node in relationships.Root!.Elements(PackageRelationships + "Relationship").Where(node => ((string?)node.Attribute("Type"))?.EndsWith("/calcChain", StringComparison.OrdinalIgnoreCase) == true).ToArray())
            node.Remove();
        archive.GetEntry("xl/calcChain.xml")?.Delete();
        foreach (var node in contentTypes.Root!.Elements(ContentTypes + "Override").Where(node => string.Equals((string?)node.Attribute("PartName"), "/xl/calcChain.xml", StringComparison.OrdinalIgnoreCase)).ToArray())
            node.Remove();
    }

    /// <summary>
    /// Turns a relationship target into a package entry name, for example "worksheets/sheet1.xml"
    /// or "/xl/worksheets/sheet1.xml" into "xl/worksheets/sheet1.xml".
    /// </summary>
    private static string NormalizeWorksheetTarget(string target)
    {
        target = target.Replace('\\', '/').TrimStart('/');
        return target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? target : "xl/" + target;
    }

    /// <summary>
    /// Returns the lowest free rId and reserves it in the set. With rId1 and rId2 used, the result
    /// is rId3. The two entry helpers below follow the same scheme for worksheet and external-link
    /// part names.
    /// </summary>
    private static string NextRelationshipId(ISet<string> used)
    {
        int number = 1;
        while (!used.Add("rId" + number)) number++;
        return "rId" + number;
    }

    private static string NextWorksheetEntry(ISet<string> used)
    {
        int number = 1;
        while (!used.Add($"xl/worksheets/sheet{number}.xml")) number++;
        return $"xl/worksheets/sheet{number}.xml";
    }

    private static string NextExternalLinkEntry(ISet<string> used)
    {
        int number = 1;
        while (!used.Add($"xl/externalLinks/externalLink{number}.xml")) number++;
        return $"xl/externalLinks/externalLink{number}.xml";
    }

    /// <summary>
    /// Returns baseName if free; otherwise it tries "base 2", "base 3" and so on, reserving the
    /// result.
    /// </summary>
    private static string UniqueSheetName(string baseName, ISet<string> used)
    {
        string candidate = baseName;
        int suffix = 2;
        while (!used.Add(candidate))
        {
            // The base is cut to 27 characters so that a space and a suffix of up to three digits
            // stay within Excel's 31-character sheet-name limit.
            candidate = $"{baseName[..Math.Min(baseName.Length, 27)]} {suffix++}";
        }

        return candidate;
    }

    /// <summary>
    /// Keeps the name if unused; otherwise it adds a two-digit counter before the extension. If
    /// "BOQ.xlsx" is taken, the result is "BOQ (02).xlsx", then "BOQ (03).xlsx".
    /// </summary>
    private static string UniqueFileName(string name, ISet<string> used)
    {
        if (used.Add(name)) return name;
        string stem = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
        int number = 2;
        string candidate;
        do
        {
            candidate = $"{stem} ({number++:00}){extension}";
        } while (!used.Add(candidate));
        return candidate;
    }

    /// <summary>
    /// Builds a validation row that shows only the source file name and keeps the full path in
    /// SourcePath. An empty original description falls back to the item's description.
    /// </summary>
    private static OriginalBoqValidationRow Row((BoqItem Item, SourceOccurrence Source) pair, string match, string link, string notes)
    {
        return new(Path.GetFileName(pair.Source.SourceFile), pair.Source.SourceSheet, pair.Source.SourceRow, pair.Item.Discipline.ToString(), pair.Source.OriginalDescription.Length > 0 ? pair.Source.OriginalDescription : pair.Item.Description, match, link, notes) { SourcePath = pair.Source.SourceFile };
    }

    /// <summary>
    /// Parses a required package part and throws InvalidDataException naming the part if it is
    /// absent. Whitespace is preserved so text values keep their spaces.
    /// </summary>
    private static XDocument Load(ZipArchive archive, string name)
    {
        using var stream = (archive.GetEntry(name) ?? throw new InvalidDataException("Missing workbook package part: " + name)).Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }

    /// <summary>
    /// Deletes any existing entry first, because CreateEntry does not replace an entry and would
    /// leave two parts with the same name.
    /// </summary>
    private static void Replace(ZipArchive archive, string name, XDocument document)
    {
        archive.GetEntry(name)?.Delete();
        WriteNew(archive, name, document);
    }

    /// <summary>
    /// Saves without formatting so no indentation is added to the part.
    /// </summary>
    private static void WriteNew(ZipArchive archive, string name, XDocument document)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        document.Save(stream, SaveOptions.DisableFormatting);
    }

    // ---------------------------------------------------------------------
    // Manual row insertion for an open Excel overlay. References outside
    // string literals are shifted; three-dimensional sheet-range formulas
    // are blocked unless the formula is a relative copy.
    // ---------------------------------------------------------------------
    private static string ShiftOverlayFormula(string formula, string currentSheet, string shiftedSheet, int at, int count, bool copyRelative = false, int columnDelta = 0)
    {
        // Splitting with a captured group keeps the string literals. For A1&"x:y"&B2 the pieces
        // are A1&, "x:y" and &B2, so even indexes are formula text and odd ones are literals that
        // are never rewritten.
        var strings = System.Text.RegularExpressions.Regex.Split(formula, @"(""(?:[^""]|"""")*"")");
        for (int offset = 0; offset < strings.Length; offset += 2)
        {
            // Outside copy mode a sheet-range prefix such as Jan:Mar! or 'Jan:Mar'! stops the
            // whole operation, since its span of sheets cannot be shifted row by row.
            if (!copyRelative && System.Text.RegularExpressions.Regex.IsMatch(strings[offset], "(?:'[^']*:[^']*'|[\\p{L}_][\\p{L}\\p{N}_\\.]*:[\\p{L}_][\\p{L}\\p{N}_\\.]*)!")) throw new InvalidDataException("This BOQ uses a three-dimensional sheet-range formula. Manual row insertion is blocked to preserve its references; choose a worksheet with ordinary references.");
            strings[offset] = OverlayReference.Replace(strings[offset], match =>
            {
                string sheet = match.Groups["sheet"].Success ? match.Groups["sheet"].Value + "!" : "";
                // An unqualified reference shifts when no current sheet is given or the formula
                // sits on the shifted sheet. A qualified one shifts when its name matches with or
                // without quotes, ignoring case.
                bool isShifted = sheet.Length == 0
                    ? currentSheet.Length == 0 || string.Equals(shiftedSheet, currentSheet, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(match.Groups["sheet"].Value.Trim('\''), shiftedSheet, StringComparison.OrdinalIgnoreCase) || string.Equals(match.Groups["sheet"].Value, shiftedSheet, StringComparison.OrdinalIgnoreCase);
                if (!isShifted) return match.Value;
                bool rowIsAbsolute = match.Groups["a"].Value == "$";
                bool columnIsAbsolute = copyRelative ? match.Groups["ac"].Value == "$" : match.Groups["b"].Value == "$";
                int StartColumn() => copyRelative ? (columnIsAbsolute ? OpenXmlWorkbookProbeService.ColumnIndex(match.Groups["cc"].Value) : Math.Max(1, OpenXmlWorkbookProbeService.ColumnIndex(match.Groups["cc"].Value) + columnDelta)) : 1;
                int EndColumn() => copyRelative ? (columnIsAbsolute ? OpenXmlWorkbookProbeService.ColumnIndex(match.Groups["dc"].Value) : Math.Max(1, OpenXmlWorkbookProbeService.ColumnIndex(match.Groups["dc"].Value) + columnDelta)) : MaximumColumnNumber;
                // For example, with at = 5 and count = 2, row 3 stays 3 and row 5 becomes 7. A row
                // pushed past the upper bound gives -1.
                static int Transform(int original, int at, int count, int lower, int upper)
                {
                    if (original < lower || original > upper) return 0; // 0 means leave global number; caller keeps it unchanged.
                    if (original < at) return original;
                    int destination = original + count;
                    return destination > upper ? -1 : destination;
                }
                int startRow = Transform(int.Parse(match.Groups["r"].Value), at, count, 1, MaximumSourceRow);
                int endRow = Transform(int.Parse(match.Groups["s"].Value), at, count, 1, MaximumSourceRow);
                int startColumn = StartColumn(), endColumn = EndColumn();
                // Copied A:A layouts have unlimited column extent; a deterministic local-BOQ
                // insertion affects every column rather than trying to infer the intended span.
                if (copyRelative && startRow == 0 && endRow == 0)
                {
                    startRow = 1;
                    endRow = MaximumBoqRow;
                }
                char operation = match.Groups["op"].Success ? Convert.ToChar(match.Groups["op"].Value) : ':';
                // A reference pushed off the grid collapses to row 1. In copy mode its columns are
                // kept and limited to the valid range.
                if (startRow < 0 || endRow < 0 || startColumn < 0 || endColumn < 0)
                {
                    return sheet + (copyRelative
                        ? (columnIsAbsolute ? "$" : "") + OpenXmlWorkbookProbeService.ColumnName(startColumn < 0 || startColumn > MaximumColumnNumber ? 1 : startColumn) + (rowIsAbsolute ? "$" : "") + "1" + operation + (columnIsAbsolute ? "$" : "") + OpenXmlWorkbookProbeService.ColumnName(endColumn < 0 || endColumn > MaximumColumnNumber ? 1 : endColumn) + (rowIsAbsolute ? "$" : "") + "1"
                        : (rowIsAbsolute ? "$" : "") + "1" + operation + (rowIsAbsolute ? "$" : "") + "1");
                }
                // If only one end of the range falls outside the bounds, the range can no longer
                // be rebuilt, so it becomes #REF! below. The in-range end then stands in for the
                // missing one.
                bool partiallyDeleted = (startRow == 0 && endRow != 0) || (startRow != 0 && endRow == 0);
                startRow = startRow == 0 ? endRow : startRow;
                endRow = endRow == 0 ? startRow : endRow;
                bool partiallySpecifiedRange = match.Groups["sheet"].Success && match.Groups["r"].Value.Length == 0 && match.Groups["s"].Value.Length == 0;
                bool partiallyDeletedColumns = copyRelative && ((startColumn == 0 && endColumn != 0) || (startColumn != 0 && endColumn == 0));
                // A copied formula inside an unlimited A:A/1:1 column block is not a finite 
                // source rectangle, so one deleted cell must not narrow the whole copied pair. 
                // Ordinary copied A1:B2 formulas are still marked #REF! when they cross a deletion.
                bool wholeCopiedLine =
                    copyRelative
                    && string.Equals(match.Groups["r"].Value, "1", StringComparison.Ordinal)
                    && string.Equals(match.Groups["s"].Value, MaximumBoqRow.ToString(), StringComparison.Ordinal)
                    && string.Equals(match.Groups["cc"].Value, "A", StringComparison.Ordinal)
                    && string.Equals(match.Groups["dc"].Value, OpenXmlWorkbookProbeService.ColumnName(MaximumColumnNumber), StringComparison.Ordinal);
                // A sheet-qualified reference with no row numbers is also invalidated when count
                // is negative, that is, when rows are removed.
                if (partiallyDeleted || partiallyDeletedColumns || (partiallySpecifiedRange && count < 0))
                {
                    return sheet + "#REF!";
                }
                startColumn = startColumn == 0 ? endColumn : startColumn;
                endColumn = endColumn == 0 ? startColumn : endColumn;
                // In copy mode the rows come from the shifted values unless the source had none or
                // spans the whole copied line. Otherwise the original row text is kept here, and
                // only the row numbers written below change.
                string verticalStart = copyRelative ? ((match.Groups["r"].Value.Length == 0 || wholeCopiedLine) ? "1" : startRow.ToString()) : match.Groups["r"].Value;
                string verticalEnd = copyRelative ? ((match.Groups["s"].Value.Length == 0 || wholeCopiedLine) ? MaximumBoqRow.ToString() : endRow.ToString()) : match.Groups["s"].Value;
                return sheet + (copyRelative
                    ? (columnIsAbsolute ? "$" : "") + OpenXmlWorkbookProbeService.ColumnName(startColumn) + (rowIsAbsolute ? "$" : "") + verticalStart
                    : match.Groups["c"].Value + startRow) + operation + (copyRelative
                    ? (columnIsAbsolute ? "$" : "") + OpenXmlWorkbookProbeService.ColumnName(endColumn) + (rowIsAbsolute ? "$" : "") + verticalEnd
                    : match.Groups["d"].Value + endRow);
            });

            // Second pass, for whole-row references such as 3:9 or Sheet2!$6:$8. With at = 5 and
            // count = 2 these become 3:11 and Sheet2!$8:$10. The lookbehind stops matches inside
            // names or numbers.
            strings[offset] = System.Text.RegularExpressions.Regex.Replace(strings[offset], @"(?<![\p{L}\p{N}_\.])(?:(?<sheet>'(?:[^']|'')+'|[\p{L}_][\p{L}\p{N}_\.]*)!)?(?<a>\$?)(?<r>[1-9][0-9]*):(?<b>\$?)(?<s>[1-9][0-9]*)(?![\p{L}\p{N}_])", match =>
            {
                string sheet = match.Groups["sheet"].Success ? match.Groups["sheet"].Value + "!" : "";
                bool isShifted = sheet.Length == 0
                    ? currentSheet.Length == 0 || string.Equals(shiftedSheet, currentSheet, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(match.Groups["sheet"].Value.Trim('\''), shiftedSheet, StringComparison.OrdinalIgnoreCase) || string.Equals(match.Groups["sheet"].Value, shiftedSheet, StringComparison.OrdinalIgnoreCase);
                if (!isShifted) return match.Value;
                static int Transform(int original, int at, int count, int lower, int upper)
                {
                    if (original < lower || original > upper) return 0;
                    if (original < at) return original;
                    int destination = original + count;
                    return destination > upper ? -1 : destination;
                }
                int startRow = Transform(int.Parse(match.Groups["r"].Value), at, count, 1, MaximumSourceRow);
                int endRow = Transform(int.Parse(match.Groups["s"].Value), at, count, 1, MaximumSourceRow);
                // A row pushed past MaximumSourceRow is allowed only in copy mode, where it
                // becomes the full 1 to MaximumBoqRow span.
                if (startRow < 0 || endRow < 0)
                {
                    // Only BOQ-to-/from overlay formulas may use globally unlimited vertical refs.
                    if (!copyRelative) throw new InvalidDataException("The worksheet uses an unlimited row range that cannot be inserted safely.");
                    startRow = 1;
                    endRow = MaximumBoqRow;
                }
                bool partiallyDeleted = (startRow == 0 && endRow != 0) || (startRow != 0 && endRow == 0);
                startRow = startRow == 0 ? endRow : startRow;
                endRow = endRow == 0 ? startRow : endRow;

                // An unlimited A:A / $A:$A source range used by BUILD cells is
                // intentionally shifted as a whole so a known number of inserted
                // rows becomes blank BOQ cells rather than a #REF! link.
                if (copyRelative && ((match.Groups["r"].Value == "1" && match.Groups["s"].Value == MaximumBoqRow.ToString()) || partiallyDeleted))
                {
                    // In copy mode a range running from row 1 to MaximumBoqRow keeps its end at
                    // MaximumBoqRow while its start may move. Losing one end across a deletion
                    // throws instead of producing #REF!.
                    if (partiallyDeleted) throw new InvalidDataException("A copied overlay formula crosses a deletion boundary. Manual row deletion is blocked to preserve its cached values.");
                    endRow = MaximumBoqRow;
                }

                // The $ markers captured in the match are written back unchanged, so absolute rows
                // stay absolute.
                return sheet + match.Groups["a"].Value + startRow + ":" + match.Groups["b"].Value + endRow;
            });
        }
        // Joining the pieces restores the untouched string literals between the rewritten formula
        // segments.
        return string.Concat(strings);
    }

    /// <summary>
    /// Shifts a lone address with no sheet context. Every unqualified reference therefore shifts,
    /// and copy mode is off, so sheet ranges still throw.
    /// </summary>
    private static string OverlayAddress(string address, int at, int count) => ShiftOverlayFormula(address, "", "", at, count);
}
