/*
 * Finds BOQ tables on one sheet by matching cell text against English and Arabic column-name
 * aliases, then building a column map for each header found. Detect walks the rows in sheet order.
 * Every row with a header-like cell may end a header band of up to four listed rows. BuildMap
 * scores each band, and the best map is kept. Candidate headers that overlap or touch are merged
 * into one. Each remaining header's data then runs up to the row before the next header.
 * BestConcept scores text through the injected normalization, which AliasSpecificity also uses to
 * break ties between matches.
 */
using System.Linq;

namespace RenriRio.Core.Intelligence;

public sealed class UniversalBoqTableDetector : IUniversalBoqTableDetector
{
    /// <summary>
    /// A cell scores 1.0 when its normalized text equals an alias, or 0.84 when it only contains
    /// the alias as a phrase.
    /// </summary>
    private static readonly Dictionary<BoqColumnConcept, string[]> Aliases = new()
    {
        [BoqColumnConcept.ItemCode] = ["item no", "item number", "item code", "reference", "ref", "serial", "رقم البند", "رقم", "الكود", "مسلسل"],
        [BoqColumnConcept.Description] = ["description", "item description", "description of work", "work description", "scope description", "details", "البيان", "الوصف", "وصف البند", "تفاصيل البند"],
        [BoqColumnConcept.Unit] = ["unit", "uom", "unit of measure", "measurement unit", "الوحده", "وحده", "وحده القياس"],
        [BoqColumnConcept.Quantity] = ["quantity", "qty", "estimated quantity", "الكمية", "كمية"],
        [BoqColumnConcept.Rate] = ["unit rate", "rate", "unit price", "price", "سعر الوحده", "السعر", "سعر"],
        [BoqColumnConcept.Amount] = ["amount", "total amount", "total price", "value", "القيمه", "الاجمالي", "المبلغ"]
    };

    private readonly IMepTextNormalization normalization;

    public UniversalBoqTableDetector(IMepTextNormalization? normalization = null)
    {
        // Falls back to the shared default normalization when none is passed in.
        this.normalization = normalization ?? MepIntelligenceFoundation.Default.Normalization;
    }

    public IReadOnlyList<UniversalBoqTable> Detect(UniversalBoqSheet sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // Sorting by sheet row lets the band and range logic rely on ascending rows, and an empty
        // sheet yields no tables.
        var rows = sheet.Rows.OrderBy(row => row.Row).ToArray();
        if (rows.Length == 0) return [];

        var candidates = new List<UniversalBoqColumnMap>();
        for (var index = 0; index < rows.Length; index++)
        {
            if (!RowHasHeaderConcept(rows[index])) continue;
            UniversalBoqColumnMap? best = null;
            // Steps the band start back at most four listed rows, and stops once the span exceeds
            // six sheet rows. For listed rows 10, 11, 15 and 18 with the header at 18, the starts
            // tried are 18 and 15; 11 breaks the loop because 18 - 11 = 7.
            for (var start = index; start >= 0 && index - start < 4; start--)
            {
                if (rows[index].Row - rows[start].Row > 6) break;
                var map = BuildMap(rows[start..(index + 1)], sheet.HiddenColumns ?? new HashSet<int>());
                // The higher confidence wins, and on a tie the later start, meaning the shorter
                // band, is kept.
                if (map is not null && (best is null || map.Confidence > best.Confidence ||
                                        (map.Confidence == best.Confidence && map.HeaderStartRow > best.HeaderStartRow)))
                {
                    best = map;
                }
            }
            if (best is not null) candidates.Add(best);
        }

        var selected = new List<UniversalBoqColumnMap>();
        foreach (var candidate in candidates.OrderBy(candidate => candidate.HeaderStartRow)
                     .ThenBy(candidate => candidate.HeaderEndRow))
        {
            // A candidate starting more than one row past the previous end opens a new table.
            // Otherwise it overlaps or touches and replaces the previous one if it reaches further
            // down or scores higher. For example, after a header spanning 5-6, a candidate at 7-7
            // fails 7 > 7 and replaces it because it ends lower.
            if (selected.Count == 0 || candidate.HeaderStartRow > selected[^1].HeaderEndRow + 1)
                selected.Add(candidate);
            else
            {
                var previous = selected[^1];
                if (candidate.HeaderEndRow > previous.HeaderEndRow || candidate.Confidence > previous.Confidence)
                    selected[^1] = candidate;
            }
        }

        var tables = new List<UniversalBoqTable>();
        for (var index = 0; index < selected.Count; index++)
        {
            var map = selected[index];
            // Data ends one row before the next header starts, or at the last listed row for the
            // final table.
            var nextHeader = index + 1 < selected.Count ? selected[index + 1].HeaderStartRow - 1 : rows[^1].Row;
            var lastData = nextHeader;
            // A header with no room for data is dropped. For a header at 3-4 followed by one
            // starting at 5, lastData is 4 and fails the check against 5.
            if (lastData >= map.HeaderEndRow + 1)
                tables.Add(new UniversalBoqTable(sheet.Name, map.HeaderStartRow, map.HeaderEndRow,
                    map.HeaderEndRow + 1, lastData, map));
        }
        return tables;
    }

