/*
 * Edits the spreadsheet XML inside a zip package to build company breakdown sheets from prototype
 * rows. Row helpers find the end of a dynamic item block, locate prototype rows, clone a prototype
 * row to a new row number while retargeting its formula references, renumber rows and duplicate
 * single-row merges. Label helpers choose division, section, family and price-row text for
 * generated items, and most of them hand the final choice to BreakdownPresentationResolver.
 * PrepareCompanyWorkbookTopology copies a worksheet part for each auto layout and registers it in
 * the workbook, its relationships and the content types, then writes those three parts back into
 * the archive.
 */
using System.IO.Compression;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Infrastructure.Export;

internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Returns the highest row number after dynamicRange.LastRow that still looks like an item row,
    /// searching no further than the larger of that row and the layout's used range; if no row
    /// qualifies, it returns dynamicRange.LastRow. Qualifying rows need not be contiguous, so Max
    /// picks the furthest one even across gaps.
    /// </summary>
    private static int FindCompanyDynamicLastRow(
        IEnumerable<XElement> rows,
        string[] shared,
        CompanyItemLayout layout,
        CompanyRange dynamicRange,
        int prototypeRow)
    {
        // The rows are materialized once because they are searched for the prototype and then
        // filtered again.
        var rowArray = rows as XElement[] ?? rows.ToArray();
        XElement? prototype = rowArray.FirstOrDefault(row => (int?)row.Attribute("r") == prototypeRow);
        // Holds the column indexes where the prototype row carries a formula; if the prototype row
        // is absent, the set is empty.
        HashSet<int> formulaColumns = prototype?
            .Elements(Main + "c")
            .Where(cell => cell.Element(Main + "f") is not null)
            .Select(cell => ColumnIndex((string?)cell.Attribute("r")))
            .ToHashSet()
            ?? new HashSet<int>();
        // Requires at least half of the prototype's formula columns, and never fewer than one.
        // Example: 5 formula columns give 2, while 0 or 1 give 1.
        int threshold = Math.Max(1, formulaColumns.Count / 2);
        int limit = Math.Max(dynamicRange.LastRow, layout.UsedRange.LastRow);
        return rowArray
            .Where(row => (int?)row.Attribute("r") is { } number && number > dynamicRange.LastRow && number <= limit)
            .Where(row =>
            {
                XElement[] cells = row.Elements(Main + "c").ToArray();
                XElement? descriptionCell = cells
                    .FirstOrDefault(cell => ColumnIndex((string?)cell.Attribute("r")) == layout.Description.Column);
                XElement? unitCell = layout.Unit is null ? null : cells
                    .FirstOrDefault(cell => ColumnIndex((string?)cell.Attribute("r")) == layout.Unit.Column);
                XElement? priceCell = cells
                    .FirstOrDefault(cell => ColumnIndex((string?)cell.Attribute("r")) == layout.FinalRate.Column);
                // A row counts as described when its description cell has text and, if the layout
                // has a unit column, its unit cell has text too.
                bool description = !string.IsNullOrWhiteSpace(
                                       descriptionCell is null ? null : CellText(descriptionCell, shared))
                                   && (layout.Unit is null
                                       || !string.IsNullOrWhiteSpace(
                                           unitCell is null ? null : CellText(unitCell, shared)));
                // Counts only formulas that sit in columns where the prototype also had a formula,
                // so unrelated formulas do not make a row look like an item.
                int sublayoutFormulaCount = cells.Count(cell =>
                    cell.Element(Main + "f") is not null
                    && formulaColumns.Contains(ColumnIndex((string?)cell.Attribute("r"))));
                // Example: prototype formulas in 4 columns give a threshold of 2, so a row with a
                // final-rate formula plus one other matching formula qualifies. The price cell's
                // own formula also counts when its column is in the set.
                bool calculatedPrice = priceCell?.Element(Main + "f") is not null
                                       && sublayoutFormulaCount >= threshold;
                return description || calculatedPrice;
            })
            .Select(row => (int)row.Attribute("r")!)
            .DefaultIfEmpty(dynamicRange.LastRow)
            .Max();
    }

    /// <summary>
    /// True when the row holds at least one formula or numeric cached value and no non-blank text
    /// cell; a row number not present in rows gives false.
    /// </summary>
    private static bool IsCompanyAssumptionRow(IEnumerable<XElement> rows, string[] shared, int rowNumber)
    {
        XElement? row = rows.FirstOrDefault(candidate => (int?)candidate.Attribute("r") == rowNumber);
        if (row is null)
        {
            return false;
        }

        bool hasValue = row.Elements(Main + "c").Any(cell =>
            cell.Element(Main + "f") is not null
            || decimal.TryParse(cell.Element(Main + "v")?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out _));
        bool hasPersistedText = row.Elements(Main + "c").Any(cell =>
        {
            string? type = (string?)cell.Attribute("t");
            // Type "str" marks a formula's text result, so a formula that evaluates to text also
            // disqualifies the row.
            return (type == "s" || type == "inlineStr" || type == "str")
                   && !string.IsNullOrWhiteSpace(CellText(cell, shared));
        });
        return hasValue && !hasPersistedText;
    }

    /// <summary>
    /// Builds a copy of the prototype row renumbered to destinationRow; an empty row is used if the
    /// prototype is missing. Without keepFormulas, cells outside firstColumn..lastColumn are
    /// dropped and those inside are cleared. With keepFormulas, formulas are retargeted, numeric
    /// constants are kept and other cells are cleared.
    /// </summary>
    private static XElement ClonePresentationRow(
        IEnumerable<XElement> rows,
        int prototypeRow,
        int destinationRow,
        int firstColumn,
        int lastColumn,
        bool keepFormulas = false,
        string? helperSheet = null,
        CompanyRange? dynamicRange = null,
        ManualPricingResetPlan? resetPlan = null)
    {
        XElement[] rowArray = rows as XElement[] ?? rows.ToArray();
        XElement source = rowArray.FirstOrDefault(row => (int?)row.Attribute("r") == prototypeRow)
                          ?? new XElement(Main + "row");
        // A deep copy, so edits below leave the prototype row in the sheet unchanged.
        XElement clone = new(source);
        clone.SetAttributeValue("r", destinationRow);
        // Copied to an array because cells may be removed while iterating.
        foreach (XElement cell in clone.Elements(Main + "c").ToArray())
        {
            int column = ColumnIndex((string?)cell.Attribute("r"));
            cell.SetAttributeValue("r", Address(destinationRow, column, false, false));
            XElement? formula = cell.Element(Main + "f");
            if (column < firstColumn || column > lastColumn)
            {
                // With keepFormulas, out-of-window cells fall through and are handled like
                // in-window cells.
                if (!keepFormulas)
                {
                    cell.Remove();
                    continue;
                }
            }

            if (keepFormulas && formula is not null)
            {
                // A shared-formula child has empty text, so it is first expanded from its owner's
                // formula at the prototype position.
                formula.Value = ResolvePrototypeFormula(
                    rowArray,
                    cell,
                    formula,
                    prototypeRow,
                    column);
                // Drops t, si and ref so the clone becomes a standalone formula; this must follow
                // the resolution above, which reads those attributes.
                formula.RemoveAttributes();
                // References are retargeted in priority order. A reference listed in
                // DetachedPrices goes to the helper sheet at destinationRow and the detached
                // column. Otherwise, a dynamic-range row other than the prototype goes to the same
                // address on the helper sheet. Otherwise the reference stays on this sheet, and a
                // prototype-row reference moves to destinationRow when its row is relative or
                // listed in PerItem. Example: prototype 10, destination 25, =E10*F$10 with F10 not
                // in PerItem becomes =E25*F$10.
                formula.Value = RewriteFormula(formula.Value, (referencedColumn, referencedRow, absoluteColumn, absoluteRow) =>
                    resetPlan?.DetachedPrices.TryGetValue(Address(referencedRow, referencedColumn, false, false), out int detachedColumn) is true
                        ? "'" + helperSheet!.Replace("'", "''", StringComparison.Ordinal) + "'!"
                            + Address(destinationRow, detachedColumn, absoluteColumn, absoluteRow)
                        : helperSheet is not null && referencedRow != prototypeRow
                          && dynamicRange is not null
                          && referencedRow >= dynamicRange.FirstRow
                          && referencedRow <= dynamicRange.LastRow
                            ? "'" + helperSheet.Replace("'", "''", StringComparison.Ordinal) + "'!"
                                + Address(referencedRow, referencedColumn, absoluteColumn, absoluteRow)
                            : Address(
                                referencedRow == prototypeRow
                                   && (!absoluteRow || resetPlan?.PerItem.Contains(Address(referencedRow, referencedColumn, false, false)) is true)
                                    ? destinationRow
                                    : referencedRow,
                                referencedColumn,
                                absoluteColumn,
                                absoluteRow));
                // The cached result no longer matches the rewritten formula, so it is removed.
                cell.Element(Main + "v")?.Remove();
                continue;
            }

            // Numeric constants, such as rates typed into the prototype, are carried over
            // unchanged.
            if (keepFormulas && decimal.TryParse(
                    cell.Element(Main + "v")?.Value,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out _))
            {
                continue;
            }
            ClearCell(cell);
        }

        return clone;
    }

    /// <summary>
    /// Returns the formula text for a prototype cell. Explicit text is returned as is. A
    /// shared-formula child is expanded from the first cell with the same si that has non-blank
    /// text, shifting that text's relative references by the offset between the two cells. Example:
    /// owner C5 =A5*$B$5 and prototype C9 give =A9*$B$5.
    /// </summary>
    private static string ResolvePrototypeFormula(
        IEnumerable<XElement> rows,
        XElement cell,
        XElement formula,
        int prototypeRow,
        int prototypeColumn)
    {
        if (!string.IsNullOrWhiteSpace(formula.Value))
        {
            return formula.Value;
        }

        // A blank non-shared formula, or one without si, cannot be expanded, so its empty text is
        // returned.
        if (!string.Equals((string?)formula.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)
            || formula.Attribute("si") is null)
        {
            return formula.Value;
        }

        string sharedIndex = (string)formula.Attribute("si")!;
        XElement? owner = rows
            .SelectMany(row => row.Elements(Main + "c"))
            .FirstOrDefault(candidate =>
            {
                XElement? candidateFormula = candidate.Element(Main + "f");
                return candidateFormula is not null
                       && string.Equals((string?)candidateFormula.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)
                       && string.Equals((string?)candidateFormula.Attribute("si"), sharedIndex, StringComparison.Ordinal)
                       && !string.IsNullOrWhiteSpace(candidateFormula.Value);
            });
        XElement? ownerFormula = owner?.Element(Main + "f");
        // If no owner with text is found, the child's empty text is returned.
        if (ownerFormula is null)
        {
            return formula.Value;
        }

        (int ownerColumn, int ownerRow) = QsFormula.ParseAddress((string)owner!.Attribute("r")!);
        int rowDelta = prototypeRow - ownerRow;
        int columnDelta = prototypeColumn - ownerColumn;
        return RewriteFormula(ownerFormula.Value, (column, row, absoluteColumn, absoluteRow) => Address(
            absoluteRow ? row : row + rowDelta,
            absoluteColumn ? column : column + columnDelta,
            absoluteColumn,
            absoluteRow));
    }

    /// <summary>
    /// Renumbers a row and its cell addresses by delta, treating a missing r as 0. Formulas and
    /// merges that point at the row are not touched here.
    /// </summary>
    private static void ShiftRow(XElement row, int delta)
    {
        int number = ((int?)row.Attribute("r") ?? 0) + delta;
        row.SetAttributeValue("r", number);
        foreach (XElement cell in row.Elements(Main + "c"))
        {
            cell.SetAttributeValue("r", Address(number, ColumnIndex((string?)cell.Attribute("r")), false, false));
        }
    }

    /// <summary>
    /// Returns the first row in rows order, within range, where any cell's text satisfies
    /// predicate, or fallback when none does.
    /// </summary>
    private static int FindPrototypeRow(
        IEnumerable<XElement> rows,
        string[] shared,
        CompanyRange range,
        Func<string, bool> predicate,
        int fallback)
    {
        XElement? row = rows
            .Where(row => (int?)row.Attribute("r") is { } number && number >= range.FirstRow && number <= range.LastRow)
            .FirstOrDefault(row => row.Elements(Main + "c").Select(cell => CellText(cell, shared)).Any(predicate));
        return row is null ? fallback : (int)row.Attribute("r")!;
    }

    /// <summary>
    /// Uses the row directly above generalRow when that row exists in rows and is not above
    /// range.FirstRow; otherwise it uses fallback.
    /// </summary>
    private static int FindFamilyPrototype(
        IEnumerable<XElement> rows,
        string[] shared,
        CompanyRange range,
        int generalRow,
        int fallback)
    {
        return rows.FirstOrDefault(candidate => (int?)candidate.Attribute("r") == generalRow - 1) != null
               && generalRow - 1 >= range.FirstRow
            ? generalRow - 1
            : fallback;
    }

    /// <summary>
    /// Adds a copy at destinationRow, with the same columns, of each merge that spans only
    /// sourceRow; merges over several rows are skipped. New elements go to output, not into the
    /// worksheet.
    /// </summary>
    private static void CloneSingleRowMerges(
        XDocument worksheet,
        int sourceRow,
        int destinationRow,
        ICollection<XElement> output)
    {
        foreach (XElement merge in worksheet.Descendants(Main + "mergeCell"))
        {
            CompanyRange range = ParseRange((string)merge.Attribute("ref")!);
            if (range.FirstRow == sourceRow && range.LastRow == sourceRow)
            {
                output.Add(new XElement(Main + "mergeCell",
                    new XAttribute("ref", RangeAddress(range with { FirstRow = destinationRow, LastRow = destinationRow }))));
            }
        }
    }

    /// <summary>
    /// Keeps the item's division when it fits the discipline; otherwise it derives a division from
    /// system keywords. Check order matters: for Mechanical, fire terms beat HVAC terms, so "fire
    /// fighting HVAC" gives 21. Every non-Mechanical discipline takes the electrical branch; for
    /// example, system "CCTV" gives 28.
    /// </summary>
    private static string DivisionLabel(DynamicGeneratedItem item)
    {
        BoqItem source = item.Source;
        string value = First(source.Division, item.Resolved.Identity.Division);
        if (CompatibleHierarchy(value, source.Discipline))
        {
            return value;
        }
        string system = First(source.MepSystem, item.Resolved.Identity.System, source.System);
        return source.Discipline == MepDiscipline.Mechanical
            ? ContainsAny(system, "fire fighting", "fire suppression")
                ? "21 — Fire Suppression"
                : ContainsAny(system, "hvac", "air conditioning", "ventilation")
                    ? "23 — HVAC"
                    : "22 — Plumbing"
            : ContainsAny(system, "fire alarm", "cctv", "access control", "security")
                ? "28 — Electronic Safety and Security"
                : ContainsAny(system, "elv", "data", "telephone", "intercom", "smatv", "communication", "public address")
                    ? "27 — Communications"
                    : "26 — Electrical";
    }

    private static string SectionLabel(DynamicGeneratedItem item)
        => ResolveSectionLabelForExport(item.Source);

    internal static string ResolveSectionLabelForExport(BoqItem source)
        => BreakdownPresentationResolver.SectionTitle(source);

    /// <summary>
    /// Picks the first non-blank, trimmed name from the item's group, family fields and resolved
    /// family as a candidate for the resolver.
    /// </summary>
    private static string FamilyLabel(DynamicGeneratedItem item)
    {
        BoqItem source = item.Source;
        string candidate = First(
            source.Group,
            source.MepFamily,
            source.Family,
            item.Resolved.Identity.Family,
            item.Resolved.Family.Name.En);
        return ResolveFamilyLabelForExport(source, candidate);
    }

    internal static string ResolveFamilyLabelForExport(BoqItem source, string? candidate = null)
        => BreakdownPresentationResolver.FamilyTitle(source, candidate);

    /// <summary>
    /// Resolves each item on its own scope, keeps the non-blank results, then resolves the first of
    /// them against the whole list. An empty list, or one where every result is blank, gives an
    /// empty string.
    /// </summary>
    internal static string ResolveGeneralDescriptionForExport(
        IReadOnlyList<BoqItem> items,
        bool arabic)
    {
        if (items.Count == 0)
        {
            return string.Empty;
        }

        string[] distinct = items
            .Select(item => BreakdownGeneralDescriptionResolver.Resolve(
                item.WorkingFamilyScope ?? item.GeneralDescription,
                [item],
                arabic))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
        return distinct.Length == 0
            ? string.Empty
            : BreakdownGeneralDescriptionResolver.Resolve(distinct[0], items, arabic);
    }

    /// <summary>
    /// Decides whether a division label fits a discipline. A division number wins, then mechanical
    /// keywords; otherwise the label fails only if it has electrical keywords and the discipline is
    /// not Electrical. Example: "Division 26 Lighting" with Mechanical is false, and "General" is
    /// true for any discipline.
    /// </summary>
    private static bool CompatibleHierarchy(string value, MepDiscipline discipline)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        Match numeric = Regex.Match(
            value,
            @"\b(?:division\s*|div\.?\s*)?(21|22|23|26|27|28)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (numeric.Success)
        {
            return discipline == MepDiscipline.Mechanical
                ? numeric.Groups[1].Value is "21" or "22" or "23"
                : numeric.Groups[1].Value is "26" or "27" or "28";
        }

        if (Regex.IsMatch(value, @"\b(?:mechanical|hvac|plumbing|drainage|fire\s*fighting)\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return discipline == MepDiscipline.Mechanical;
        }

        return !Regex.IsMatch(value,
                   @"\b(?:electrical|lighting|power|elv|communications?|data|intercom|smatv|fire\s*alarm)\b",
                   RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
               || discipline == MepDiscipline.Electrical;
    }

    /// <summary>
    /// Case-insensitive substring match on any term.
    /// </summary>
    private static bool ContainsAny(string value, params string[] terms)
        => terms.Any(term => value.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds the prefix unless the text already starts with it, ignoring case.
    /// </summary>
    private static string DivisionHeading(string value)
        => value.StartsWith("division", StringComparison.OrdinalIgnoreCase) ? value : "DIVISION " + value;

    private static string SectionHeading(string value)
        => value.StartsWith("section", StringComparison.OrdinalIgnoreCase) ? value : "SECTION " + value;

    private static string GeneralDescription(BoqItem item)
        => First(item.GeneralDescription, item.Description);

    /// <summary>
    /// With no size, the label is the description. With a size, a description of at most 140
    /// characters that differs from the general description is kept; otherwise the label is the
    /// size plus the primary object name, unless the size already contains it, with whitespace
    /// collapsed. Example: "DN50" and "Gate Valve" give "DN50 Gate Valve". The resolver receives
    /// this label only as a preference.
    /// </summary>
    private static string PriceRowDescription(DynamicGeneratedItem item, IReadOnlyList<BoqItem> familyItems)
    {
        BoqItem source = item.Source;
        string label;
        if (string.IsNullOrWhiteSpace(source.SizeOrCapacity))
        {
            label = source.Description;
        }
        else
        {
            string primary = First(source.MepPrimaryObject, source.ItemType, item.Resolved.Family.Name.En);
            bool specific = source.Description.Length <= 140
                            && !string.Equals(source.Description, GeneralDescription(source), StringComparison.OrdinalIgnoreCase);
            label = specific
                ? source.Description
                : Regex.Replace(
                        source.SizeOrCapacity
                        + (primary.Length > 0 && !source.SizeOrCapacity.Contains(primary, StringComparison.OrdinalIgnoreCase)
                            ? " " + primary
                            : string.Empty),
                        @"\s+",
                        " ")
                    .Trim();
        }
        return ResolvePriceRowDescriptionForExport(source, familyItems, label);
    }

    internal static string ResolvePriceRowDescriptionForExport(
        BoqItem source,
        IReadOnlyList<BoqItem> familyItems,
        string? preferredLabel = null)
        => BreakdownPresentationResolver.VisibleItemLabel(source, familyItems, preferredLabel);

    private static string SizeSortKey(BoqItem item) => First(item.SizeOrCapacity, item.Description);

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string.
    /// </summary>
    private static string First(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private static void PrepareCompanyWorkbookTopology(
        ZipArchive zip,
        XDocument workbook,
        XDocument relationships,
        IReadOnlyList<CompanyItemLayout> originalLayouts,
        IReadOnlyList<CompanyItemLayout> effectiveLayouts,
        bool finalize)
    {
        // Assumes the workbook has a sheets element; a missing one throws.
        XElement sheets = workbook.Root!.Element(Main + "sheets")!;
        XDocument contentTypes = Load(zip, "[Content_Types].xml");
        XNamespace contentNs = "http://schemas.openxmlformats.org/package/2006/content-types";
        XElement[] relationshipNodes = relationships.Root!.Elements(Package + "Relationship").ToArray();
        // Maps a sheet's r:id to its worksheet part path; Single throws unless exactly one
        // relationship has that Id.
        string SheetPart(XElement sheet) => NormalizeWorksheetTarget((string?)relationshipNodes
            .Single(node => (string?)node.Attribute("Id") == (string?)sheet.Attribute(Office + "id")).Attribute("Target"));
        // Every added sheet copies the first original layout's worksheet, not one chosen per
        // target. Only auto layouts get a sheet, in the first pass; the finalize pass adds none again.
        foreach (CompanyItemLayout target in effectiveLayouts.Where(layout => !finalize && layout.Auto))
        {
            // First throws if originalLayouts is empty, and the sheet lookup below throws unless
            // exactly one sheet has that name.
            CompanyItemLayout source = originalLayouts.First();
            XElement sourceSheet = sheets.Elements(Main + "sheet")
                .Single(sheet => ((string)sheet.Attribute("name")!)
                    .Equals(source.SheetName, StringComparison.OrdinalIgnoreCase));
            string sourcePart = SheetPart(sourceSheet);
            // The new part name is derived from the target discipline.
            string targetPart = "xl/worksheets/mepx" + target.Discipline + "Breakdown.xml";
            // The block closes both streams before RewriteBreakdownRoleText reads the new entry.
            using (Stream input = zip.GetEntry(sourcePart)!.Open())
            {
                using Stream output = zip.CreateEntry(targetPart, CompressionLevel.Optimal).Open();
                input.CopyTo(output);
            }

            // Replaces the source discipline's role text in the copied sheet with the target
            // discipline's.
            RewriteBreakdownRoleText(zip, targetPart, source.Discipline, target.Discipline);
            // Copies the source sheet's own relationships part, if it has one, so the copy keeps
            // the same related parts.
            string sourceRelationshipPart = CompanyRelationshipPart(sourcePart);
            ZipArchiveEntry? sourceRelationships = zip.GetEntry(sourceRelationshipPart);
            if (sourceRelationships is not null)
            {
                using Stream input = sourceRelationships.Open();
                using Stream output = zip.CreateEntry(
                    CompanyRelationshipPart(targetPart),
                    CompressionLevel.Optimal).Open();
                input.CopyTo(output);
            }

            string relationshipId = "mepxBreakdown" + target.Discipline;
            relationships.Root.Add(new XElement(Package + "Relationship",
                new XAttribute("Id", relationshipId),
                new XAttribute("Type", WorksheetRelationship),
                new XAttribute("Target", targetPart[3..])));
            // The new sheetId is one above the current maximum; with no sheets, DefaultIfEmpty
            // yields 0, so the result is 1.
            uint sheetId = sheets.Elements(Main + "sheet")
                .Select(sheet => (uint?)sheet.Attribute("sheetId") ?? 0).DefaultIfEmpty().Max() + 1;
            sheets.Add(new XElement(Main + "sheet",
                new XAttribute("name", target.SheetName),
                new XAttribute("sheetId", sheetId),
                new XAttribute(Office + "id", relationshipId)));
            // The content type is copied from the source part's override; First throws if that
            // override is missing.
            XElement template = contentTypes.Root!.Elements(contentNs + "Override")
                .First(element => (string?)element.Attribute("PartName") == "/" + sourcePart);
            contentTypes.Root.Add(new XElement(template.Name,
                new XAttribute("PartName", "/" + targetPart),
                new XAttribute("ContentType", (string)template.Attribute("ContentType")!)));
        }

        // Runs on both passes, so all three parts are written back even when no sheet was added.
        Replace(zip, "[Content_Types].xml", contentTypes);
        Replace(zip, "xl/workbook.xml", workbook);
        Replace(zip, "xl/_rels/workbook.xml.rels", relationships);
    }
}
