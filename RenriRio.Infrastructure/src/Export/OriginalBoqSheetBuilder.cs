/*
 * Copies source bill-of-quantities worksheets into export tabs and records the outcome of each
 * mapped row as a validation row. Build groups every source occurrence of mechanical and
 * electrical items by full file path, sheet and discipline, reads each mapped sheet, detects its
 * header columns and reads its layout, then BuildSheet copies the cells. On a copied row, the Unit
 * Rate becomes a formula pointing into the matching Breakdown sheet, and the Amount becomes
 * quantity times rate. A second pass copies, without formulas, the sheets of those workbooks and
 * of accepted candidate workbooks not yet copied. The shared name set and copiedSheetKeys keep tab
 * names unique and stop a sheet being copied twice for the same discipline.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Workbooks;

namespace RenriRio.Infrastructure.Export;

internal static class OriginalBoqSheetBuilder
{
    /// <summary>
    /// Header terms in English and Arabic. DetectColumns compares them with normalised cell text; a
    /// rate match weighs most in its header-row score.
    /// </summary>
    private static readonly string[] RateHeaders =
    [
        "unit rate", "unit price", "rate", "price", "سعر الوحدة", "السعر"
    ];

    private static readonly string[] QuantityHeaders =
    [
        "quantity", "qty", "boq qty", "الكمية", "كمية"
    ];

    private static readonly string[] AmountHeaders =
    [
        "amount", "total amount", "total price", "القيمة", "الاجمالي", "الإجمالي"
    ];

    /// <summary>
    /// breakdownRows maps each discipline to item Id and then to that item's row number on the
    /// Mechanical or Electrical Breakdown sheet; formulas point at those rows.
    /// </summary>
    public static OriginalBoqBuildResult Build(
        ProjectState state,
        IReadOnlyDictionary<MepDiscipline, IReadOnlyDictionary<Guid, int>> breakdownRows)
    {
        var tabs = new List<OriginalBoqTab>();
        var validation = new List<OriginalBoqValidationRow>();
        // Seeded with the export's own sheet names, so UniqueSheetName never gives a copied tab
        // one of them; matching ignores case, as Excel's sheet names do.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Summary", "Mechanical Breakdown", "Electrical Breakdown",
            "Export Validation", "Source Item Map", "Rate Link", "Assumptions"
        };
        var items = state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        // Grouping on the full path joins relative and absolute references to one file, and the
        // comparer ignores case in the file and sheet names. Sorting by discipline, file and sheet
        // fixes the order in which tabs are created.
        var mappedSheets = items
            .SelectMany(item => item.SourceOccurrences.Select(source => (Item: item, Source: source)))
            .GroupBy(pair => (File: Path.GetFullPath(pair.Source.SourceFile),
                pair.Source.SourceSheet, pair.Item.Discipline), SourceSheetComparer.Instance)
            .OrderBy(group => group.Key.Discipline)
            .ThenBy(group => group.Key.File, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.SourceSheet, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var reader = new OpenXmlWorkbookProbeService();
        // Holds SourceKey values of sheets already turned into tabs, so the second pass skips
        // them.
        var copiedSheetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sheetGroup in mappedSheets)
        {
            var path = sheetGroup.Key.File;
            var sourceSheet = sheetGroup.Key.SourceSheet;
            var discipline = sheetGroup.Key.Discipline;
            // A missing file, or one that is not an OpenXML workbook, gets a validation row for
            // each mapped pair and no tab.
            if (!File.Exists(path) || !new[] { ".xlsx", ".xlsm", ".xltx", ".xltm" }.Contains(
                Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            {
                foreach (var pair in sheetGroup)
                    validation.Add(Row(pair, "No Breakdown Match", "Source workbook unavailable",
                        "The source file could not be embedded; no price link was invented."));
                continue;
            }

            // Only the mapped sheet is requested. The async read is awaited synchronously because
            // Build itself is synchronous.
            var workbook = reader.ReadAsync(path, [sourceSheet], 200000)
                .GetAwaiter().GetResult();
            var sheet = workbook.Sheets.FirstOrDefault(candidate => candidate.Name.Equals(
                sourceSheet, StringComparison.OrdinalIgnoreCase));
            if (!workbook.Succeeded || sheet is null)
            {
                foreach (var pair in sheetGroup)
                    validation.Add(Row(pair, "No Breakdown Match", "Source sheet unavailable",
                        workbook.FailureReason ?? "The mapped source sheet was not found."));
                continue;
            }

            var map = DetectColumns(sheet);
            var layout = ReadLayout(path, sourceSheet);
            // The tab name joins a discipline letter, the file name and the sheet, for example "M
            // - Pumps - Sheet1", and is then cleaned and made unique.
            var tab = BuildSheet(
                UniqueSheetName($"{(discipline == MepDiscipline.Mechanical ? "M" : "E")} - " +
                                $"{Path.GetFileNameWithoutExtension(path)} - {sourceSheet}", names),
                sheet, sheetGroup.ToArray(), discipline, breakdownRows, map, layout, validation);
            tabs.Add(new OriginalBoqTab(discipline, tab));
            // Recording the key after the tab is built lets the second pass tell this sheet was
            // already copied.
            copiedSheetKeys.Add(SourceKey(path, sourceSheet, discipline));
        }

        // Every accepted and retained BOQ workbook remains inspectable. Sheets
        // with canonical rows receive formulas; the remaining sheets are still
        // copied unchanged rather than silently omitted.
        var allSources = items.SelectMany(item => item.SourceOccurrences.Select(source =>
            (File: source.SourceFile, Discipline: item.Discipline))).Concat(
            state.Candidates.Where(candidate => candidate.Classification.IsAccepted &&
                candidate.Classification.Discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            .Select(candidate => (File: candidate.File.FullPath,
                Discipline: candidate.Classification.Discipline)))
            .Where(pair => File.Exists(pair.File) && new[] { ".xlsx", ".xlsm", ".xltx", ".xltm" }
                .Contains(Path.GetExtension(pair.File), StringComparer.OrdinalIgnoreCase))
            .Distinct()
            .OrderBy(pair => pair.Discipline)
            .ThenBy(pair => pair.File, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        foreach (var source in allSources)
        {
            // A null sheet list reads every sheet of the workbook; a failed read is skipped
            // silently.
            var workbook = reader.ReadAsync(source.File, sheetNames: null, 200000)
                .GetAwaiter().GetResult();
            if (!workbook.Succeeded) continue;
            foreach (var sheet in workbook.Sheets)
            {
                var discipline = source.Discipline;
                // HashSet.Add returns false for a key already present, so a sheet copied for this
                // discipline is not copied again, but the same sheet can still become a second tab
                // under the other discipline.
                if (!copiedSheetKeys.Add(SourceKey(source.File, sheet.Name, discipline))) continue;
                var map = DetectColumns(sheet);
                var layout = ReadLayout(source.File, sheet.Name);
                // An empty mapping means BuildSheet writes the cells as read and adds no formulas
                // or validation rows of its own.
                var tab = BuildSheet(UniqueSheetName(
                    $"{(discipline == MepDiscipline.Mechanical ? "M" : "E")} - " +
                    $"{Path.GetFileNameWithoutExtension(source.File)} - {sheet.Name}", names),
                    sheet, [], discipline, breakdownRows, map, layout, validation);
                tabs.Add(new OriginalBoqTab(discipline, tab));
                // Row 0 and an empty description mark a sheet-level entry rather than an item row.
                validation.Add(new OriginalBoqValidationRow(Path.GetFileName(source.File),
                    sheet.Name, 0, discipline.ToString(), string.Empty,
                    "No item-level lineage", "Source sheet preserved",
                    "The original sheet is included unchanged at data level; no Unit Rate formula was invented without an exact source-row mapping."));
            }
        }

        // Unclassified items have no tab, but each still gets a validation row carrying its own
        // reason.
        foreach (var unclassified in state.UnclassifiedItems)
            validation.Add(new OriginalBoqValidationRow(Path.GetFileName(unclassified.SourceFile),
                unclassified.SourceSheet, unclassified.SourceRow,
                unclassified.DetectedDiscipline.ToString(), unclassified.Description,
                "No Breakdown Match", "Source rate preserved", unclassified.Reason));

        // OrderBy is stable, so within a discipline the tabs keep their creation order: mapped
        // sheets first, then preserved sheets.
        return new OriginalBoqBuildResult(tabs
            .OrderBy(tab => tab.Discipline).ToArray(), validation);
    }

    /// <summary>
    /// The key includes the discipline and the full path, so the two passes agree on a sheet
    /// whatever form the path was given in.
    /// </summary>
    private static string SourceKey(string path, string sheet, MepDiscipline discipline) =>
        $"{discipline}|{Path.GetFullPath(path)}|{sheet}";

    /// <summary>
    /// Writes one row array per row number, converting each cell and overwriting the rate and
    /// amount cells of uniquely mapped rows. Each decision is added to validation.
    /// </summary>
    private static XlsxSheet BuildSheet(
        string name,
        WorkbookSheetData source,
        IReadOnlyList<(BoqItem Item, SourceOccurrence Source)> mapped,
        MepDiscipline discipline,
        IReadOnlyDictionary<MepDiscipline, IReadOnlyDictionary<Guid, int>> breakdownRows,
        (int HeaderRow, int UnitRateColumn, int AmountColumn, int QuantityColumn) map,
        OriginalBoqLayout layout,
        List<OriginalBoqValidationRow> validation)
    {
        var sheet = new XlsxSheet(name)
        {
            FreezeRows = layout.FreezeRows > 0 ? layout.FreezeRows : Math.Max(0, map.HeaderRow),
            AutoFilterRow = map.HeaderRow,
            ShowGridLines = layout.ShowGridLines
        };
        // The width covers both the widest populated cell and any detected column, so formula
        // cells always have a slot; an empty sheet gives one column.
        var maximumColumn = Math.Max(source.Rows.SelectMany(row => row.Cells.Keys).DefaultIfEmpty(1).Max(),
            Math.Max(map.UnitRateColumn, Math.Max(map.AmountColumn, map.QuantityColumn)));
        for (var column = 1; column <= maximumColumn; column++)
            sheet.ColumnWidths[column] = layout.ColumnWidths.GetValueOrDefault(column, column == 2 ? 52 : 14);
        foreach (var rowHeight in layout.RowHeights) sheet.RowHeights[rowHeight.Key] = rowHeight.Value;
        foreach (var mergeRange in layout.MergeRanges) sheet.MergeRanges.Add(mergeRange);
        var mappedBySourceRow = mapped.GroupBy(pair => pair.Source.SourceRow)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var sourceRows = source.Rows.ToDictionary(row => row.RowIndex);
        // Taking the larger of the last read row and the last mapped row keeps mapped rows beyond
        // the read data in range.
        var lastRow = Math.Max(sourceRows.Keys.DefaultIfEmpty(1).Max(),
            mappedBySourceRow.Keys.DefaultIfEmpty(1).Max());
        // Adding an array for every row number, gaps included, keeps the position in sheet.Rows
        // equal to the source row number that the Amount formula uses.
        for (var rowNumber = 1; rowNumber <= lastRow; rowNumber++)
        {
            sourceRows.TryGetValue(rowNumber, out var sourceRow);
            mappedBySourceRow.TryGetValue(rowNumber, out var mappedRows);
            var values = new XlsxCell[maximumColumn];
            for (var column = 1; column <= maximumColumn; column++)
            {
                var cell = sourceRow?.Cells.TryGetValue(column, out var workbookCell) == true ? workbookCell : null;
                // Only the detected header row gets header styling for text cells.
                values[column - 1] = ConvertCell(cell, rowNumber == map.HeaderRow);
            }

            if (mappedRows is { Length: > 0 })
            {
                // Several occurrences of the same item on one row fall through and use the first.
                // Different items on one row are ambiguous: the row is written unchanged and each
                // pair is reported.
                if (mappedRows.Length > 1)
                {
                    if (mappedRows.Select(pair => pair.Item.Id).Distinct().Count() > 1)
                    {
                        foreach (var pair in mappedRows)
                            validation.Add(Row(pair, "Ambiguous Match", "Source rate preserved",
                                "More than one canonical item maps to the same source row."));
                        sheet.Rows.Add(values);
                        continue;
                    }
                }

                var (item, sourceReference) = mappedRows[0];
                // A UnitRateColumn of 0 means no header row with a rate term was found, so the row
                // keeps its values.
                if (map.UnitRateColumn <= 0)
                {
                    validation.Add(Row((item, sourceReference), "Linked", "Rate column not detected",
                        "The source row remains unchanged because no reliable Unit Rate/Rate/Price column was detected."));
                }
                else if (!breakdownRows.TryGetValue(discipline, out var rows)
                    || !rows.TryGetValue(item.Id, out var breakdownRow))
                {
                    validation.Add(Row((item, sourceReference), "No Breakdown Match",
                        "Source rate preserved",
                        "The canonical item has no row in the same-discipline Breakdown."));
                }
                else
                {
                    var sheetName = discipline == MepDiscipline.Mechanical
                        ? "Mechanical Breakdown" : "Electrical Breakdown";
                    // The rate becomes an absolute reference into column D of the breakdown row;
                    // for breakdown row 12 this is 'Mechanical Breakdown'!$D$12. The cell keeps no
                    // stored value, so the figure comes from the formula.
                    values[map.UnitRateColumn - 1] = new XlsxCell(
                        null, $"'{sheetName}'!$D${breakdownRow}", 14);
                    // Amount is rewritten only when both the quantity and amount columns were
                    // found; otherwise it keeps the source value or formula.
                    if (map.AmountColumn > 0 && map.QuantityColumn > 0)
                    {
                        var quantity = OpenXmlWorkbookProbeService.ColumnName(map.QuantityColumn);
                        var rate = OpenXmlWorkbookProbeService.ColumnName(map.UnitRateColumn);
                        values[map.AmountColumn - 1] = new XlsxCell(
                            null, $"{quantity}{rowNumber}*{rate}{rowNumber}", 14);
                    }
                    validation.Add(Row((item, sourceReference), "Linked", "Formula linked",
                        $"{name}!{OpenXmlWorkbookProbeService.ColumnName(map.UnitRateColumn)}{rowNumber} → " +
                        $"'{sheetName}'!$D${breakdownRow}"));
                }
            }

            sheet.Rows.Add(values);
        }
        return sheet;
    }

    /// <summary>
    /// Reads column widths, row heights, merges, frozen rows and gridline visibility straight from
    /// the package XML. It finds the sheet by name in workbook.xml, then resolves its relationship
    /// id to the worksheet part. A missing link or an unreadable package gives the empty layout.
    /// </summary>
    private static OriginalBoqLayout ReadLayout(string path, string sheetName)
    {
        // Empty layout: no widths, heights or merges, no frozen rows, and gridlines shown.
        OriginalBoqLayout EmptyLayout() => new(new Dictionary<int, double>(),
            new Dictionary<int, double>(), Array.Empty<string>(), 0, true);
        try
        {
            XNamespace spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace packageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
            using var archive = ZipFile.OpenRead(path);
            var workbook = ReadXml(archive, "xl/workbook.xml");
            var workbookRelationships = ReadXml(archive, "xl/_rels/workbook.xml.rels");
            var sheet = workbook.Descendants(spreadsheet + "sheet").FirstOrDefault(element =>
                string.Equals((string?)element.Attribute("name"), sheetName, StringComparison.OrdinalIgnoreCase));
            var relationship = (string?)sheet?.Attribute(relationships + "id");
            var target = workbookRelationships.Descendants(packageRelationships + "Relationship")
                .FirstOrDefault(element => (string?)element.Attribute("Id") == relationship)
                ?.Attribute("Target")?.Value;
            // The target is absent when no sheet has this name or its relationship id has no
            // entry.
            if (string.IsNullOrWhiteSpace(target)) return EmptyLayout();
            // Targets are normally relative to xl/, as in "worksheets/sheet1.xml", or absolute, as
            // in "/xl/worksheets/sheet1.xml"; both become "xl/worksheets/sheet1.xml".
            var worksheetPath = target.Replace('\\', '/').TrimStart('/');
            if (!worksheetPath.StartsWith("xl/", StringComparison.OrdinalIgnoreCase))
                worksheetPath = "xl/" + worksheetPath;
            var worksheet = ReadXml(archive, worksheetPath);
            var columnWidths = new Dictionary<int, double>();
            foreach (var column in worksheet.Descendants(spreadsheet + "col"))
            {
                // A col element with any unparsable attribute is ignored.
                if (!int.TryParse((string?)column.Attribute("min"), out var first) ||
                    !int.TryParse((string?)column.Attribute("max"), out var last) ||
                    !double.TryParse((string?)column.Attribute("width"),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out var width)) continue;
                // A col element covers min to max; the loop stops at column 256, so a range
                // reaching the sheet's last column adds at most 256 entries. Later elements
                // overwrite earlier ones.
                for (var index = first; index <= Math.Min(last, 256); index++) columnWidths[index] = width;
            }
            // Rows without a positive r or ht attribute keep the default height.
            var rowHeights = worksheet.Descendants(spreadsheet + "row")
                .Select(row => new
                {
                    Row = (int?)row.Attribute("r") ?? 0,
                    Height = (double?)row.Attribute("ht") ?? 0d
                })
                .Where(value => value.Row > 0 && value.Height > 0d)
                .ToDictionary(value => value.Row, value => value.Height);
            var mergeRanges = worksheet.Descendants(spreadsheet + "mergeCell")
                .Select(element => (string?)element.Attribute("ref"))
                .Where(value => !string.IsNullOrWhiteSpace(value)).Cast<string>().ToArray();
            // Only the first pane is read; ySplit is the number of frozen rows.
            var freezeRows = int.TryParse((string?)worksheet.Descendants(spreadsheet + "pane")
                .FirstOrDefault()?.Attribute("ySplit"), NumberStyles.Any,
                CultureInfo.InvariantCulture, out var split) ? split : 0;
            // Only the literal value "0" hides gridlines; a missing attribute or sheetView leaves
            // them shown.
            var showGridLines = (string?)worksheet.Descendants(spreadsheet + "sheetView")
                .FirstOrDefault()?.Attribute("showGridLines") != "0";
            return new OriginalBoqLayout(columnWidths, rowHeights, mergeRanges, freezeRows, showGridLines);
        }
        catch (InvalidDataException)
        {
            return EmptyLayout();
        }
        catch (IOException)
        {
            return EmptyLayout();
        }
        catch (XmlException)
        {
            return EmptyLayout();
        }
    }

    /// <summary>
    /// Style 0 marks a blank cell, 14 a formula, 3 a number, and 1 or 7 header or body text.
    /// </summary>
    private static XlsxCell ConvertCell(WorkbookCell? cell, bool header)
    {
        if (cell is null) return new XlsxCell(null, null, 0);
        var formula = NormalizeFormula(cell.Formula);
        if (formula is not null) return new XlsxCell(null, formula, 14);
        // Invariant parsing comes first, so that "1,234.5" reads the same on every machine. The
        // current culture is only tried for text the invariant parse rejects. Text whose zeros a
        // number would drop, such as item number "1.10" or code "007", stays text.
        var keepsZeros = Regex.IsMatch(cell.Value.Trim(), @"^0\d|\.\d*0$");
        if (!keepsZeros && decimal.TryParse(cell.Value, NumberStyles.Any, CultureInfo.InvariantCulture,
                out var decimalValue)) return new XlsxCell(decimalValue, null, 3);
        if (!keepsZeros && decimal.TryParse(cell.Value, NumberStyles.Any, CultureInfo.CurrentCulture,
                out var localDecimal)) return new XlsxCell(localDecimal, null, 3);
        return new XlsxCell(cell.Value, null, header ? 1 : 7);
    }

    /// <summary>
    /// Strips surrounding space and leading '=' signs, so "=SUM(A1:A3)" becomes "SUM(A1:A3)"; null
    /// or blank input returns null.
    /// </summary>
    private static string? NormalizeFormula(string? formula)
    {
        if (string.IsNullOrWhiteSpace(formula)) return null;
        formula = formula.Trim().TrimStart('=');
        // Formulas that contain '[', a sheet reference ('!') or #REF! are dropped. ConvertCell
        // then falls back to the cell's stored value, so the figure stays and the reference does not.
        if (formula.Contains('[', StringComparison.Ordinal) ||
            formula.Contains('!', StringComparison.Ordinal) ||
            formula.Contains("#REF!", StringComparison.OrdinalIgnoreCase)) return null;
        return formula;
    }

    /// <summary>
    /// Scores each of the first 250 rows by which header terms it contains and returns the columns
    /// of the best row. The weights 4, 2 and 1 mean any row with a rate term beats any row without
    /// one. Because the comparison is strict, the earliest row wins a tie: if row 3 holds Qty and
    /// Amount (3) and row 5 holds Rate (4), row 5 is chosen.
    /// </summary>
    private static (int HeaderRow, int UnitRateColumn, int AmountColumn, int QuantityColumn) DetectColumns(
        WorkbookSheetData sheet)
    {
        (int HeaderRow, int RateColumn, int QuantityColumn, int AmountColumn, int Score) best =
            (0, 0, 0, 0, 0);
        foreach (var row in sheet.Rows.Take(250))
        {
            var rate = 0;
            var quantity = 0;
            var amount = 0;
            // A cell can match more than one list, and a later matching cell in the same row
            // replaces an earlier column.
            foreach (var cell in row.Cells.Values)
            {
                var value = TextNormalizer.Normalize(cell.Value);
                if (RateHeaders.Any(term => TextNormalizer.ContainsPhrase(value, term)))
                    rate = cell.ColumnIndex;
                if (QuantityHeaders.Any(term => TextNormalizer.ContainsPhrase(value, term)))
                    quantity = cell.ColumnIndex;
                if (AmountHeaders.Any(term => TextNormalizer.ContainsPhrase(value, term)))
                    amount = cell.ColumnIndex;
            }
            var score = (rate > 0 ? 4 : 0) + (quantity > 0 ? 2 : 0) + (amount > 0 ? 1 : 0);
            if (score > best.Score) best = (row.RowIndex, rate, quantity, amount, score);
        }
        // The tuple order changes here: amount comes before quantity in the result, matching the
        // declared return type.
        return (best.HeaderRow, best.RateColumn, best.AmountColumn, best.QuantityColumn);
    }

    /// <summary>
    /// Uses the occurrence's original description when it has one and falls back to the item's
    /// description.
    /// </summary>
    private static OriginalBoqValidationRow Row(
        (BoqItem Item, SourceOccurrence Source) pair,
        string match,
        string link,
        string notes) =>
        new(Path.GetFileName(pair.Source.SourceFile), pair.Source.SourceSheet, pair.Source.SourceRow,
            pair.Item.Discipline.ToString(),
            pair.Source.OriginalDescription.Length > 0 ? pair.Source.OriginalDescription : pair.Item.Description,
            match, link, notes);

    /// <summary>
    /// Excel limits sheet names to 31 characters and forbids these characters. A taken name gets "
    /// (02)", " (03)" and so on, with the base cut to 26 characters so the name still fits; from
    /// 100 on, the suffix takes six characters.
    /// </summary>
    private static string UniqueSheetName(string proposed, ISet<string> used)
    {
        var invalid = new HashSet<char>(new[] { '[', ']', ':', '*', '?', '/', '\\' });
        var cleaned = string.Concat(proposed.Select(character => invalid.Contains(character) ? ' ' : character));
        // Replaced characters and repeated spaces collapse to single spaces; a name left empty
        // becomes "Original BOQ".
        cleaned = string.Join(' ', cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length == 0) cleaned = "Original BOQ";
        cleaned = cleaned[..Math.Min(31, cleaned.Length)];
        var candidate = cleaned;
        var index = 2;
        while (!used.Add(candidate))
        {
            var suffix = $" ({index++:00})";
            candidate = cleaned[..Math.Min(cleaned.Length, 31 - suffix.Length)] + suffix;
        }
        return candidate;
    }

    /// <summary>
    /// Loads one package part as XML and throws InvalidDataException when the entry does not exist,
    /// which ReadLayout turns into the empty layout.
    /// </summary>
    internal static XDocument ReadXml(ZipArchive archive, string entryName)
    {
        using var stream = (archive.GetEntry(entryName)
            ?? throw new InvalidDataException("Missing workbook part: " + entryName)).Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Lets GroupBy treat file and sheet names that differ only in case as one key; the hash uses
    /// the same case-insensitive comparer so that equal keys hash alike.
    /// </summary>
    private sealed class SourceSheetComparer : IEqualityComparer<(string File, string SourceSheet, MepDiscipline Discipline)>
    {
        public static SourceSheetComparer Instance { get; } = new();

        public bool Equals((string File, string SourceSheet, MepDiscipline Discipline) x,
            (string File, string SourceSheet, MepDiscipline Discipline) y) =>
            x.Discipline == y.Discipline &&
            x.File.Equals(y.File, StringComparison.OrdinalIgnoreCase) &&
            x.SourceSheet.Equals(y.SourceSheet, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string File, string SourceSheet, MepDiscipline Discipline) obj) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.File),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.SourceSheet), obj.Discipline);
    }
}
