/*
 * Turns each visible sheet of a workbook into bill-of-quantities items, and records every other
 * row as a rejected row with a kind and a reason. Parse asks the table detector for header-bounded
 * tables on each sheet, warns about non-empty sheets that yield none, and hands each table to
 * ParseTable. ParseTable walks the data rows in order and filters out blanks, repeated headers,
 * notes, totals, headings and status-excluded rows, in that order. It carries section and
 * subsection state, plus the last three item descriptions, forward as context for later items.
 * Quantities are parsed from text that may use Arabic-Indic digits, parenthesised negatives and
 * comma separators.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Intelligence;

/// <summary>
/// One entry for each row that did not become an item; SourceRow is the sheet row number and
/// RawDescription is the uncleaned description cell.
/// </summary>
public sealed record UniversalBoqRejectedRow(
    string Workbook, string Sheet, int SourceRow, BoqRowRejectionKind Kind,
    string RawDescription, string Reason, string SourcePath);

public sealed record UniversalBoqParseResult(
    IReadOnlyList<UniversalBoqTable> Tables,
    IReadOnlyList<UniversalBoqItem> Items,
    IReadOnlyList<UniversalBoqRejectedRow> RejectedRows,
    IReadOnlyList<string> Warnings);

public sealed class UniversalBoqParser : IUniversalBoqParser
{
    /// <summary>
    /// Each phrase is tokenized by the same normalization as the cell text, so a row matches only
    /// when its leading tokens equal the phrase's tokens, not when the raw text merely starts with
    /// the same characters.
    /// </summary>
    private static readonly string[] NotePrefixes = ["general note", "general notes", "note", "notes", "ملاحظه", "ملاحظات", "تعليمات", "ملحوظه"];
    private static readonly string[] TotalPrefixes = ["total", "sub total", "subtotal", "grand total", "carried forward", "brought forward", "اجمالي", "المجموع", "الاجمالي الكلي"];
    /// <summary>
    /// These header words are compared with whole normalized cell values in IsRepeatedHeader, so a
    /// cell must equal an alias exactly after normalization.
    /// </summary>
    private static readonly string[] DescriptionHeaderWords = ["description", "item description", "work description", "description of work", "الوصف", "البيان", "وصف البند"];
    private static readonly string[] UnitHeaderWords = ["unit", "uom", "الوحده", "وحده القياس"];
    private static readonly string[] QuantityHeaderWords = ["quantity", "qty", "الكميه"];

    private readonly IUniversalBoqTableDetector tableDetector;
    private readonly IGeneralMepDisciplineDetector disciplineDetector;
    private readonly IMepTextNormalization normalization;

    public UniversalBoqParser(
        IUniversalBoqTableDetector? tableDetector = null,
        IGeneralMepDisciplineDetector? disciplineDetector = null,
        IMepTextNormalization? normalization = null)
    {
        // Normalization is assigned first because the default table detector is constructed with
        // it.
        this.normalization = normalization ?? MepIntelligenceFoundation.Default.Normalization;
        this.tableDetector = tableDetector ?? new UniversalBoqTableDetector(this.normalization);
        this.disciplineDetector = disciplineDetector ?? new GeneralMepDisciplineDetector(null);
    }

    public UniversalBoqParseResult Parse(WorkbookData workbook)
        => Parse(UniversalBoqWorkbookAdapter.From(workbook));

    public UniversalBoqParseResult Parse(UniversalBoqWorkbook workbook)
    {
        ArgumentNullException.ThrowIfNull(workbook);
        var tables = new List<UniversalBoqTable>();
        var items = new List<UniversalBoqItem>();
        var rejected = new List<UniversalBoqRejectedRow>();
        var warnings = new List<string>();

        // Hidden sheets are skipped with no warning and no rejected rows, whereas hidden rows on
        // visible sheets still become items flagged by IsHidden.
        foreach (var sheet in workbook.Sheets.Where(sheet => sheet.IsVisible))
        {
            var sheetTables = tableDetector.Detect(sheet);
            tables.AddRange(sheetTables);
            if (sheetTables.Count == 0)
            {
                // A sheet with no rows at all produces no warning.
                if (sheet.Rows.Count > 0)
                    warnings.Add(sheet.Name + ": no reliable Description + Unit + Quantity header band.");
                continue;
            }

            foreach (var table in sheetTables)
                ParseTable(workbook, sheet, table, items, rejected);
        }

        return new(tables, items, rejected, warnings);
    }

    private void ParseTable(
        UniversalBoqWorkbook workbook, UniversalBoqSheet sheet, UniversalBoqTable table,
        List<UniversalBoqItem> items, List<UniversalBoqRejectedRow> rejected)
    {
        var map = table.Columns;
        // Section and subsection start empty for each table and carry forward from heading rows to
        // the items below them.
        var section = string.Empty;
        var sub = string.Empty;
        // Holds up to three descriptions of previously accepted items, oldest first.
        var context = new Queue<string>();
        // Columns whose header-band cells are recognised as status headers; on each data row their
        // values are passed to the status evaluation.
        var statusColumns = sheet.Rows
            .Where(row => row.Row >= map.HeaderStartRow && row.Row <= map.HeaderEndRow)
            .SelectMany(row => row.Cells.Values)
            .Where(cell => TenderRowEligibility.IsStatusHeader(cell.Value))
            .Select(cell => cell.Column)
            .Distinct()
            .ToArray();

        foreach (var row in sheet.Rows
            .Where(row => row.Row >= table.FirstDataRow && row.Row <= table.LastDataRow)
            .OrderBy(row => row.Row))
        {
            var rawDescription = row.ValueAt(map.DescriptionColumn);
            var description = Clean(rawDescription);
            var unit = Clean(row.ValueAt(map.UnitColumn));
            var quantityText = Clean(row.ValueAt(map.QuantityColumn));

            // The raw description is read before this check so that even blank rows record
            // whatever the description cell held.
            if (row.Cells.Count == 0 || row.Cells.Values.All(cell => string.IsNullOrWhiteSpace(cell.Value)))
            {
                Reject(rejected, workbook, sheet, row, BoqRowRejectionKind.Blank, rawDescription, "Blank row.");
                continue;
            }

            if (IsRepeatedHeader(row, map))
            {
                Reject(rejected, workbook, sheet, row, BoqRowRejectionKind.RepeatedHeader, rawDescription, "Repeated page header.");
                continue;
            }

            if (IsNote(description))
            {
                Reject(rejected, workbook, sheet, row, BoqRowRejectionKind.Note, rawDescription, "General note, not a measurable item.");
                continue;
            }

            if (IsTotal(description))
            {
                Reject(rejected, workbook, sheet, row, BoqRowRejectionKind.Total, rawDescription, "Total or subtotal row.");
                continue;
            }

            var quantityPresent = TryParseQuantity(quantityText, out var quantity);
            var plausibleUnit = IsPlausibleUnit(unit);
            // A row becomes an item only with a description, a plausible unit and a parseable
            // quantity.
            if (description.Length == 0 || !plausibleUnit || !quantityPresent)
            {
                // A description with neither unit nor quantity is a heading. "Plumbing" with no
                // indent sets the section and clears the subsection; an indented "Drainage" after
                // it becomes the subsection. An indented heading seen before any section is taken
                // as the section.
                if (description.Length > 0 && !plausibleUnit && !quantityPresent)
                {
                    var indent = row.IndentAt(map.DescriptionColumn);
                    if (indent > 0 && section.Length > 0) sub = description;
                    else { section = description; sub = string.Empty; }
                    Reject(rejected, workbook, sheet, row, BoqRowRejectionKind.Heading, rawDescription, indent > 0 ? "Subsection heading retained as context." : "Section heading retained as context.");
                }
                else
                {
                    // The reason names the first failing check, for example description "Pipe",
                    // unit "m" and quantity "TBA" gives the quantity message. A description with a
                    // unit but no quantity is not treated as a heading.
                    Reject(rejected, workbook, sheet, row, BoqRowRejectionKind.NotMeasurable, rawDescription, description.Length == 0 ? "Description is missing." : !plausibleUnit ? "Unit is missing or invalid." : "Quantity is missing or non-numeric.");
                }
                continue;
            }

            // The evidence is every cell value and cell comment of the row, followed by the
            // current section, subsection and sheet name.
            var statusDecision = TenderRowEligibility.Evaluate(
                row.Cells.Values.SelectMany(cell => new[] { cell.Value, cell.Comment ?? "" }).Concat([section, sub, sheet.Name]),
                "",
                statusColumns.Select(row.ValueAt));
            // Any disposition other than Eligible or Excluded is recorded as CompletedStatus.
            if (statusDecision.Disposition != TenderRowDisposition.Eligible)
            {
                Reject(rejected, workbook, sheet, row,
                    statusDecision.Disposition == TenderRowDisposition.Excluded ? BoqRowRejectionKind.ExcludedStatus : BoqRowRejectionKind.CompletedStatus,
                    rawDescription, statusDecision.Reason);
                continue;
            }

            // Context order is the prior item descriptions, oldest first, then section and
            // subsection; empty values are dropped.
            var contexts = context.Concat([section, sub]).Where(value => value.Length > 0).ToArray();
            var signals = disciplineDetector.Detect(new MepDisciplineDetectionContext(
                DisciplineDetectionLevel.Item,
                Path.GetDirectoryName(workbook.SourcePath) ?? string.Empty,
                Path.GetFileName(workbook.SourcePath),
                workbook.Workbook,
                [sheet.Name],
                map.VisibleHeaderText,
                new[] { section, sub }.Where(value => value.Length > 0).ToArray(),
                [new MepDisciplineItemEvidence(description, unit, contexts)],
                context.ToArray()));

            items.Add(new UniversalBoqItem(
                workbook.Workbook,
                sheet.Name,
                row.Row,
                map.ItemCodeColumn > 0 ? Clean(row.ValueAt(map.ItemCodeColumn)) : string.Empty,
                rawDescription,
                normalization.NormalizeDescription(description).Value,
                unit,
                NormalizeUnit(unit),
                quantity,
                section,
                sub,
                signals.DetectedDiscipline,
                signals.DisciplineConfidence,
                signals.DisciplineReason,
                signals.DetectionSignals,
                workbook.SourcePath,
                row.IsHidden));

            // Only accepted items enter the window, so rejected rows never become context; the
            // loop trims it back to the three most recent descriptions.
            context.Enqueue(description);
            while (context.Count > 3) context.Dequeue();
        }
    }

    /// <summary>
    /// All three cells must match header aliases; a row matching only some of them is not treated
    /// as a repeated header.
    /// </summary>
    private bool IsRepeatedHeader(UniversalBoqRow row, UniversalBoqColumnMap map)
    {
        var description = normalization.Normalize(row.ValueAt(map.DescriptionColumn), MepTextSourceKind.Text).Value;
        var unit = normalization.Normalize(row.ValueAt(map.UnitColumn), MepTextSourceKind.Text).Value;
        var quantity = normalization.Normalize(row.ValueAt(map.QuantityColumn), MepTextSourceKind.Text).Value;
        return Matches(description, DescriptionHeaderWords) && Matches(unit, UnitHeaderWords) && Matches(quantity, QuantityHeaderWords);
    }

    private bool IsNote(string value)
    {
        var normalized = normalization.NormalizeDescription(value);
        return NotePrefixes.Any(prefix => StartsWithPhrase(normalized, prefix));
    }

    private bool IsTotal(string value)
    {
        var normalized = normalization.NormalizeDescription(value);
        return TotalPrefixes.Any(prefix => StartsWithPhrase(normalized, prefix));
    }

    /// <summary>
    /// An empty phrase never matches; token values are compared ordinally, and only the first
    /// prefix.Count tokens of the value are checked.
    /// </summary>
    private bool StartsWithPhrase(MepNormalizedText value, string phrase)
    {
        var prefix = normalization.Tokenize(phrase);
        return prefix.Count > 0 && value.Tokens.Take(prefix.Count).Select(token => token.Value).SequenceEqual(prefix.Select(token => token.Value), StringComparer.Ordinal);
    }

    private bool Matches(string value, IEnumerable<string> aliases)
        => aliases.Any(alias => normalization.Normalize(alias, MepTextSourceKind.Text).Value.Equals(value, StringComparison.Ordinal));

    /// <summary>
    /// Accepts 1 to 24 characters containing at least one letter or %, ² or ³: "m²" and "LS" pass,
    /// while "10" and an empty cell fail.
    /// </summary>
    private static bool IsPlausibleUnit(string value)
        => value.Length is > 0 and <= 24 && value.Any(character => char.IsLetter(character) || character is '%' or '²' or '³');

    private string NormalizeUnit(string value) => normalization.Normalize(value, MepTextSourceKind.Text).Value;

    /// <summary>
    /// Examples: "1,250" has one comma, no dot and three digits after the comma, so it gives 1250;
    /// "12,5" gives 12.5; "1,234.5" and "1,234,567" have all commas removed; "(3.5)" gives -3.5. A
    /// parenthesis on only one side is stripped without negating the value.
    /// </summary>
    private static bool TryParseQuantity(string value, out decimal quantity)
    {
        quantity = 0m;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = WesternizeDigits(value).Trim().Replace(" ", string.Empty, StringComparison.Ordinal);
        var negative = text.StartsWith('(') && text.EndsWith(')');
        text = text.Trim('(', ')');
        if (text.Count(character => character == ',') == 1 && !text.Contains('.'))
            text = text[(text.LastIndexOf(',') + 1)..].Length == 3 ? text.Replace(",", string.Empty, StringComparison.Ordinal) : text.Replace(',', '.');
        else
            text = text.Replace(",", string.Empty, StringComparison.Ordinal);
        // NumberStyles.Number with the invariant culture reads the dot as the decimal point and
        // also accepts a leading or trailing sign.
        if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity)) return false;
        if (negative) quantity = -quantity;
        return true;
    }

    /// <summary>
    /// Maps the Arabic-Indic (U+0660 to U+0669) and extended Arabic-Indic (U+06F0 to U+06F9) digits
    /// to ASCII 0 to 9 by offset, leaving every other character unchanged.
    /// </summary>
    private static string WesternizeDigits(string value)
    {
        var characters = value.ToCharArray();
        for (var i = 0; i < characters.Length; i++)
            characters[i] = characters[i] is >= '\u0660' and <= '\u0669' ? (char)('0' + characters[i] - '\u0660')
                : characters[i] is >= '\u06F0' and <= '\u06F9' ? (char)('0' + characters[i] - '\u06F0')
                : characters[i];
        return new string(characters);
    }

    /// <summary>
    /// Null becomes an empty string; runs of whitespace, including line breaks inside a cell,
    /// collapse to a single space.
    /// </summary>
    private static string Clean(string? value) => Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();

    /// <summary>
    /// Each rejection keeps the workbook, sheet and row number so the rejected row can be traced
    /// back to its source cell.
    /// </summary>
    private static void Reject(
        List<UniversalBoqRejectedRow> rejected, UniversalBoqWorkbook workbook, UniversalBoqSheet sheet,
        UniversalBoqRow row, BoqRowRejectionKind kind, string description, string reason)
        => rejected.Add(new(workbook.Workbook, sheet.Name, row.Row, kind, description, reason, workbook.SourcePath));
}