    private UniversalBoqColumnMap? BuildMap(
        IReadOnlyList<UniversalBoqRow> band,
        IReadOnlySet<int> hiddenColumns)
    {
        var matches = new List<(int Row, int Column, BoqColumnConcept Concept, double Confidence, string Value)>();
        foreach (var (row, cell) in band.SelectMany(row => row.Cells.Values.Select(cell => (row.Row, cell))))
        {
            var best = BestConcept(cell.Value);
            if (best is not null) matches.Add((row, cell.Column, best.Value.Concept, best.Value.Confidence, cell.Value));
        }
        if (matches.Count == 0) return null;

        // Each column keeps only its strongest match. Ties go to the concept whose contained alias
        // has the most tokens.
        var perColumn = matches.GroupBy(match => match.Column)
            .Select(group => group.OrderByDescending(match => match.Confidence)
                .ThenByDescending(match => AliasSpecificity(match.Concept, match.Value))
                .First())
            .ToArray();
        // Returns 0 when no column matches the concept, so a column numbered 0 is always read as
        // absent.
        int Pick(BoqColumnConcept concept) => perColumn.Where(match => match.Concept == concept)
            .OrderByDescending(match => match.Confidence).Select(match => match.Column).FirstOrDefault();

        var description = Pick(BoqColumnConcept.Description);
        var unit = Pick(BoqColumnConcept.Unit);
        var quantity = Pick(BoqColumnConcept.Quantity);
        // Description, unit and quantity must all be found in separate columns, or the band yields
        // no map.
        if (description == 0 || unit == 0 || quantity == 0 ||
            new[] { description, unit, quantity }.Distinct().Count() != 3)
        {
            return null;
        }

        var optional = new[] { BoqColumnConcept.ItemCode, BoqColumnConcept.Rate, BoqColumnConcept.Amount }
            .Count(concept => Pick(concept) > 0);
        // Sums the confidences of the columns holding the three required concepts and divides by
        // three.
        var confidence = perColumn.Where(match => match.Concept is BoqColumnConcept.Description
                or BoqColumnConcept.Unit or BoqColumnConcept.Quantity)
            .Sum(match => match.Confidence) / 3;
        // With all three required columns exact and item code plus rate found, the result is 0.72
        // + 2 × 0.05 + 1.0 × 0.12 = 0.94. With phrase matches only and no optional columns, it is
        // 0.72 + 0.84 × 0.12 ≈ 0.82. The cap at 0.99 is reached when everything matches.
        var mapConfidence = Math.Clamp(0.72 + optional * 0.05 + confidence * 0.12, 0, 0.99);

        return new UniversalBoqColumnMap(
            matches.Min(match => match.Row),
            matches.Max(match => match.Row),
            Pick(BoqColumnConcept.ItemCode),
            description,
            unit,
            quantity,
            Pick(BoqColumnConcept.Rate),
            Pick(BoqColumnConcept.Amount),
            mapConfidence,
            matches.Where(match => !hiddenColumns.Contains(match.Column)).Select(match => match.Value).Distinct().ToArray());
    }

    private (BoqColumnConcept Concept, double Confidence)? BestConcept(string value)
    {
        var normalized = normalization.Normalize(value, MepTextSourceKind.Text).Value;
        // Text that normalizes to empty matches no concept.
        if (normalized.Length == 0) return null;
        var match = Aliases.SelectMany(entry => entry.Value.Select(alias =>
            {
                var normalizedAlias = normalization.Normalize(alias, MepTextSourceKind.Text).Value;
                var exact = normalized.Equals(normalizedAlias, StringComparison.Ordinal);
                // ContainsPhrase takes a normalization result rather than a plain string, so the
                // already normalized text is passed through Normalize again.
                var contained = normalization.ContainsPhrase(normalization.Normalize(normalized, MepTextSourceKind.Text), normalizedAlias);
                return (Concept: entry.Key, Alias: normalizedAlias, Confidence: exact ? 1.0 : contained ? 0.84 : 0.0);
            }))
            .Where(match => match.Confidence > 0)
            .OrderByDescending(match => match.Confidence)
            .ThenByDescending(match => match.Alias.Length)
            .ToArray();
        // Exact matches outrank phrase matches, and among equals the longer alias wins. So "unit
        // price" exactly matches a Rate alias at 1.0, even if the Unit alias "unit" is also found
        // inside it at 0.84.
        return match.Length == 0 ? null : (match[0].Concept, match[0].Confidence);
    }

    private bool RowHasHeaderConcept(UniversalBoqRow row) =>
        row.Cells.Values.Any(cell => BestConcept(cell.Value)?.Confidence >= 0.84);

    private int AliasSpecificity(BoqColumnConcept concept, string value)
    {
        var normalized = normalization.Normalize(value, MepTextSourceKind.Text).Value;
        // Scores by the token count of the longest matching alias of the concept, or 0 when none
        // is contained.
        return Aliases[concept].Where(alias => normalization.ContainsPhrase(normalization.Normalize(normalized, MepTextSourceKind.Text), alias))
            .Select(alias => normalization.Tokenize(alias).Count)
            .DefaultIfEmpty().Max();
    }
}
