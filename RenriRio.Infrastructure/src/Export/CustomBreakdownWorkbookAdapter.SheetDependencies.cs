/*
 * Edits worksheet XML inside an open xlsx zip for a custom breakdown export. Role text in cells is
 * switched between Mechanical and Electrical wording. Item blocks are cloned from a template block
 * with shifted rows, and each item's final-rate cell is recorded as a target whose cached value is
 * written back later. Cells that visible formulas depend on are found by following references
 * across sheets; sheets holding them are cut down to those cells, renamed and made very hidden,
 * and formulas and defined names are updated to match. Parts are read with Load, edited as
 * XDocuments and written back whole with Replace.
 */
namespace RenriRio.Infrastructure.Export;

using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.IO.Compression;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;

internal static partial class CustomBreakdownWorkbookAdapter
{
    /// <summary>
    /// Rewrites each cell whose text names the source discipline; the sheet part is loaded once,
    /// edited in memory and written back once.
    /// </summary>
    private static void RewriteBreakdownRoleText(ZipArchive zip, string worksheetPart, MepDiscipline sourceRole, MepDiscipline targetRole)
    {
        if (sourceRole == targetRole) return;
        // Flattens shared strings to plain text per si item, joining rich-text runs but skipping t
        // nodes under rPh phonetic runs; a workbook without this part gives an empty table.
        string[] sharedStrings = zip.GetEntry("xl/sharedStrings.xml") == null
            ? Array.Empty<string>()
            : Load(zip, "xl/sharedStrings.xml").Descendants(Main + "si")
                .Select(item => string.Concat(item.Descendants(Main + "t").Where(text => text.Parent?.Name != Main + "rPh").Select(text => text.Value))).ToArray();
        XDocument worksheet = Load(zip, worksheetPart);
        // ToArray snapshots the cells because the loop edits the tree it walks.
        foreach (XElement cell in worksheet.Descendants(Main + "c").ToArray())
        {
            string? current = CellText(cell, sharedStrings);
            if (string.IsNullOrWhiteSpace(current)) continue;
            string replacement = RewriteRole(current, sourceRole, targetRole);
            // Only cells whose text actually changed are written, so other cells keep their stored
            // form.
            if (replacement.Equals(current, StringComparison.Ordinal)) continue;
            string? reference = (string?)cell.Attribute("r");
            // A cell without an r address cannot be located by row and column, so its text is left
            // as it is.
            if (reference == null) continue;
            (int Column, int Row) = QsFormula.ParseAddress(reference);
            SetText(worksheet.Root!.Element(Main + "sheetData")!, Row, Column, replacement);
        }
        Replace(zip, worksheetPart, worksheet);
    }

