/*
 * Sorts the worksheets of a workbook package, read as XML parts from a zip archive, into permanent
 * template sheets, confirmed old project BOQ sheets and a single summary sheet. It decides from
 * label keywords in English and Arabic, from header concepts found in the first rows, and from
 * formulas that point at breakdown sheets. The shared string table is read once by
 * ReadSharedStrings and passed into ReadRows and CellValue, so cells that store a string index
 * resolve to their text. HeaderConcepts drives both the BOQ header test and BoqStructureSignature.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenriRio.Infrastructure.Export;

internal static partial class CompanyBoqTabEmbedder
{
    /// <summary>
    /// A sheet is permanent when its name alone marks it: a summary name, a breakdown, price build
    /// or rate build label, or an exact match to the fixed list. Otherwise its content must show
    /// either any formula plus a cost label, or an analysis-style name with at least five non-empty
    /// cells and either a formula or two component groups.
    /// </summary>
    private static bool IsPermanentTemplateSheet(
        string name,
        XElement sheet,
        XDocument worksheet,
        IReadOnlyList<string> shared)
    {
        var normalized = NormalizeLabel(name);
        if (IsSummaryName(name) || normalized.Contains("breakdown", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("price build", StringComparison.OrdinalIgnoreCase) ||
            normalized.Contains("rate build", StringComparison.OrdinalIgnoreCase) ||
            new[] { "cover", "index", "contents", "dashboard", "assumptions", "notes", "instructions", "lookup", "lookups", "cost factors", "ملخص", "غلاف" }
                .Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // Formulas are counted across the whole sheet, while the label values below come only from
        // rows 1 to 250.
        var formulaCount = worksheet.Descendants(Main + "f").Count();
        var values = ReadRows(worksheet, shared, 250).Values.SelectMany(row => row)
            .Select(cell => NormalizeLabel(cell.Item2))
            .ToArray();
        var hasCostLabel = values.Any(value => ContainsAny(value, "total direct cost", "material supply", "cost factor", "supplier vendor", "installation labour", "تكلفة مباشرة", "مورد", "عمالة"));
        // Counts how many of the five component groups appear at least once, giving 0 to 5. For
        // example, cells mentioning material and equipment but nothing else give 2.
        var componentGroups = new[]
        {
            values.Any(value => ContainsAny(value, "material", "مواد")),
            values.Any(value => ContainsAny(value, "labour", "labor", "عمالة")),
            values.Any(value => ContainsAny(value, "equipment", "tools", "معدات")),
            values.Any(value => ContainsAny(value, "accessories", "fittings", "اكسسوارات", "ملحقات")),
            values.Any(value => ContainsAny(value, "overhead", "testing", "commissioning", "مصروفات", "اختبار")),
        }.Count(value => value);
        var analysisName = ContainsAny(normalized, "analysis", "rate build", "price build", "تحليل", "تحليل سعر");

        // && binds tighter than ||, so these are two separate routes to true.
        return formulaCount > 0 && hasCostLabel ||
            analysisName && values.Length >= 5 && (formulaCount > 0 || componentGroups >= 2);
    }

    private static bool IsConfirmedOldProjectBoq(
        string name,
        XElement sheet,
        XDocument worksheet,
        IReadOnlyList<string> shared,
        IReadOnlyCollection<string> breakdownSheets,
        bool repeatedStructure)
    {
        // The prefix test runs on the raw name before normalization and needs the trailing space.
        if (name.StartsWith("MEPX Formula Basis ", StringComparison.OrdinalIgnoreCase))
        {
            // The basis sheet is approved generator provenance, not a client
            // BOQ that may become summary's only tab.
            return false;
        }

        var normalized = NormalizeLabel(name);
        // The first pattern wants a building or villa code followed by a digit, such as "bldg2" or
        // "v 3". The second wants a discipline word as a whole token.
        var boqNaming = Regex.IsMatch(normalized, @"(^|\s)(lb|vb|bldg|building|villa|v|o|p)\s*\d", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            || Regex.IsMatch(normalized, @"(^|\s)(ac|pl|hvac|mep|mech|mechanical|elec|electrical|plumbing)(\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            || normalized.Contains("boq", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("division", StringComparison.OrdinalIgnoreCase);
        var rows = ReadRows(worksheet, shared, 250);
        var ordered = rows.OrderBy(pair => pair.Key).ToArray();
        // Each populated row is merged with the next populated row when that row is at most two
        // rows below, so two-row headers are caught. The merge with the most concepts wins, and no
        // rows gives an empty set. Example: row 5 has Item and Description, row 6 has Unit, Qty
        // and Rate, giving five concepts.
        var header = ordered.Select((pair, index) => HeaderConcepts(pair.Value.Concat(
                index + 1 < ordered.Length && ordered[index + 1].Key <= pair.Key + 2 ? ordered[index + 1].Value : [])))
            .OrderByDescending(concepts => concepts.Count)
            .FirstOrDefault() ?? [];
        var hasBoqHeader = header.Contains("unit") && header.Contains("quantity")
            && (header.Contains("rate") || header.Contains("amount"))
            && header.Count >= 3;

        // True when any formula anywhere in the sheet references any breakdown sheet.
        var hasLinkedFormula = worksheet.Descendants(Main + "f").Any(formula =>
            breakdownSheets.Any(sheetName => ReferencesSheet(formula.Value, sheetName)));
        var hasRateColumn = header.Contains("description") && header.Contains("item") && header.Contains("unit") && header.Contains("quantity")
            && header.Contains("rate") && header.Contains("amount");
        // The strongest evidence is checked first and ignores the header: at least two rows whose
        // linked formulas are backed by a positive quantity.
        if (hasLinkedFormula && HasLinkedMeasurableBoqRows(worksheet, shared, breakdownSheets))
        {
            return true;
        }
        // Without that, a BOQ header is required plus linked formulas, or a repeated structure
        // with discipline wording, or BOQ-style naming with all six header concepts.
        if (hasBoqHeader && (hasLinkedFormula || (repeatedStructure && HasMepSectionEvidence(worksheet, shared)) || (boqNaming && hasRateColumn)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Confirms rows that look like measured BOQ lines and draw a price from a breakdown sheet. Row
    /// elements are read in document order, capped at 10000, not filtered by row number.
    /// </summary>
    private static bool HasLinkedMeasurableBoqRows(
        XDocument worksheet,
        IReadOnlyList<string> shared,
        IReadOnlyCollection<string> breakdownSheets)
    {
        var confirmedRows = 0;
        foreach (var row in worksheet.Descendants(Main + "row").Take(10000))
        {
            var cells = row.Elements(Main + "c").ToArray();
            // Maps each addressed cell in this row by its address without dollar signs, so later
            // lookups only find cells in the same row.
            var values = cells.Where(cell => TryAddress((string)cell.Attribute("r")!, out _, out _))
                .ToDictionary(cell => ((string)cell.Attribute("r")!).Replace("$", string.Empty, StringComparison.Ordinal), StringComparer.OrdinalIgnoreCase);
            var linked = cells.Where(cell =>
                    cell.Element(Main + "f") is { } formula &&
                    breakdownSheets.Any(sheetName => ReferencesSheet(formula.Value, sheetName)))
                .ToArray();
            if (linked.Length == 0)
            {
                continue;
            }
            var rowText = cells.Select(cell => CellValue(cell, shared).Trim()).Where(value => value.Length > 0).ToArray();
            // Work text is any value of three or more characters that is neither a number nor one
            // of the unit tokens. The unit test needs a whole cell equal to a unit token after
            // normalization.
            var hasItemOrWork = rowText.Any(value => value.Length >= 3 && !decimal.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out _) &&
                !Regex.IsMatch(NormalizeLabel(value), @"^(m|m2|m3|lm|rm|no|nos|nr|number|each|ea|set|sets|ls|l s|lot|kg|ton|item|point|م|م2|م3|عدد|مقطوعية|طقم|كجم|نقطة)$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            var hasUnit = rowText.Any(value => Regex.IsMatch(NormalizeLabel(value), @"^(m|m2|m3|lm|rm|no|nos|nr|number|each|ea|set|sets|ls|l s|lot|kg|ton|item|point|م|م2|م3|عدد|مقطوعية|طقم|كجم|نقطة)$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            if (!hasItemOrWork || !hasUnit)
            {
                continue;
            }
            var hasNumericSupport = false;
            foreach (var formula in cells.Where(cell => cell.Element(Main + "f") != null))
            {
                // Looks for a product of two plain cell references. When one side is a linked cell
                // in this row, the other side must be a cell in this row holding a number above
                // zero. Example: G12 links to a breakdown sheet, H12 holds F12*G12 and F12 is 25,
                // so the row is confirmed.
                foreach (Match match in Regex.Matches(formula.Element(Main + "f")!.Value,
                             @"(?<left>\$?[A-Z]{1,3}\$?\d+)\s*\*\s*(?<right>\$?[A-Z]{1,3}\$?\d+)",
                             RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    var left = match.Groups["left"].Value.Replace("$", string.Empty, StringComparison.Ordinal);
                    var right = match.Groups["right"].Value.Replace("$", string.Empty, StringComparison.Ordinal);
                    foreach (var source in linked)
                    {
                        var reference = ((string)source.Attribute("r")!).Replace("$", string.Empty, StringComparison.Ordinal);
                        var support = reference.Equals(left, StringComparison.OrdinalIgnoreCase) ? right :
                            reference.Equals(right, StringComparison.OrdinalIgnoreCase) ? left : string.Empty;
                        if (support.Length > 0 && values.TryGetValue(support, out var supportCell) &&
                            decimal.TryParse(CellValue(supportCell, shared), NumberStyles.Float | NumberStyles.AllowThousands,
                                CultureInfo.InvariantCulture, out var amount) && amount > 0)
                        {
                            hasNumericSupport = true;
                            break;
                        }
                    }
                    if (hasNumericSupport)
                    {
                        break;
                    }
                }
                if (hasNumericSupport)
                {
                    break;
                }
            }
            // The counter only advances for supported rows, and the method returns as soon as the
            // second one is found.
            if (hasNumericSupport && ++confirmedRows >= 2)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when any non-empty cell in rows 1 to 250 contains one of the discipline or division
    /// keywords.
    /// </summary>
    private static bool HasMepSectionEvidence(XDocument worksheet, IReadOnlyList<string> shared) =>
        ReadRows(worksheet, shared, 250).Values.SelectMany(row => row).Select(cell => NormalizeLabel(cell.Item2))
            .Any(value => ContainsAny(value, "mechanical", "electrical", "plumbing", "hvac", "fire fighting",
                "division 22", "division 23", "division 26", "division 27", "ميكانيكا", "كهرباء",
                "سباكة", "تكييف", "مكافحة حريق"));

    /// <summary>
    /// A missing shared string part gives an empty table, so string-index cells then fall back to
    /// their raw index text in CellValue. Each entry joins its text runs but skips phonetic runs
    /// under rPh, and entry positions must stay in order because cells refer to them by index.
    /// </summary>
    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive zip)
    {
        if (zip.GetEntry("xl/sharedStrings.xml") == null)
        {
            return Array.Empty<string>();
        }
        return Load(zip, "xl/sharedStrings.xml").Descendants(Main + "si")
            .Select(node => string.Concat(node.Descendants(Main + "t").Where(text => text.Parent?.Name != Main + "rPh").Select(text => text.Value)))
            .ToArray();
    }

    /// <summary>
    /// Returns non-empty trimmed cells keyed by row number. Rows with no number, a number above
    /// maxRow, or no non-empty cells are left out. A repeated row number replaces the earlier
    /// entry. Cells whose address TryAddress rejects are dropped.
    /// </summary>
    private static Dictionary<int, List<(int Column, string Value)>> ReadRows(XDocument worksheet, IReadOnlyList<string> shared, int maxRow)
    {
        var result = new Dictionary<int, List<(int Column, string Value)>>();
        foreach (var row in worksheet.Descendants(Main + "row"))
        {
            var number = (int?)row.Attribute("r") ?? 0;
            if (number <= 0 || number > maxRow)
            {
                continue;
            }
            var cells = new List<(int Column, string Value)>();
            foreach (var cell in row.Elements(Main + "c"))
            {
                if (!TryAddress((string)cell.Attribute("r")!, out _, out var col))
                {
                    continue;
                }
                var value = CellValue(cell, shared).Trim();
                if (value.Length > 0)
                {
                    cells.Add((col, value));
                }
            }
            if (cells.Count > 0)
            {
                result[number] = cells;
            }
        }
        return result;
    }

    /// <summary>
    /// Inline strings join their text runs, again skipping phonetic runs. A string-index cell whose
    /// index is outside the table returns the raw value. Every other type returns the stored value
    /// text as is, or empty when there is none.
    /// </summary>
    private static string CellValue(XElement cell, IReadOnlyList<string> shared)
    {
        if ((string?)cell.Attribute("t") == "inlineStr")
        {
            return string.Concat(cell.Descendants(Main + "t").Where(value => value.Parent?.Name != Main + "rPh").Select(value => value.Value));
        }
        var raw = cell.Element(Main + "v")?.Value ?? string.Empty;
        return (string?)cell.Attribute("t") == "s" && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index) && index >= 0 && index < shared.Count
            ? shared[index]
            : raw;
    }

    /// <summary>
    /// Each cell may add several concepts because the patterns match whole tokens inside the label.
    /// For example, "unit rate" adds both unit and rate, and "total amount" adds amount.
    /// </summary>
    private static HashSet<string> HeaderConcepts(IEnumerable<(int Column, string Value)> cells)
    {
        var concepts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var cell in cells)
        {
            var value = NormalizeLabel(cell.Value);
            if (Regex.IsMatch(value, @"(^|\s)(description|scope|work description|الوصف|البيان|وصف البند)(\s|$)", RegexOptions.IgnoreCase))
            {
                concepts.Add("description");
            }
            if (Regex.IsMatch(value, @"(^|\s)(item|item no|item number|البند|رقم البند)(\s|$)", RegexOptions.IgnoreCase))
            {
                concepts.Add("item");
            }
            if (Regex.IsMatch(value, @"(^|\s)(unit|uom|الوحدة|وحدة)(\s|$)", RegexOptions.IgnoreCase))
            {
                concepts.Add("unit");
            }
            if (Regex.IsMatch(value, @"(^|\s)(quantity|qty|الكمية|كمية)(\s|$)", RegexOptions.IgnoreCase))
            {
                concepts.Add("quantity");
            }
            if (Regex.IsMatch(value, @"(^|\s)(unit rate|unit price|rate|price|سعر الوحدة|السعر)(\s|$)", RegexOptions.IgnoreCase))
            {
                concepts.Add("rate");
            }
            if (Regex.IsMatch(value, @"(^|\s)(total amount|total price|amount|net amount|القيمة|الاجمالي|الإجمالي)(\s|$)", RegexOptions.IgnoreCase))
            {
                concepts.Add("amount");
            }
        }
        return concepts;
    }

    /// <summary>
    /// Scores every sheet that is not a breakdown sheet: 2 for a summary name, 4 for an amount
    /// header beside a work, building, villa or discipline label, 1 for a grand total label, and 1
    /// per other sheet named in its formulas, capped at 3. Example: summary name 2, plus one
    /// referenced sheet 1, plus grand total 1, gives 4, which is just enough.
    /// </summary>
    private static XElement? FindSummarySheet(
        IReadOnlyCollection<XElement> sheets,
        IReadOnlyDictionary<string, XDocument> documents,
        IReadOnlyList<string> shared,
        IReadOnlyCollection<string> breakdownSheets)
    {
        var names = sheets.Select(sheet => (string)sheet.Attribute("name")!).ToArray();
        var candidates = new List<(XElement Sheet, int Score)>();
        foreach (var sheet in sheets)
        {
            var name = (string)sheet.Attribute("name")!;
            if (breakdownSheets.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            var document = documents[name];
            var rows = ReadRows(document, shared, 500);
            var totalHeader = rows.Values.Any(row =>
                HeaderConcepts(row).Contains("amount") && row.Any(cell =>
                    ContainsAny(NormalizeLabel(cell.Value), "work", "building", "villa", "discipline", "أعمال", "مبنى", "فيلا")));
            // The sheet name is found by a plain substring test on the formula text.
            var groupedRows = names.Count(other =>
                !other.Equals(name, StringComparison.OrdinalIgnoreCase) && document.Descendants(Main + "f")
                    .Any(formula => formula.Value.Contains(other, StringComparison.OrdinalIgnoreCase)));
            var hasGrandTotal = rows.Values.SelectMany(row => row).Any(cell =>
                ContainsAny(NormalizeLabel(cell.Value), "grand total", "net value", "total value", "اجمالي", "إجمالي", "صافي القيمة"));
            var score = (IsSummaryName(name) ? 2 : 0) + (totalHeader ? 4 : 0) + (groupedRows >= 2 ? 3 : groupedRows) + (hasGrandTotal ? 1 : 0);
            if (score > 0)
            {
                candidates.Add((sheet, score));
            }
        }
        // On equal scores the earliest sheet in order wins. With no candidates the default tuple
        // has score 0, so the result is null.
        var best = candidates.OrderByDescending(pair => pair.Score).FirstOrDefault();
        return best.Score >= 4 ? best.Sheet : null;
    }

    /// <summary>
    /// Uses the same header search as IsConfirmedOldProjectBoq. It returns the detected concepts
    /// sorted ordinally and joined with "|", for example
    /// "amount|description|item|quantity|rate|unit", and an empty string when unit, quantity and
    /// either rate or amount are not all present.
    /// </summary>
    private static string BoqStructureSignature(XDocument worksheet, IReadOnlyList<string> shared)
    {
        var rows = ReadRows(worksheet, shared, 250).OrderBy(pair => pair.Key).ToArray();
        var header = rows.Select((pair, index) => HeaderConcepts(pair.Value.Concat(
                index + 1 < rows.Length && rows[index + 1].Key <= pair.Key + 2 ? rows[index + 1].Value : [])))
            .OrderByDescending(concepts => concepts.Count)
            .FirstOrDefault() ?? [];
        return header.Contains("unit") && header.Contains("quantity") && (header.Contains("rate") || header.Contains("amount"))
            ? string.Join("|", header.Order(StringComparer.Ordinal))
            : string.Empty;
    }
}
