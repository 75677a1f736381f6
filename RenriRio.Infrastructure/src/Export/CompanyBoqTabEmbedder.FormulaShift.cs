/*
 * Inserts rows into a band of columns in a SpreadsheetML worksheet held in a zip package, then
 * keeps every reference to the moved cells pointing at the same data. Existing cells in the band
 * from a given row down are pushed lower. Formulas on the sheet and on other sheets, range
 * attributes, table parts and defined names are then rewritten by the same row offset. The freed
 * rows are filled with copies of a pattern row. Other helpers shift whole-sheet ranges by a row
 * delta, translate relative formulas for cloned rows, and write or clear single cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    /// <summary>
    /// Inserts count rows at beforeRow, limited to columns firstColumn..lastColumn, and fills them
    /// from the cells of patternRowNumber in that band. Cells outside the band stay where they are.
    /// Row and cell elements are edited in place in worksheet and workbook, while other sheets and
    /// table parts are written back into zip.
    /// </summary>
    private static void InsertSummaryTableCells(
        ZipArchive zip,
        string worksheetPart,
        XDocument worksheet,
        XDocument workbook,
        string sheetName,
        int beforeRow,
        int count,
        int patternRowNumber,
        int firstColumn,
        int lastColumn)
    {
        // Zero or negative counts leave every part untouched.
        if (count <= 0) return;
        var sheetData = worksheet.Root?.Element(Main + "sheetData")
            ?? throw new InvalidDataException("Summary worksheet has no sheetData.");
        // Throws when the pattern row is absent, so nothing is moved before that is known.
        var patternRow = sheetData.Elements(Main + "row")
            .FirstOrDefault(row => (int?)row.Attribute("r") == patternRowNumber)
            ?? throw new InvalidDataException("Summary row pattern is unavailable.");
        // The pattern cells are deep-copied now, before any cell moves, so the copies keep the
        // pattern's content even when the pattern row itself sits at or below beforeRow and is
        // shifted.
        var patternCells = patternRow.Elements(Main + "c")
            .Where(cell =>
                TryAddress((string?)cell.Attribute("r"), out _, out var column)
                && column >= firstColumn
                && column <= lastColumn)
            .Select(cell => new XElement(cell))
            .ToArray();
        if (patternCells.Length == 0)
            throw new InvalidDataException("Summary detail-cell pattern is unavailable.");

        // Targets are gathered into a list first, so the tree is not changed while its rows and
        // cells are being enumerated.
        var moves = new List<(XElement Cell, int Row, int Column)>();
        foreach (var row in sheetData.Elements(Main + "row"))
        {
            var rowNumber = (int?)row.Attribute("r") ?? 0;
            if (rowNumber < beforeRow) continue;
            foreach (var cell in row.Elements(Main + "c"))
            {
                if (!TryAddress((string?)cell.Attribute("r"), out _, out var column)) continue;
                if (column < firstColumn || column > lastColumn) continue;
                moves.Add((cell, rowNumber, column));
            }
        }

        // Moves run from the bottom row up and right to left. A cell's target row has therefore
        // already been emptied in that column before it lands there. Going top-down, moving row 10
        // to row 12 with count 2 would make InsertSummaryCell delete row 12's cell before that
        // cell had moved.
        foreach (var move in moves
                     .OrderByDescending(move => move.Row)
                     .ThenByDescending(move => move.Column))
        {
            move.Cell.Remove();
            move.Cell.SetAttributeValue(
                "r",
                Address(move.Row + count, move.Column));
            InsertSummaryCell(
                GetOrCreateSummaryRow(
                    sheetData,
                    move.Row + count,
                    patternRow),
                move.Cell,
                move.Column);
        }

        // Formulas on this sheet may refer to it without a sheet name, so unqualified references
        // are shifted too. This runs before the new rows are filled, so the pattern copies'
        // formulas are not shifted twice.
        foreach (var formula in worksheet.Descendants(Main + "f"))
        {
            formula.Value = ShiftFormulaRows(
                formula.Value,
                sheetName,
                beforeRow,
                count,
                firstColumn,
                lastColumn,
                shiftUnqualified: true);
        }
        // Other sheets reach this sheet only through qualified references.
        ShiftDependentSummaryFormulas(
            zip,
            workbook,
            worksheetPart,
            sheetName,
            beforeRow,
            count,
            firstColumn,
            lastColumn);

        // Range attributes such as merges and conditional formats on this sheet, then the ranges
        // of any table parts linked to it.
        ShiftSummaryTableRanges(
            worksheet,
            beforeRow,
            count,
            firstColumn,
            lastColumn);
        // Throws if a linked table straddles the column band.
        ShiftSummaryTableDefinitions(
            zip,
            worksheetPart,
            beforeRow,
            count,
            firstColumn,
            lastColumn);

        // Fills rows beforeRow through beforeRow + count - 1. With beforeRow 10 and count 2, rows
        // 10 and 11 are filled, each taking a copy of every pattern cell re-addressed to that row.
        for (var offset = 0; offset < count; offset++)
        {
            var rowNumber = beforeRow + offset;
            var row = GetOrCreateSummaryRow(sheetData, rowNumber, patternRow);
            foreach (var patternCell in patternCells)
            {
                var cell = new XElement(patternCell);
                if (!TryAddress((string?)cell.Attribute("r"), out _, out var column))
                    continue;
                cell.SetAttributeValue(
                    "r",
                    Address(rowNumber, column));
                // Relative row references follow the copy. With pattern row 5 and new row 10 the
                // delta is 5, so B5 becomes B10 while B$5 is kept.
                var formula = cell.Element(Main + "f");
                if (formula is not null)
                    formula.Value = TranslateRelativeFormulaRows(
                        formula.Value,
                        rowNumber - patternRowNumber);
                InsertSummaryCell(row, cell, column);
            }
        }

        // The zero-based position of the sheet among the workbook's sheet elements, matched
        // ignoring case, is what localSheetId holds for sheet-scoped names. Single throws if no
        // sheet or more than one sheet matches.
        var sheetIndex = workbook.Descendants(Main + "sheet")
            .Select((sheet, index) => (Sheet: sheet, Index: index))
            .Single(pair => string.Equals(
                (string?)pair.Sheet.Attribute("name"),
                sheetName,
                StringComparison.OrdinalIgnoreCase))
            .Index;
        // Names scoped to this sheet are shifted, including their unqualified references.
        // Workbook-scoped names are shifted only where they mention this sheet by name.
        foreach (var definedName in workbook.Descendants(Main + "definedName"))
        {
            var localSheetId = (int?)definedName.Attribute("localSheetId");
            if (localSheetId != sheetIndex &&
                !ReferencesSheet(definedName.Value, sheetName))
                continue;
            definedName.Value = ShiftFormulaRows(
                definedName.Value,
                sheetName,
                beforeRow,
                count,
                firstColumn,
                lastColumn,
                shiftUnqualified: localSheetId == sheetIndex);
        }
    }

    /// <summary>
    /// Rewrites formulas in every other worksheet of the workbook that reference sheetName with a
    /// qualifier, using the same row and column rules. Each part is loaded from zip and written
    /// back only when one of its formulas changed.
    /// </summary>
    private static void ShiftDependentSummaryFormulas(
        ZipArchive zip,
        XDocument workbook,
        string worksheetPart,
        string sheetName,
        int beforeRow,
        int count,
        int firstColumn,
        int lastColumn)
    {
        // Maps worksheet relationship ids in the workbook's relationships part to their
        // Relationship elements, so each sheet element can be resolved to its part path.
        var relationships = Load(zip, "xl/_rels/workbook.xml.rels")
            .Root!
            .Elements(Package + "Relationship")
            .Where(node => string.Equals(
                (string?)node.Attribute("Type"),
                WorksheetType,
                StringComparison.Ordinal))
            .ToDictionary(
                node => (string)node.Attribute("Id")!,
                StringComparer.Ordinal);

        // Sheets whose relationship id is not among the worksheet relationships are skipped.
        foreach (var sheet in workbook.Descendants(Main + "sheet"))
        {
            var relationshipId = (string?)sheet.Attribute(Office + "id");
            if (!relationships.TryGetValue(
                    relationshipId!,
                    out var relationship))
                continue;
            var partPath = ResolvePart(
                "xl/workbook.xml",
                (string)relationship.Attribute("Target")!);
            // The edited sheet itself is skipped, because its formulas were already shifted with
            // unqualified references included.
            if (partPath.Equals(
                    worksheetPart,
                    StringComparison.OrdinalIgnoreCase))
                continue;

            var dependentWorksheet = Load(zip, partPath);
            var changed = false;
            foreach (var formula in dependentWorksheet
                         .Descendants(Main + "f")
                         .Where(formula => ReferencesSheet(
                             formula.Value,
                             sheetName)))
            {
                var shifted = ShiftFormulaRows(
                    formula.Value,
                    sheetName,
                    beforeRow,
                    count,
                    firstColumn,
                    lastColumn,
                    shiftUnqualified: false);
                // ReferencesSheet only pre-filters, so a formula may still come back unchanged,
                // for example when its references lie above beforeRow or outside the column band.
                if (shifted.Equals(formula.Value, StringComparison.Ordinal))
                    continue;
                formula.Value = shifted;
                changed = true;
            }

            // Unchanged parts are left as stored in the package.
            if (changed)
                Write(zip, partPath, dependentWorksheet);
        }
    }

    /// <summary>
    /// Returns the row element numbered rowNumber, creating it if needed. A new row copies every
    /// attribute of pattern except r and spans, so it takes the pattern's other row settings.
    /// </summary>
    private static XElement GetOrCreateSummaryRow(
        XElement sheetData,
        int rowNumber,
        XElement pattern)
    {
        var existing = sheetData.Elements(Main + "row")
            .FirstOrDefault(row => (int?)row.Attribute("r") == rowNumber);
        if (existing is not null) return existing;

        // Only the attributes are copied here; the row starts with no cells.
        var row = new XElement(
            Main + "row",
            new XAttribute("r", rowNumber),
            pattern.Attributes()
                .Where(attribute => attribute.Name.LocalName is not ("r" or "spans"))
                .Select(attribute => new XAttribute(attribute)));
        // The new row goes before the first row with a higher number, keeping rows in ascending
        // order. Rows with no r attribute count as int.MaxValue, so the new row lands before them.
        var next = sheetData.Elements(Main + "row")
            .FirstOrDefault(candidate =>
                ((int?)candidate.Attribute("r") ?? int.MaxValue) > rowNumber);
        if (next is null) sheetData.Add(row);
        else next.AddBeforeSelf(row);
        return row;
    }

    /// <summary>
    /// Places cell in row at column, replacing any cell already there and keeping cells in
    /// ascending column order.
    /// </summary>
    private static void InsertSummaryCell(XElement row, XElement cell, int column)
    {
        // Only the first cell in the same column is removed.
        row.Elements(Main + "c")
            .FirstOrDefault(candidate =>
                TryAddress((string?)candidate.Attribute("r"), out _, out var other)
                && other == column)
            ?.Remove();
        // Cells whose address cannot be parsed are not used as the insertion point.
        var next = row.Elements(Main + "c")
            .FirstOrDefault(candidate =>
                TryAddress((string?)candidate.Attribute("r"), out _, out var other)
                && other > column);
        if (next is null) row.Add(cell);
        else next.AddBeforeSelf(cell);
    }

    /// <summary>
    /// Rewrites every ref or sqref attribute in the worksheet, such as merges, hyperlinks and data
    /// validation, treating each value as a space-separated list of ranges. When an element has
    /// both attributes, only ref is rewritten.
    /// </summary>
    private static void ShiftSummaryTableRanges(
        XDocument worksheet,
        int beforeRow,
        int count,
        int firstColumn,
        int lastColumn)
    {
        foreach (var rangeElement in worksheet.Descendants())
        {
            // The dimension element is left as it is.
            if (rangeElement.Name == Main + "dimension") continue;
            var rangeAttribute = rangeElement.Attribute("ref")
                ?? rangeElement.Attribute("sqref");
            if (rangeAttribute is null) continue;
            rangeAttribute.Value = string.Join(
                " ",
                rangeAttribute.Value.Split(
                        ' ',
                        StringSplitOptions.RemoveEmptyEntries)
                    .Select(token => ShiftSummaryRangeToken(
                        token,
                        beforeRow,
                        count,
                        firstColumn,
                        lastColumn)));
        }
    }

    /// <summary>
    /// Shifts one range or cell token that lies wholly inside the column band. With beforeRow 10
    /// and count 3, B10:D12 moves to B13:D15, B8:D12 grows to B8:D15, and B2:D5 is unchanged.
    /// </summary>
    private static string ShiftSummaryRangeToken(
        string token,
        int beforeRow,
        int count,
        int firstColumn,
        int lastColumn)
    {
        if (!TrySummaryRange(token, out var range)) return token;
        // A range that reaches even one column outside the band is returned as written, since only
        // the band's cells moved.
        if (range.FirstColumn < firstColumn || range.LastColumn > lastColumn)
            return token;
        if (range.FirstRow >= beforeRow)
        {
            range = range with
            {
                FirstRow = range.FirstRow + count,
                LastRow = range.LastRow + count,
            };
        }
        else if (range.LastRow >= beforeRow)
        {
            // The range starts above the insertion point and ends inside the shifted area, so only
            // its end moves.
            range = range with { LastRow = range.LastRow + count };
        }

        // A token that had a colon keeps range syntax even if it now covers one cell. Dollar signs
        // are not written back, because TrySummaryRange removed them.
        return SummaryRangeAddress(
            range,
            token.Contains(':', StringComparison.Ordinal));
    }

    /// <summary>
    /// Shifts the ref and autoFilter ref of every table part linked to the worksheet, writing each
    /// table part back into zip.
    /// </summary>
    private static void ShiftSummaryTableDefinitions(
        ZipArchive zip,
        string worksheetPart,
        int beforeRow,
        int count,
        int firstColumn,
        int lastColumn)
    {
        var relsPath = RelationshipPart(worksheetPart);
        // A worksheet with no relationships part has no tables to update.
        if (zip.GetEntry(relsPath) is null) return;
        // Only relationships whose Type ends in "/table" are treated as tables.
        var tableRelationships = Load(zip, relsPath).Root!
            .Elements(Package + "Relationship")
            .Where(node => ((string?)node.Attribute("Type"))?
                .EndsWith("/table", StringComparison.OrdinalIgnoreCase) == true)
            .ToArray();
        foreach (var relationship in tableRelationships)
        {
            var partPath = ResolvePart(
                worksheetPart,
                (string)relationship.Attribute("Target")!);
            if (zip.GetEntry(partPath) is null) continue;
            var table = Load(zip, partPath);
            var refAttribute = table.Root?.Attribute("ref");
            // A table in the band reaching beforeRow or below, but also covering columns outside
            // the band, cannot be both shifted and left as it is. Tables are checked one at a
            // time, so tables handled before the one that throws have already been written.
            if (refAttribute is not null
                && TrySummaryRange(refAttribute.Value, out var tableRange)
                && tableRange.LastRow >= beforeRow
                && tableRange.FirstColumn <= lastColumn
                && tableRange.LastColumn >= firstColumn
                && (tableRange.FirstColumn < firstColumn
                    || tableRange.LastColumn > lastColumn))
            {
                throw new InvalidDataException(
                    "Summary expansion is ambiguous because an Excel table spans both " +
                    "the detected project table and adjacent preserved columns.");
            }
            // Tables wholly outside the band pass through ShiftSummaryRangeToken unchanged.
            refAttribute?.SetValue(ShiftSummaryRangeToken(
                refAttribute.Value,
                beforeRow,
                count,
                firstColumn,
                lastColumn));
            // The filter range is shifted with the same rule as the table range.
            var autoFilterRef = table.Root?.Element(Main + "autoFilter")?.Attribute("ref");
            autoFilterRef?.SetValue(ShiftSummaryRangeToken(
                autoFilterRef.Value,
                beforeRow,
                count,
                firstColumn,
                lastColumn));
            // Written even when neither range changed.
            Write(zip, partPath, table);
        }
    }

    /// <summary>
    /// Parses "A1" or "A1:B2", ignoring dollar signs, into a range with ordered corners. A single
    /// address gives a one-cell range, and reversed corners are normalised, so "C5:A2" gives rows 2
    /// to 5 and columns 1 to 3.
    /// </summary>
    private static bool TrySummaryRange(
        string value,
        out SummaryRange range)
    {
        var addresses = value
            .Replace("$", string.Empty, StringComparison.Ordinal)
            .Split(':');
        // More than one colon, or a corner that TryAddress rejects, fails the parse and returns a
        // default range.
        if (addresses.Length is < 1 or > 2
            || !TryAddress(addresses[0], out var firstRow, out var firstColumn)
            || !TryAddress(
                addresses[^1],
                out var lastRow,
                out var lastColumn))
        {
            range = default;
            return false;
        }
        range = new SummaryRange(
            Math.Min(firstRow, lastRow),
            Math.Max(firstRow, lastRow),
            Math.Min(firstColumn, lastColumn),
            Math.Max(firstColumn, lastColumn));
        return true;
    }

    /// <summary>
    /// Formats a range as A1 notation without dollar signs.
    /// </summary>
    private static string SummaryRangeAddress(
        SummaryRange range,
        bool rangeSyntax)
    {
        // The single-address form is used only when the source had no colon and the range is one
        // cell.
        if (!rangeSyntax
            && range.FirstRow == range.LastRow
            && range.FirstColumn == range.LastColumn)
            return Address(range.FirstRow, range.FirstColumn);
        return Address(range.FirstRow, range.FirstColumn) + ":" +
            Address(range.LastRow, range.LastColumn);
    }

    /// <summary>
    /// Stretches the first merge found in the block's work column that starts at block.FirstRow and
    /// ends above block.TotalRow so that it ends on the row just above the total. With FirstRow 8
    /// and TotalRow 15, B8:B12 becomes B8:B14.
    /// </summary>
    private static void ExtendSummaryWorkMerge(
        XDocument worksheet,
        SummaryBlock block)
    {
        var merges = worksheet.Root?.Element(Main + "mergeCells");
        if (merges is null) return;
        foreach (var merge in merges.Elements(Main + "mergeCell"))
        {
            if (!TrySummaryRange((string)merge.Attribute("ref")!, out var range))
                continue;
            // Merges spanning more than the work column, starting on another row, or already
            // reaching the total row are skipped.
            if (range.FirstColumn != block.WorkColumn
                || range.LastColumn != block.WorkColumn
                || range.FirstRow != block.FirstRow
                || range.LastRow >= block.TotalRow)
                continue;
            merge.SetAttributeValue(
                "ref",
                SummaryRangeAddress(
                    range with { LastRow = block.TotalRow - 1 },
                    rangeSyntax: true));
            // Only one merge is changed.
            return;
        }
    }

    /// <summary>
    /// Deep-copies pattern as row newRow, re-addressing each cell and moving relative row
    /// references in its formulas by newRow - oldRow. The row's other attributes are kept as in
    /// pattern.
    /// </summary>
    private static XElement CloneRow(
        XElement pattern,
        int newRow,
        int oldRow)
    {
        var clone = new XElement(pattern);
        clone.SetAttributeValue("r", newRow);
        foreach (var cell in clone.Elements(Main + "c"))
        {
            if (!TryAddress(
                    (string?)cell.Attribute("r"),
                    out _,
                    out var column)) continue;
            cell.SetAttributeValue(
                "r",
                Address(newRow, column));
            var formula = cell.Element(Main + "f");
            if (formula is not null) formula.Value =
                TranslateRelativeFormulaRows(
                    formula.Value,
                    newRow - oldRow);
        }
        return clone;
    }

    /// <summary>
    /// Adds delta to every row number not marked with $, the same way a copied cell's formula
    /// follows its new position. With delta 3, B4 becomes B7 and $B4 becomes $B7, while B$4 stays.
    /// The lookbehind stops matches that start in the middle of a word. A sheet-qualified reference
    /// is shifted the same way, since the qualifier is not examined.
    /// </summary>
    private static string TranslateRelativeFormulaRows(
        string formula,
        int delta)
    {
        return Regex.Replace(
            formula,
            @"(?<![A-Za-z0-9_])(?<column>\$?[A-Z]{1,3})(?<absolute>\$?)(?<row>\d+)",
            match =>
            {
                // A $ before the row fixes the row, so the match is returned unchanged.
                if (match.Groups["absolute"].Value == "$") return match.Value;
                var row = int.Parse(
                        match.Groups["row"].Value,
                        CultureInfo.InvariantCulture)
                    + delta;
                return match.Groups["column"].Value +
                    row.ToString(CultureInfo.InvariantCulture);
            },
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Adds delta to row numbers at or below beforeRow in references to sheetName that fall within
    /// the column band. Each corner of a range is shifted separately, so with beforeRow 10 and
    /// delta 2, A5:A12 becomes A5:A14 and A10 becomes A12. Dollar signs do not stop the shift,
    /// because inserted rows move the referenced cells themselves. A plain sheet name may include
    /// characters in U+0600 to U+06FF, and a quoted one may contain doubled quotes.
    /// </summary>
    private static string ShiftFormulaRows(
        string formula,
        string sheetName,
        int beforeRow,
        int delta,
        int firstColumn,
        int lastColumn,
        bool shiftUnqualified)
    {
        return Regex.Replace(
            formula,
            @"(?:(?:'(?<quoted>(?:[^']|'')+)'|(?<plain>[A-Za-z_\u0600-\u06FF][A-Za-z0-9_. \u0600-\u06FF]*))!)?" +
            @"(?<column>\$?[A-Z]{1,3})(?<absolute>\$?)(?<row>\d+)" +
            @"(?::(?<endColumn>\$?[A-Z]{1,3})(?<endAbsolute>\$?)(?<endRow>\d+))?",
            match =>
            {
                // A quoted name has its doubled quotes turned back into single quotes before being
                // compared.
                var qualifiedSheet = match.Groups["quoted"].Success
                    ? match.Groups["quoted"].Value.Replace(
                        "''",
                        "'",
                        StringComparison.Ordinal)
                    : match.Groups["plain"].Success
                        ? match.Groups["plain"].Value.Trim()
                        : null;
                // References without a sheet name are changed only when the formula belongs to the
                // edited sheet or to a name scoped to it.
                if (qualifiedSheet is null && !shiftUnqualified) return match.Value;
                if (qualifiedSheet is not null
                    && !qualifiedSheet.Equals(
                        sheetName,
                        StringComparison.OrdinalIgnoreCase))
                    return match.Value;
                // Everything before the column, meaning the sheet qualifier and its "!", is kept
                // as written.
                var dollarOffset = match.Groups["column"].Index - match.Index;
                var prefix = match.Value[..dollarOffset];
                var shifted = prefix + ShiftFormulaCorner(
                    match.Groups["column"].Value,
                    match.Groups["absolute"].Value,
                    match.Groups["row"].Value,
                    beforeRow,
                    delta,
                    firstColumn,
                    lastColumn);
                // The end corner of a range shares the sheet qualifier of its first corner.
                if (match.Groups["endRow"].Success)
                    shifted += ":" + ShiftFormulaCorner(
                        match.Groups["endColumn"].Value,
                        match.Groups["endAbsolute"].Value,
                        match.Groups["endRow"].Value,
                        beforeRow,
                        delta,
                        firstColumn,
                        lastColumn);
                return shifted;
            },
            RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Shifts one cell corner by delta when its column lies in the band and its row is at or below
    /// beforeRow. Otherwise the original text is returned, keeping both $ markers.
    /// </summary>
    private static string ShiftFormulaCorner(
        string columnText,
        string absolute,
        string rowText,
        int beforeRow,
        int delta,
        int firstColumn,
        int lastColumn)
    {
        // Column letters are read in base 26 with A = 1, so "AB" gives 1 × 26 + 2 = 28.
        var column = 0;
        foreach (var character in columnText.TrimStart('$').ToUpperInvariant())
            column = (column * 26) + (character - 'A' + 1);
        var row = int.Parse(rowText, CultureInfo.InvariantCulture);
        // Each corner is tested on its own, which is how a range that straddles beforeRow grows
        // instead of moving.
        if (column < firstColumn || column > lastColumn || row < beforeRow)
            return columnText + absolute + rowText;
        return columnText + absolute +
            (row + delta).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shifts, in every column, the rows at or below beforeRow by delta in the worksheet's
    /// positional attributes, including the dimension, unlike ShiftSummaryTableRanges.
    /// </summary>
    private static void ShiftWorksheetRanges(
        XDocument worksheet,
        int beforeRow,
        int delta)
    {
        // Only these four element kinds have their ref rewritten; other elements with a ref
        // attribute are left as they are.
        foreach (var element in worksheet
                     .Descendants()
                     .Where(element => element.Attribute("ref") is not null
                         && (element.Name == Main + "dimension"
                             || element.Name == Main + "mergeCell"
                             || element.Name == Main + "autoFilter"
                             || element.Name == Main + "hyperlink")))
            element.SetAttributeValue(
                "ref",
                ShiftRangeList(
                    (string)element.Attribute("ref")!,
                    beforeRow,
                    delta));

        // Every sqref attribute in the document is shifted, whatever element holds it.
        foreach (var element in worksheet
                     .Descendants()
                     .Where(element => element.Attribute("sqref") is not null))
            element.SetAttributeValue(
                "sqref",
                ShiftRangeList(
                    (string)element.Attribute("sqref")!,
                    beforeRow,
                    delta));

        // Every brk element whose id is at or below beforeRow is moved by delta.
        foreach (var pageBreak in worksheet.Descendants(Main + "brk"))
        {
            var id = (int?)pageBreak.Attribute("id");
            if (id is not null && id.Value >= beforeRow)
                pageBreak.SetAttributeValue("id", id.Value + delta);
        }
    }

    /// <summary>
    /// Shifts each corner in a space-separated list of ranges when its row is at or below
    /// beforeRow. Corners that cannot be parsed are kept verbatim. With beforeRow 10 and delta 2,
    /// "A5:C12 $A$12" becomes "A5:C14 $A$14".
    /// </summary>
    private static string ShiftRangeList(
        string value,
        int beforeRow,
        int delta)
    {
        return string.Join(
            " ",
            value
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(range => string.Join(
                    ":",
                    range.Split(':')
                        .Select(address =>
                        {
                            if (!TryAddress(
                                    address.Replace("$", string.Empty, StringComparison.Ordinal),
                                    out var row,
                                    out var column)
                                || row < beforeRow) return address;
                            // Dollar markers are rebuilt: a leading $ is kept on the column, and a
                            // $ is put before the row when "$" followed by the old row number
                            // appears in the address.
                            return (address.StartsWith('$') ? "$" : string.Empty) +
                                ColumnName(column) +
                                (address.Contains(
                                     "$" + row.ToString(CultureInfo.InvariantCulture),
                                     StringComparison.Ordinal)
                                     ? "$"
                                     : string.Empty) +
                                (row + delta).ToString(CultureInfo.InvariantCulture);
                        }))));
    }

    /// <summary>
    /// Makes the cell at row, column an inline string holding value, first removing any formula,
    /// cached value or earlier inline string. The cell's other attributes, such as style, are kept.
    /// </summary>
    private static void SetInlineText(
        XDocument worksheet,
        int row,
        int column,
        string value)
    {
        var cell = EnsureCell(worksheet, row, column);
        cell.Elements(Main + "f").Remove();
        cell.Elements(Main + "v").Remove();
        cell.Elements(Main + "is").Remove();
        cell.SetAttributeValue("t", "inlineStr");
        cell.Add(new XElement(Main + "is", new XElement(Main + "t", value)));
    }

    /// <summary>
    /// Writes formula into the cell, dropping any type attribute, value or inline string so the
    /// cell reads as a plain formula cell.
    /// </summary>
    private static void SetFormula(
        XDocument worksheet,
        int row,
        int column,
        string formula)
    {
        var cell = EnsureCell(worksheet, row, column);
        cell.Attribute("t")?.Remove();
        cell.Elements(Main + "f").Remove();
        cell.Elements(Main + "v").Remove();
        cell.Elements(Main + "is").Remove();
        // The v element, the cell's cached result in SpreadsheetML, is written as 0.
        cell.Add(
            new XElement(Main + "f", formula),
            new XElement(Main + "v", "0"));
    }

    /// <summary>
    /// Empties an existing cell of its type, formula, value and inline string while leaving the
    /// element and its other attributes. Does nothing if no cell has that address.
    /// </summary>
    private static void ClearCell(XDocument worksheet, int row, int column)
    {
        var cell = FindCell(worksheet, row, column);
        if (cell is null) return;
        cell.Attribute("t")?.Remove();
        cell.Elements(Main + "f").Remove();
        cell.Elements(Main + "v").Remove();
        cell.Elements(Main + "is").Remove();
    }

    /// <summary>
    /// Returns the cell at row, column, adding the row and the cell when they are missing. Rows
    /// stay in ascending row order and cells in ascending column order. Throws when the worksheet
    /// has no sheetData.
    /// </summary>
    private static XElement EnsureCell(XDocument worksheet, int row, int column)
    {
        var sheetData = worksheet.Root?.Element(Main + "sheetData")
            ?? throw new InvalidDataException("Worksheet has no sheetData.");
        var rowElement = sheetData.Elements(Main + "row")
            .FirstOrDefault(node => (int?)node.Attribute("r") == row);
        if (rowElement is null)
        {
            // Unlike GetOrCreateSummaryRow, a row made here carries only its r attribute.
            rowElement = new XElement(Main + "row", new XAttribute("r", row));
            var nextRow = sheetData.Elements(Main + "row")
                .FirstOrDefault(node => ((int?)node.Attribute("r") ?? int.MaxValue) > row);
            if (nextRow is null) sheetData.Add(rowElement);
            else nextRow.AddBeforeSelf(rowElement);
        }
        // The lookup compares address strings, ignoring case, so a cell whose r attribute is
        // written differently, for example with $, is not matched and a second cell is added.
        var cell = rowElement.Elements(Main + "c")
            .FirstOrDefault(node => string.Equals(
                (string?)node.Attribute("r"),
                Address(row, column),
                StringComparison.OrdinalIgnoreCase));
        if (cell is not null) return cell;
        cell = new XElement(Main + "c", new XAttribute("r", Address(row, column)));
        var next = rowElement.Elements(Main + "c")
            .FirstOrDefault(node =>
                TryAddress((string?)node.Attribute("r"), out _, out var other)
                && other > column);
        if (next is null) rowElement.Add(cell);
        else next.AddBeforeSelf(cell);
        return cell;
    }

    /// <summary>
    /// Searches every c element in the document for an exact address string, ignoring case, and
    /// returns the first match or null.
    /// </summary>
    private static XElement? FindCell(XDocument worksheet, int row, int column)
    {
        return worksheet.Descendants(Main + "c")
            .FirstOrDefault(cell => string.Equals(
                (string?)cell.Attribute("r"),
                Address(row, column),
                StringComparison.OrdinalIgnoreCase));
    }
}