    /// <summary>
    /// Any role other than Mechanical counts as Electrical on both sides. English words match whole
    /// and ignore case, so 'mechanical works' becomes 'Electrical works' but 'Electromechanical' is
    /// left alone. Each Arabic source pattern accepts two endings of the word, and both become the
    /// single target form.
    /// </summary>
    private static string RewriteRole(string value, MepDiscipline sourceRole, MepDiscipline targetRole)
    {
        string englishSource = sourceRole == MepDiscipline.Mechanical ? "Mechanical" : "Electrical";
        string englishTarget = targetRole == MepDiscipline.Mechanical ? "Mechanical" : "Electrical";
        string arabicSource = sourceRole == MepDiscipline.Mechanical ? "ميكانيك(?:ا|ية)" : "كهرب(?:اء|ائية)";
        string arabicTarget = targetRole == MepDiscipline.Mechanical ? "ميكانيكية" : "كهربائية";
        string replacement = Regex.Replace(
            value, @"\b" + englishSource + @"\b", englishTarget,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // The Arabic pass runs on the English result and has no word boundaries, so it can also
        // match inside longer words.
        return Regex.Replace(replacement, arabicSource, arabicTarget,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Writes each target's CachedRate into its cell's value cache. Targets are grouped by sheet,
    /// so each sheet part is loaded and replaced once.
    /// </summary>
    private static void RestoreTargetRateCaches(
        ZipArchive zip, XDocument workbook, XDocument relationships,
        IReadOnlyDictionary<Guid, CustomTemplateRateTarget> targets)
    {
        // Maps relationship Id to a normalized part path; a duplicate Id makes ToDictionary throw.
        Dictionary<string, string> rels = relationships.Root!.Elements(Package + "Relationship").ToDictionary(
            node => (string)node.Attribute("Id")!, node => NormalizeWorksheetTarget((string)node.Attribute("Target")!));
        // Sheet names are matched ignoring case; an r:id missing from rels throws
        // KeyNotFoundException.
        Dictionary<string, string> sheets = workbook.Descendants(Main + "sheet").ToDictionary(
            sheet => (string)sheet.Attribute("name")!, sheet => rels[(string)sheet.Attribute(Office + "id")!],
            StringComparer.OrdinalIgnoreCase);
        foreach (IGrouping<string, CustomTemplateRateTarget> group in targets.Values
            .GroupBy(target => target.SheetName, StringComparer.OrdinalIgnoreCase))
        {
            // A target that names a sheet not in the workbook throws here.
            string part = sheets[group.Key];
            XDocument worksheet = Load(zip, part);
            foreach (CustomTemplateRateTarget target in group)
            {
                // A missing cell is reported with its sheet and address; two cells with the same
                // address make SingleOrDefault throw.
                XElement cell = worksheet.Descendants(Main + "c").SingleOrDefault(node =>
                    string.Equals((string?)node.Attribute("r"), target.CellReference, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException($"Generated rate target is missing: {group.Key}!{target.CellReference}");
                // Old v elements are removed first so only one cached value remains; invariant
                // culture keeps '.' as the decimal point.
                cell.Elements(Main + "v").Remove();
                cell.Add(new XElement(Main + "v",
                    target.CachedRate.ToString(CultureInfo.InvariantCulture)));
            }
            Replace(zip, part, worksheet);
        }
    }

    /// <summary>
    /// Keeps every cell that visible-sheet formulas need, directly or through chains of formulas.
    /// Other sheets survive only as very hidden copies holding those cells, and visibleSheets is
    /// changed in place to list the new names.
    /// </summary>
    private static void PreserveFormulaDependencySheets(
        ZipArchive zip, XDocument workbook, XDocument relationships,
        ISet<string> visibleSheets)
    {
        XElement[] sheets = workbook.Root!.Element(Main + "sheets")!.Elements(Main + "sheet").ToArray();
        Dictionary<string, string> rels = relationships.Root!.Elements(Package + "Relationship").ToDictionary(
            node => (string)node.Attribute("Id")!, node => NormalizeWorksheetTarget((string)node.Attribute("Target")!));
        Dictionary<string, string> parts = sheets.ToDictionary(
            sheet => (string)sheet.Attribute("name")!,
            sheet => rels[(string)sheet.Attribute(Office + "id")!], StringComparer.OrdinalIgnoreCase);
        // Every sheet part is parsed up front, so the walk and the clean-up share the same
        // in-memory documents.
        Dictionary<string, XDocument> documents = parts.ToDictionary(
            pair => pair.Key, pair => Load(zip, pair.Value), StringComparer.OrdinalIgnoreCase);
        // required lists the cells already queued for each sheet; HashSet.Add returning false
        // stops repeat visits, so circular references end the walk.
        Dictionary<string, HashSet<string>> required = new(StringComparer.OrdinalIgnoreCase);
        Queue<(string Sheet, string Cell)> queue = new();
        // References to sheet names that are not in this workbook are ignored.
        void Require(string sheet, string first, string? last)
        {
            if (!documents.ContainsKey(sheet)) return;
            foreach (string cell in ExpandRange(first, last))
            {
                if (!required.TryGetValue(sheet, out HashSet<string>? cells))
                    required[sheet] = cells = new(StringComparer.OrdinalIgnoreCase);
                if (cells.Add(cell)) queue.Enqueue((sheet, cell));
            }
        }
        // The walk starts only from cross-sheet references on visible sheets. Example: =Rates!B2*2
        // on Summary queues Rates!B2; if Rates!B2 holds =C2+Other!A1, Rates!C2 and Other!A1 are
        // queued next.
        foreach (string sheetName in visibleSheets.Where(documents.ContainsKey))
            foreach (XElement formula in documents[sheetName].Descendants(Main + "f"))
                foreach (CompanyFormulaReference reference in FormulaReferences(formula.Value))
                    if (reference.Sheet != null) Require(reference.Sheet, reference.First, reference.Last);
        while (queue.Count > 0)
        {
            (string sheetName, string cellReference) = queue.Dequeue();
            XElement? formula = documents[sheetName].Descendants(Main + "c")
                .FirstOrDefault(node => string.Equals((string?)node.Attribute("r"), cellReference, StringComparison.OrdinalIgnoreCase))?.Element(Main + "f");
            // A cell with no formula is a constant and ends this branch.
            if (formula == null) continue;
            // A shared-formula dependent has only t and si, with empty text. Its references are
            // visible only on the seed cell that holds the text, so that seed is required as well.
            if (string.Equals((string?)formula.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(formula.Value))
            {
                string? sharedIndex = (string?)formula.Attribute("si");
                if (sharedIndex != null)
                {
                    XElement? seed = documents[sheetName].Descendants(Main + "c").FirstOrDefault(node =>
                    {
                        XElement? candidate = node.Element(Main + "f");
                        return candidate != null && string.Equals((string?)candidate.Attribute("t"), "shared", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((string?)candidate.Attribute("si"), sharedIndex, StringComparison.Ordinal)
                            && !string.IsNullOrWhiteSpace(candidate.Value);
                    });
                    if (seed != null) Require(sheetName, (string?)seed.Attribute("r")!, null);
                }
            }
            // A reference without a sheet prefix belongs to the formula's own sheet.
            foreach (CompanyFormulaReference reference in FormulaReferences(formula.Value))
                Require(reference.Sheet ?? sheetName, reference.First, reference.Last);
        }
        // Starting from all existing names ensures a generated hidden name never matches an
        // existing sheet name; the do-while skips numbers already taken.
        HashSet<string> usedNames = sheets.Select(sheet => (string)sheet.Attribute("name")!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> renamed = new(StringComparer.OrdinalIgnoreCase);
        int nextHiddenName = 1;
        // Required cells on visible sheets need no change; only the other sheets are rewritten.
        foreach (string dependency in required.Keys.Where(sheet => !visibleSheets.Contains(sheet)).ToArray())
        {
            string hidden;
            do hidden = "MEPX Formula Basis " + nextHiddenName++;
            while (!usedNames.Add(hidden));
            renamed[dependency] = hidden;
            XElement sheetNode = sheets.Single(sheet => string.Equals((string)sheet.Attribute("name")!, dependency, StringComparison.OrdinalIgnoreCase));
            sheetNode.SetAttributeValue("name", hidden);
            // Setting state to veryHidden keeps the sheet out of Excel's Unhide list, while
            // formulas can still read its cells.
            sheetNode.SetAttributeValue("state", "veryHidden");
            // Rows are deep-copied and unrequired cells are removed from the copies; rows left
            // with no cells are dropped.
            XElement[] originalRows = documents[dependency].Descendants(Main + "row").Select(row => new XElement(row)).ToArray();
            foreach (XElement row in originalRows)
                foreach (XElement cell in row.Elements(Main + "c").Where(node =>
                    !required[dependency].Contains((string)node.Attribute("r")!, StringComparer.OrdinalIgnoreCase)).ToArray())
                    cell.Remove();
            // The new worksheet holds only sheetData, so column widths, merges, views and other
            // settings of the dependency are not kept.
            XDocument clean = new(new XElement(Main + "worksheet",
                new XAttribute(XNamespace.Xmlns + "r", Office.NamespaceName),
                new XElement(Main + "sheetData", originalRows.Where(row => row.Elements(Main + "c").Any()))));
            Replace(zip, parts[dependency], clean);
            // Deletes the sheet's relationship part, since the stripped worksheet no longer refers
            // to anything in it.
            zip.GetEntry(CompanyRelationshipPart(parts[dependency]))?.Delete();
        }
        if (renamed.Count == 0) return;
        // Renamed sheets were already rewritten as clean copies; every sheet, including those
        // copies, gets its formula sheet names updated.
        foreach (KeyValuePair<string, string> pair in parts)
        {
            XDocument worksheet = Load(zip, pair.Value);
            bool changed = false;
            foreach (XElement formula in worksheet.Descendants(Main + "f"))
            {
                string rewritten = RewriteSheetNames(formula.Value, renamed);
                if (rewritten == formula.Value) continue;
                formula.Value = rewritten;
                // A rewritten formula loses its cached v so no value from the old text remains.
                formula.Parent?.Element(Main + "v")?.Remove();
                changed = true;
            }
            if (changed) Replace(zip, pair.Value, worksheet);
        }
        // Defined names are given the same renames.
        foreach (XElement name in workbook.Descendants(Main + "definedName")) name.Value = RewriteSheetNames(name.Value, renamed);
        foreach (KeyValuePair<string, string> rename in renamed)
        {
            visibleSheets.Add(rename.Value);
            visibleSheets.Remove(rename.Key);
        }
    }

    /// <summary>
    /// Yields each cell or range reference and its sheet, if one is named. Quoted string literals
    /// match the first alternative only so their text is never read as a reference. The lookarounds
    /// stop a reference from starting or ending inside an identifier, or being followed by '(' as
    /// in LOG10(. A column must be 1 to 3 uppercase letters.
    /// </summary>
    private static IEnumerable<CompanyFormulaReference> FormulaReferences(string formula)
    {
        foreach (Match match in Regex.Matches(formula,
            @"""(?:[^""]|"""")*""|(?<![A-Za-z0-9_.$])(?:(?:'(?<quoted>(?:[^']|'')+)'|(?<plain>[A-Za-z_\u0600-\u06FF][A-Za-z0-9_.\u0600-\u06FF]*))!)?(?<first>\$?[A-Z]{1,3}\$?\d+)(?::(?<last>\$?[A-Z]{1,3}\$?\d+))?(?![A-Za-z0-9_.]|\s*\()",
            RegexOptions.CultureInvariant))
        {
            // Skips string literals, and any reference that comes right after ']', the bracket
            // Excel uses around another workbook's name.
            if (!match.Groups["first"].Success || match.Index > 0 && formula[match.Index - 1] == ']') continue;
            // Doubled apostrophes in a quoted name are unescaped, so 'Plant''s'!A1 gives Plant's.
            string? sheet = match.Groups["quoted"].Success ? match.Groups["quoted"].Value.Replace("''", "'", StringComparison.Ordinal)
                : match.Groups["plain"].Success ? match.Groups["plain"].Value : null;
            // A quoted name containing '[' refers to another workbook and is skipped.
            if (sheet?.Contains('[', StringComparison.Ordinal) == true) continue;
            yield return new(sheet, match.Groups["first"].Value, match.Groups["last"].Success ? match.Groups["last"].Value : null);
        }
    }

    /// <summary>
    /// Always writes the quoted form. Example: with Rates renamed to MEPX Formula Basis 1,
    /// Rates!A1+'Rates'!B2 becomes 'MEPX Formula Basis 1'!A1+'MEPX Formula Basis 1'!B2.
    /// </summary>
    private static string RewriteSheetNames(string formula, IReadOnlyDictionary<string, string> renamed)
    {
        foreach (KeyValuePair<string, string> pair in renamed)
        {
            string quoted = "'" + pair.Key.Replace("'", "''", StringComparison.Ordinal) + "'!";
            string replacement = "'" + pair.Value.Replace("'", "''", StringComparison.Ordinal) + "'!";
            formula = formula.Replace(quoted, replacement, StringComparison.OrdinalIgnoreCase);
            // The lookbehind skips a name that ends a longer name or follows ']' or an apostrophe;
            // passing the replacement through a delegate inserts it as literal text.
            formula = Regex.Replace(formula, @"(?<![A-Za-z0-9_\]'])" + Regex.Escape(pair.Key) + "!",
                _ => replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return formula;
    }

    private static void RemoveContentType(XDocument contentTypes, XNamespace typeNs, string part)
    {
        string partName = "/" + part.TrimStart('/');
        foreach (XElement node in contentTypes.Root!.Elements(typeNs + "Override").Where(node =>
            string.Equals((string?)node.Attribute("PartName"), partName, StringComparison.OrdinalIgnoreCase)).ToArray())
            node.Remove();
    }

    /// <summary>
    /// Tests, ignoring case, whether either 'Name'! or Name! appears as a substring; string
    /// literals are not skipped.
    /// </summary>
    private static bool ReferencesSheet(string expression, string sheetName)
    {
        string quoted = "'" + sheetName.Replace("'", "''", StringComparison.Ordinal) + "'!";
        return expression.Contains(quoted, StringComparison.OrdinalIgnoreCase)
            || expression.Contains(sheetName + "!", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each retained sheet present in the source must still exist in the output with deeply equal
    /// pageSetup, pageMargins, headerFooter, cols and sheetViews. An element absent from both
    /// counts as equal.
    /// </summary>
    private static bool PreservedCompanyPresentation(string source, string output, IEnumerable<string> retainedSheets)
    {
        using ZipArchive before = ZipFile.OpenRead(source);
        using ZipArchive after = ZipFile.OpenRead(output);
        HashSet<string> names = retainedSheets.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> beforeParts = Map(before), afterParts = Map(after);
        foreach (KeyValuePair<string, string> pair in beforeParts)
        {
            if (!names.Contains(pair.Key)) continue;
            if (!afterParts.TryGetValue(pair.Key, out string? currentPart)) return false;
            XDocument sourceSheet = Load(before, pair.Value), outputSheet = Load(after, currentPart);
            foreach (string element in new[] { "pageSetup", "pageMargins", "headerFooter", "cols", "sheetViews" })
                if (!XNode.DeepEquals(sourceSheet.Root!.Element(Main + element), outputSheet.Root!.Element(Main + element))) return false;
        }
        return true;
    }

    /// <summary>
    /// xl/worksheets/sheet3.xml gives xl/worksheets/_rels/sheet3.xml.rels; backslashes from
    /// GetDirectoryName become '/'.
    /// </summary>
    private static string CompanyRelationshipPart(string part) =>
        (Path.GetDirectoryName(part)?.Replace(Path.DirectorySeparatorChar, '/') ?? string.Empty)
        + "/_rels/" + Path.GetFileName(part) + ".rels";

    /// <summary>
    /// Builds the copy in its own sheetData, so template rows are not edited. Rows move by one
    /// offset: for a block of rows 10 to 14 and destination 50 the offset is 40, and row 12 becomes
    /// 52. Returns the block height.
    /// </summary>
    private static int CloneCompleteCompanyBlock(
        XDocument worksheet, XElement[] originalRows, CompanyItemLayout layout,
        BoqItem item, int destination, List<XElement> generated,
        List<XElement> merges, IDictionary<Guid, CustomTemplateRateTarget> targets,
        string sheetName, CancellationToken token, ManualPricingResetPlan resetPlan)
    {
        int offset = destination - layout.Block.FirstRow;
        XElement data = new(Main + "sheetData");
        foreach (XElement originalRow in originalRows.Where(row => layout.Block.FirstRow <= (int)row.Attribute("r")! && (int)row.Attribute("r")! <= layout.Block.LastRow))
        {
            token.ThrowIfCancellationRequested();
            XElement row = new(originalRow);
            int sourceRow = (int)row.Attribute("r")!;
            row.SetAttributeValue("r", sourceRow + offset);
            foreach (XElement cell in row.Elements(Main + "c").ToArray())
            {
                int column = ColumnIndex((string)cell.Attribute("r")!);
                // Cells outside the block's columns are dropped.
                if (!layout.Block.Contains(sourceRow, column)) { cell.Remove(); continue; }
                cell.SetAttributeValue("r", Address(sourceRow + offset, column));
                XElement? formula = cell.Element(Main + "f");
                if (formula != null)
                {
                    // Formula attributes such as t and si are removed once full text is supplied,
                    // so the copy keeps no shared-formula link. Each reference is then mapped
                    // through GeneratedReference, and the stale v is dropped.
                    formula.Value = ResolvePrototypeFormula(originalRows, cell, formula, sourceRow, column);
                    formula.RemoveAttributes();
                    formula.Value = RewriteFormula(formula.Value, (oldRow, oldColumn, _, _) => GeneratedReference(oldRow, oldColumn, layout, destination));
                    cell.Elements(Main + "v").Remove();
                }
                else if (layout.Components.Any(region => region.Range.Contains(sourceRow, column) && column == region.DescriptionColumn))
                    // Reusable component labels are instructions for an Excel
                    // user on the template row, not drafting notes for the new
                    // contract item.
                    ClearCell(cell);
            }
            data.Add(row);
        }
        // The reset plan works on the copied rows, using the offset to find them.
        resetPlan.Apply(data, offset);
        // Layout positions use template rows; Set adds offset and skips fields the layout lacks.
        void Set(CompanyCell? position, string text) { if (position is not null) SetText(data, position.Row + offset, position.Column, text); }

        Set(layout.Description, item.Description);
        Set(layout.Unit, item.Unit);
        Set(layout.Size, item.SizeOrCapacity);
        Set(layout.ItemCode, item.ItemNumber);
        if (layout.Quantity is { } quantity)
            SetNumber(data, quantity.Row + offset, quantity.Column, item.Quantity);
        // Copies merges lying wholly inside the block, with rows shifted; a merge that crosses the
        // block edge is not copied.
        foreach (XElement merge in worksheet.Descendants(Main + "mergeCell"))
        {
            CompanyRange range = ParseRange((string)merge.Attribute("ref")!);
            if (layout.Block.Contains(range.FirstRow, range.FirstColumn) && layout.Block.Contains(range.LastRow, range.LastColumn))
                merges.Add(new XElement(Main + "mergeCell", new XAttribute("ref",
                    RangeAddress(range with { FirstRow = range.FirstRow + offset, LastRow = range.LastRow + offset }))));
        }
        CompanyCell finalRate = layout.FinalRate;
        XElement finalCell = EnsureCell(data, finalRate.Row + offset, finalRate.Column);
        // A final-rate cell with a formula keeps it; otherwise the item's FinalUnitRate is
        // written.
        if (finalCell.Element(Main + "f") == null)
            SetNumber(data, finalRate.Row + offset, finalRate.Column, item.FinalUnitRate);
        // The target is recorded with a zero rate; RestoreTargetRateCaches writes each target's
        // CachedRate into the cell. Add throws if the item Id is already present.
        targets.Add(item.Id, new CustomTemplateRateTarget(
            sheetName, Address(finalRate.Row + offset, finalRate.Column), item.Discipline, 0m));
        generated.AddRange(data.Elements().Select(row => new XElement(row)));
        return layout.Block.Height;
    }
}
