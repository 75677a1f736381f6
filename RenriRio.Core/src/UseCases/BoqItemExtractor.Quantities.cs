/*
 * Helpers for extracting BOQ rows: they turn quantity text into decimals, classify rows against a
 * HeaderMap, map a section caption to a division label, and select or order rows. The HeaderMap is
 * the shared state. ResolveQuantityColumn and its two Try helpers write QuantityColumn,
 * AmountColumn and AmbiguousQuantity into it when the header band offers several quantity
 * captions. They try in order: a single quantity caption checked against approved-quantity
 * products, then caption ranking, then cell products that reproduce the amount, then amount
 * formulas. Only if all of these fail is the map marked ambiguous with no quantity column.
 */
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Extracts only BOQ rows that have an item number, description, unit, and quantity.
/// </summary>
public sealed partial class BoqItemExtractor
{
    /// <summary>
    /// Digits are westernized and ordinary and non-breaking spaces removed before parsing, so "1
    /// 234" reads as 1234.
    /// </summary>
    static bool TryParseQuantity(string value, out decimal number)
    {
        var normalized = TextNormalizer.WesternizeDigits(value).Replace("\u00a0", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal);
        // With no dot, the digit count after the last comma decides: "12,345,678" has three digits
        // after it and becomes 12345678, "1,25" becomes 1.25. With a dot present, every comma is
        // dropped, so "1,234.5" becomes 1234.5.
        if (normalized.Contains(',') && !normalized.Contains('.'))
        {
            // "1,234" is a thousands separator; "1,25" is a decimal comma
            normalized = normalized.Length - normalized.LastIndexOf(',') - 1 == 3
                ? normalized.Replace(",", "", StringComparison.Ordinal)
                : normalized.Replace(',', '.');
        }
        else normalized = normalized.Replace(",", "", StringComparison.Ordinal);
        return decimal.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// The queue holds at most the four most recent descriptions, with the oldest dropped first.
    /// </summary>
    static void RememberNeighbor(Queue<string> neighboringItems, string description)
    {
        // keep only the immediately preceding rows; an item five rows up is a different story
        neighboringItems.Enqueue(description);
        while (neighboringItems.Count > 4) neighboringItems.Dequeue();
    }

    /// <summary>
    /// Tests run in order on substrings of the normalized caption, and the first hit wins. "fire
    /// alarm" gives Division 21 under Mechanical but Division 28 under Electrical. A caption
    /// matching nothing falls back to 26 for Electrical and 23 for every other discipline.
    /// </summary>
    static string DivisionFor(string section, MepDiscipline discipline)
    {
        var normalized = TextNormalizer.Normalize(section);
        // NFPA 13 fire sprinklers and piping are Division 21, even though most BOQs file
        // sprinklers with Mechanical.
        if (normalized.Contains("fire") && discipline == MepDiscipline.Mechanical) return "Division 21 — Fire Suppression";
        if (normalized.Contains("plumb") || normalized.Contains("water") || normalized.Contains("drain") || normalized.Contains("sanitary")) return "Division 22 — Plumbing";
        if (normalized.Contains("hvac") || normalized.Contains("duct") || normalized.Contains("air") || normalized.Contains("chilled") || normalized.Contains("refrigerant")) return "Division 23 — HVAC";
        if (normalized.Contains("bms") || normalized.Contains("automation")) return "Division 25 — Integrated Automation";
        if (normalized.Contains("communication") || normalized.Contains("data") || normalized.Contains("telephone") || normalized.Contains("public address")) return "Division 27 — Communications";
        if (normalized.Contains("alarm") || normalized.Contains("cctv") || normalized.Contains("access control")) return "Division 28 — Electronic Safety and Security";
        if (normalized.Contains("irrigation")) return "Division 32 — Irrigation";
        return discipline == MepDiscipline.Electrical
            ? "Division 26 — Electrical" : "Division 23 — HVAC";
    }

    /// <summary>
    /// Rows with the same discipline, stage and normalized description, and units differing only in
    /// case, produce the same key.
    /// </summary>
    static string LooseKey(string description, string unit, MepDiscipline discipline, WorkStage workStage) =>
        $"{discipline}|{workStage}|{TextNormalizer.Normalize(description)}|{unit.ToUpperInvariant()}";

    /// <summary>
    /// Both descriptions are recognized without any unit, section or discipline hint. The pair is
    /// rejected only when both are recognized and their disciplines differ, so an unrecognized side
    /// never blocks it.
    /// </summary>
    static bool IsCompatibleMeasuredSpecification(WorkbookRow caption, WorkbookRow detail, HeaderMap map)
    {
        var catalog = DynamicFamilyCatalog.Default;
        var captionFamily = catalog.Recognize(caption.ValueAt(map.DescriptionColumn), "", MepDiscipline.Unknown, "");
        var detailFamily = catalog.Recognize(detail.ValueAt(map.DescriptionColumn), "", MepDiscipline.Unknown, "");
        // A tunnel lighting fitting or fan calculation sheet is not an installation
        // specification for a split-AC unit merely because both contain split.
        return captionFamily is null || detailFamily is null || captionFamily.Discipline == detailFamily.Discipline;
    }

    /// <summary>
    /// A caption must be short (at most 100 characters), single-line, not structural, and either
    /// end with a colon or have letters that are all upper case, such as "PIPEWORK". It also needs
    /// a unit or a parseable quantity on the same row.
    /// </summary>
    static bool IsMeasuredCaption(WorkbookRow row, HeaderMap map)
    {
        var description = row.ValueAt(map.DescriptionColumn).Trim();
        if (map.ItemNumberColumn <= 0 || description.Length == 0 || description.Length > 100 ||
            description.Contains('\n') || ExplicitStructuralDescription(description) ||
            (!description.EndsWith(':') &&
             !(description.Any(char.IsLetter) && description.Where(char.IsLetter).All(char.IsUpper)))) return false;
        // supplier/schedule front matter uses the same spreadsheet columns as the BOQ.
        // A code alone is not enough: a quantity/unit belongs to the measured caption.
        return !string.IsNullOrWhiteSpace(row.ValueAt(map.UnitColumn)) ||
               TryParseQuantity(row.ValueAt(map.QuantityColumn), out _);
    }

    static bool IsUnmeasuredSpecification(WorkbookRow row, HeaderMap map)
    {
        // A formula with no cached value still counts as filled, so a quantity computed by formula
        // marks the row as measured.
        bool Has(int col) => col > 0 && row.Cells.TryGetValue(col, out var cell)
            && (!string.IsNullOrWhiteSpace(cell.Value) || !string.IsNullOrWhiteSpace(cell.Formula));
        // the numbered/measured detail carries unit or quantity. A numbered supply/install
        // row without either is a specification, not a measured item.
        if (!Has(map.ItemNumberColumn) || Has(map.UnitColumn) || Has(map.QuantityColumn)) return false;
        // Only a numbered row with no unit and no quantity gets here. It is a specification when
        // its description starts with supply, provide, providing, install or installation,
        // case-insensitively, or with one of the Arabic verbs in the pattern.
        return Regex.IsMatch(row.ValueAt(map.DescriptionColumn).Trim(), @"^(?:supply\b|provid(?:e|ing)\b|install(?:ation)?\b|توريد\b|تركيب\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    static IReadOnlyList<WorkbookRow> SelectRows(IReadOnlyList<WorkbookRow> rows, Func<WorkbookRow, bool> keep,
        IReadOnlyDictionary<int, WorkbookRow>? replacements = null)
    {
        // a paged source keeps its rows on disk: select by row index rather than
        // materializing every page just to drop most of them
        if (rows is IPagedWorkbookRows paged)
        {
            // These are positions in enumeration order, not RowIndex values, so SelectedRows can
            // read back the kept rows from the paged source.
            var indices = new List<int>();
            var index = 0;
            foreach (var row in rows)
            {
                if (keep(row)) indices.Add(index);
                index++;
            }
            return new SelectedRows(paged, indices.ToArray(), replacements);
        }
        // A replacement is looked up by the kept row's RowIndex; rows without one pass through
        // unchanged.
        return rows.Where(keep).Select(row => replacements?.GetValueOrDefault(row.RowIndex) ?? row).ToArray();
    }

    internal static IReadOnlyList<WorkbookRow> OrderedRows(IReadOnlyList<WorkbookRow> rows)
    {
        // a paged source that reports row order needs no sorting
        if (rows is IPagedWorkbookRows paged && paged.IsInRowOrder) return rows;
        // One pass checks that RowIndex never decreases, and equal indices do not trigger sorting.
        // At the first drop the rows are sorted by a stable OrderBy; otherwise the same list
        // instance is returned.
        var previous = -1;
        foreach (var row in rows)
        {
            if (row.RowIndex < previous) return rows.OrderBy(value => value.RowIndex).ToArray();
            previous = row.RowIndex;
        }
        return rows;
    }

    /// <summary>
    /// Ranks a normalized quantity caption: a final, approved, revised, actual, net or total
    /// quantity (2) before a contract, tender, original or estimated one (1); any other caption 0.
    /// </summary>
    static int QuantityCaptionRank(string caption) =>
        MatchesPattern(caption, @"\b(?:final|approved|revised|actual|net|total)\b|نهائي|معتمد|معدل|فعلي|صافي|اجمالي") ? 2
        : MatchesPattern(caption, @"\b(?:contract|tender|original|estimated)\b|عقد|مناقص|اصلي|تقديري") ? 1 : 0;

    static void ResolveQuantityColumn(HeaderMap map, WorkbookRow[] band, WorkbookRow[] rows)
    {
        // Each column's caption joins its cell values across all header band rows, so a two-row
        // header "Final" over "Qty" reads as one caption.
        var captions = band.SelectMany(r => r.Cells.Values)
            .GroupBy(c => c.ColumnIndex)
            .ToDictionary(g => g.Key, g => TextNormalizer.Normalize(string.Join(" ", g.Select(c => c.Value))));
        // When exactly one quantity caption exists, only the approved-quantity product check can
        // change the mapping; otherwise the mapped column is kept.
        var qtyHeaders = captions.Where(p => Matches(p.Value, QuantityHeaders)).ToArray();
        if (qtyHeaders.Length == 1 && TryResolveExtendedQuantity(map, captions, rows, qtyHeaders[0].Key))
            return;
        if (qtyHeaders.Length < 2) return; // 0 or 1 often correspond exactly to the mapped candidate

        // variation and superseded columns are never the measured quantity
        var measurement = qtyHeaders.Where(p => !MatchesPattern(p.Value, @"\b(?:variation|difference|delta|previous|superseded)\b|فرق|فروق|سابق|تغيير")).ToArray();
        var scored = measurement.Select(p => (column: p.Key, score: QuantityCaptionRank(p.Value))).ToArray();
        // If every caption was filtered out as a variation, max is 0. The alias and formula steps
        // then have no candidates, and the map ends ambiguous.
        var max = scored.Select(p => p.score).DefaultIfEmpty(0).Max();
        // "Contract Qty" (1) against "Final Qty" (2) picks the final column. Two "Final" captions
        // tie at 2, skip the max == 0 steps below, and end ambiguous.
        if (max > 0 && scored.Count(p => p.score == max) == 1)
        {
            map.QuantityColumn = scored.Single(p => p.score == max).column;
            return;
        }
        // When no caption is decisive, a column whose product with the other candidates
        // reproduces the amount is the quantity.
        if (max == 0 && TryResolveQuantityAliases(map, rows, measurement.Select(p => p.Key).ToArray())) return;
        // Otherwise look for amount formulas below the header that multiply one
        // candidate column by the rate.
        var aliases = new HashSet<int>();
        var multiplication = 0;
        if (max == 0 && map.AmountColumn > 0 && map.RateColumn > 0)
            foreach (var row in rows.Where(r => r.RowIndex > map.RowIndex))
            {
                // Dollar signs, spaces and the leading '=' are removed, so "=$D$12 * F12" compares
                // as "D12*F12".
                var formula = row.Cells.GetValueOrDefault(map.AmountColumn)?.Formula?.Replace("$", "").Replace(" ", "").TrimStart('=');
                if (string.IsNullOrEmpty(formula)) continue;
                // The rate cell's own Reference is preferred; otherwise the address is built from
                // the rate column name and the row index.
                var rate = row.Cells.GetValueOrDefault(map.RateColumn)?.Reference ?? ColumnName(map.RateColumn) + row.RowIndex;
                foreach (var candidate in measurement.Select(p => p.Key))
                {
                    var quantity = ColumnName(candidate) + row.RowIndex;
                    if (string.Equals(formula, quantity + "*" + rate, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(formula, rate + "*" + quantity, StringComparison.OrdinalIgnoreCase))
                    {
                        aliases.Add(candidate); multiplication++;
                    }
                }
            }
        // Exactly one candidate may match, and it needs at least two matching formulas; a single
        // matching row is not enough.
        if (aliases.Count == 1 && multiplication >= 2)
        {
            map.QuantityColumn = aliases.Single(); return;
        }
        map.QuantityColumn = 0;
        map.AmbiguousQuantity = true;
    }

    /// <summary>
    /// Each candidate is tested with every other candidate as the rate. It is kept only if, for
    /// each of them, at least two rows have a product within 0.01 of the amount cell. Exactly one
    /// kept candidate is accepted.
    /// </summary>
    static bool TryResolveQuantityAliases(HeaderMap map, WorkbookRow[] rows, int[] columns)
    {
        if (columns.Length < 2) return false;
        var selected = new List<int>();
        foreach (var original in columns)
            if (columns.Where(value => value != original).All(rate =>
                rows.Count(rowd => rowd.Cells.TryGetValue(original, out var q) && rowd.Cells.TryGetValue(rate, out var r) &&
                    Math.Abs((ParseDecimal(q.Value) * ParseDecimal(r.Value)) - ParseDecimal(rowd.Cells.GetValueOrDefault(map.AmountColumn)!.Value)) <= .01m) >= 2))
                selected.Add(original);
        if (selected.Count != 1) return false;
        map.QuantityColumn = selected[0];
        return true;
    }

    static bool TryResolveExtendedQuantity(HeaderMap map, Dictionary<int, string> captions, WorkbookRow[] rows, int quantity)
    {
        // A single quantity caption already marked final or approved is taken as the measured
        // quantity, and this check stops. The regex has a 100 ms timeout.
        if (map.RateColumn <= 0 || Regex.IsMatch(captions[quantity], @"\b(?:final|approved)\b|نهائي|معتمد",
            RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100))) return false;
        var multipliers = captions.Where(p => MatchesPattern(TextNormalizer.Normalize(p.Value), @"approved qty|quantity approved|approved quantity|الكميه الموافق النهائي|الموافق النهائي"))
            .Select(p => p.Key).Where(column => column != quantity).ToArray();
        var results = captions.Where(p => MatchesPattern(TextNormalizer.Normalize(p.Value), @"amount|total|القيمه|إجمالي|اجمالي"))
            .Select(p => p.Key).Where(column => column != quantity).ToArray();
        // Every ordered pair of distinct amount/total columns is tried. A pair is recorded when
        // some approved-quantity column times the rate reproduces the pair's second column in at
        // least two rows below the header.
        var selected = new HashSet<(int quantity, int amount)>();
        foreach (var total in results)
            foreach (var amount in results.Where(column => column != total))
                foreach (var multiplier in multipliers)
                    if (rows.Where(r => r.RowIndex > map.RowIndex).Count(rowd => rowd.Cells.TryGetValue(multiplier, out var q) && rowd.Cells.TryGetValue(amount, out var a) &&
                        Math.Abs((ParseDecimal(q.Value) * ParseDecimal(rowd.Cells.GetValueOrDefault(map.RateColumn)!.Value)) - ParseDecimal(a.Value)) <= .01m) >= 2)
                        selected.Add((total, amount));
        if (selected.Count != 1) return false;
        var choice = selected.Single();
        // The pair's first column becomes the quantity column and its second the amount column.
        // This applies only when exactly one pair was recorded.
        map.QuantityColumn = choice.quantity; map.AmountColumn = choice.amount;
        return true;
    }

    /// <summary>
    /// Header repeats are matched by exact case-insensitive text in both the description and the
    /// unit column, without normalization, and only when both columns are mapped.
    /// </summary>
    static bool IsRepeatedMappedHeader(WorkbookSheetData sheet, WorkbookRow row, HeaderMap map) =>
        map.DescriptionColumn > 0 && map.UnitColumn > 0 &&
        DescriptionHeaders.Contains(row.ValueAt(map.DescriptionColumn), StringComparer.OrdinalIgnoreCase) &&
        UnitHeaders.Contains(row.ValueAt(map.UnitColumn), StringComparer.OrdinalIgnoreCase);
}
