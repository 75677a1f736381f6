/*
 * Carries pricing from a previous extraction of BOQ items onto a new one, finds the header rows of
 * a workbook sheet, and supplies the text, unit and number helpers that extraction relies on.
 * Pricing restore matches each current item to a previous one by canonical key, then by technical
 * fingerprint, then by a loose description key, and copies the pricing fields across. Header
 * detection tries short windows of consecutive rows, flags each cell against header term lists,
 * scores the resulting column map and keeps the best. Rule matching reads the instance's taxonomy;
 * the other helpers are static.
 */
namespace RenriRio.Core.UseCases;

using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using System.Globalization;
using System.Text.RegularExpressions;
public sealed partial class BoqItemExtractor
{
    public static void RestorePricing(IReadOnlyList<BoqItem> previous, IList<BoqItem> current)
    {
        // Identity runs on every item of both lists before any key is read, so both sides are
        // compared through keys produced by the same step.
        foreach (var item in previous.Concat(current)) CanonicalMepItemEngine.ApplyIdentity(item);
        // When several previous items share a key, the first one in list order becomes the source.
        var byKey = previous.GroupBy(item => item.CanonicalKey).ToDictionary(g => g.Key, g => g.First());
        var byTechnical = previous.GroupBy(item => item.TechnicalFingerprint).ToDictionary(g => g.Key, g => g.First());
        // Loose keys shared by more than one previous item are dropped, so an ambiguous loose
        // match restores nothing.
        var byLoose = previous.GroupBy(item => LooseKey(item.Description, item.Unit, item.Discipline, item.WorkStage)).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single());
        foreach (var item in current)
        {
            // The lookups short-circuit in order, and the discipline check applies only to the
            // source found first. If a canonical-key hit has a different discipline, the item is
            // left as it is, even when its fingerprint would match a same-discipline item.
            if ((byKey.TryGetValue(item.CanonicalKey, out var source) || byTechnical.TryGetValue(item.TechnicalFingerprint, out source) || byLoose.TryGetValue(LooseKey(item.Description, item.Unit, item.Discipline, item.WorkStage), out source))
                && source.Discipline == item.Discipline)
                RestoreExactSourcePricing(source, item);
        }
    }

    /// <summary>
    /// Overwrites every pricing and working field on the item with the source's values, including
    /// empty ones. Quantity, unit and description are not touched. The manual inputs get a new
    /// dictionary, so adding or removing entries on one item doesn't change the other's map.
    /// </summary>
    internal static void RestoreExactSourcePricing(BoqItem source, BoqItem item)
    {
        item.SelectedForRfq = source.SelectedForRfq;
        item.Notes = source.Notes;
        item.EnteredRate = source.EnteredRate;
        item.WorkingDescription = source.WorkingDescription;
        item.WorkingNotes = source.WorkingNotes;
        item.Supplier = source.Supplier;
        item.PoNumber = source.PoNumber;
        item.MaterialSupplyRate = source.MaterialSupplyRate;
        item.Accessories = source.Accessories;
        item.VatRate = source.VatRate;
        item.TransportationRate = source.TransportationRate;
        item.WastageRate = source.WastageRate;
        item.ToolsRate = source.ToolsRate;
        item.CivilWorks = source.CivilWorks;
        item.Excavation = source.Excavation;
        item.Backfilling = source.Backfilling;
        item.InstallationLabour = source.InstallationLabour;
        item.TestingRate = source.TestingRate;
        item.HseQaQcBimRate = source.HseQaQcBimRate;
        item.OverheadsRate = source.OverheadsRate;
        item.PricingSource = source.PricingSource;
        item.PricingConfidence = source.PricingConfidence;
        item.ManualNumericInputs = new Dictionary<string, ManualNumericInput>(source.ManualNumericInputs);
        item.PlantAndEquipment = source.PlantAndEquipment;
        item.StorageHandlingRate = source.StorageHandlingRate;
        item.PlantEquipmentRate = source.PlantEquipmentRate;
        item.RiskContingencyRate = source.RiskContingencyRate;
        item.TargetProfitMarginRate = source.TargetProfitMarginRate;
    }

    /// <summary>
    /// Returns null when no rule qualifies, including when no scopes are passed. Among qualifying
    /// rules, the highest priority wins, and ties go to the longer alias, so the more specific
    /// phrase is chosen.
    /// </summary>
    private TaxonomyRule? MatchRule(MepDiscipline discipline, string text, params string[] scopes)
    {
        var normalized = TextNormalizer.Normalize(text);
        return taxonomy.Where(rule => rule.Enabled && rule.Discipline == discipline && scopes.Any(scope => string.Equals(rule.Scope, scope, StringComparison.OrdinalIgnoreCase)))
            .Where(rule => TextNormalizer.ContainsPhrase(normalized, rule.Alias))
            .Where(rule => rule.RequiredTerms.All(term => TextNormalizer.ContainsPhrase(normalized, term)))
            .Where(rule => rule.ExcludedTerms.All(term => !TextNormalizer.ContainsPhrase(normalized, term)))
            .OrderByDescending(rule => rule.Priority).ThenByDescending(rule => rule.Alias.Length).FirstOrDefault();
    }

    private static HeaderMap? DetectHeader(IEnumerable<WorkbookRow> rows)
    {
        // Sorting by row index makes each window below a run of rows in sheet order.
        var ordered = rows.OrderBy(r => r.RowIndex).ToArray();
        // Classification is cached by raw cell text, so a label repeated across overlapping
        // windows is normalized and matched once per call.
        var flagCache = new Dictionary<string, int>(StringComparer.Ordinal);
        HeaderMap? best = null;
        WorkbookRow[] bestRows = Array.Empty<WorkbookRow>();
        for (int start = 0; start < ordered.Length; start++)
        {
            // Each start row tries windows of one to four rows, since header labels can be split
            // over stacked rows.
            for (int count = 1; count <= 4 && start + count <= ordered.Length; count++)
            {
                var block = ordered.Skip(start).Take(count).ToArray();
                // A larger count only widens the span, so once the rows are more than five indices
                // apart no longer window from this start can qualify.
                if (block[^1].RowIndex - block[0].RowIndex > 5) break;
                // The map takes the last row of the window as its row index, so data rows are read
                // from below the whole header block.
                var header = new HeaderMap(block[^1].RowIndex);
                int footerDescriptionColumn = 0, footerNameColumn = 0;
                foreach (var cell in block.SelectMany(row => row.Cells.Values))
                {
                    if (!flagCache.TryGetValue(cell.Value, out var mapped))
                    {
                        var norm = TextNormalizer.Normalize(cell.Value);
                        var hasLongDescription = MatchesExact(norm, new[] { "long description" });
                        var hasShortDescription = norm.TrimStart().StartsWith("short description", StringComparison.Ordinal);
                        var hasDescription = Matches(norm, DescriptionHeaders.Where(h => h != "بيان الأعمال")) || MatchesExact(norm, new[] { "بيان الأعمال" });
                        var hasUnit = MatchesExact(norm, UnitHeaders);
                        var hasQuantity = Matches(norm, QuantityHeaders);
                        var hasRate = Matches(norm, RateHeaders);
                        var hasAmount = MatchesExact(norm, AmountHeaders) || Matches(norm, AmountHeaders.Where(h => h != "total"));
                        var hasItemNo = MatchesExact(norm, ItemNumberHeaders) || MatchesExact(norm, new[] { "ref", "reference" }) || Matches(norm, ItemNumberHeaders.Where(h => h != "item"));
                        var hasStage = Matches(norm, WorkStageHeaders);
                        var hasItemName = MatchesExact(norm, ItemNameHeaders);
                        // Each role gets its own bit, so one cell can fill several roles at once.
                        mapped = (hasDescription ? 1 : 0) | (hasUnit ? 2 : 0) | (hasQuantity ? 4 : 0) | (hasRate ? 8 : 0)
                            | (hasAmount ? 16 : 0) | (hasItemNo ? 32 : 0) | (hasStage ? 64 : 0) | (hasItemName ? 128 : 0)
                            | (hasLongDescription ? 256 : 0) | (hasShortDescription ? 512 : 0);
                        flagCache.Add(cell.Value, mapped);
                    }
                    // A later cell with the same role overwrites the column chosen earlier, while
                    // every unit-flagged column is also kept in the list.
                    if ((mapped & 1) != 0) header.DescriptionColumn = cell.ColumnIndex; if ((mapped & 2) != 0) { header.UnitColumn = cell.ColumnIndex; header.UnitColumns.Add(cell.ColumnIndex); } if ((mapped & 4) != 0) header.QuantityColumn = cell.ColumnIndex;
                    if ((mapped & 8) != 0) header.RateColumn = cell.ColumnIndex; if ((mapped & 16) != 0) header.AmountColumn = cell.ColumnIndex; if ((mapped & 32) != 0) header.ItemNumberColumn = cell.ColumnIndex;
                    if ((mapped & 64) != 0) header.WorkStageColumn = cell.ColumnIndex; if ((mapped & 128) != 0) header.ItemNameColumn = cell.ColumnIndex;
                    // Here 0 means not yet seen, a column number means seen in one column only,
                    // and -1 means seen in two different columns.
                    if ((mapped & 256) != 0) footerDescriptionColumn = footerDescriptionColumn == 0 || footerDescriptionColumn == cell.ColumnIndex ? cell.ColumnIndex : -1;
                    if ((mapped & 512) != 0) footerNameColumn = footerNameColumn == 0 || footerNameColumn == cell.ColumnIndex ? cell.ColumnIndex : -1;
                }
                // Long and short description labels, each in a single distinct column, win over
                // the generic mapping: the long text becomes the description, the short one
                // becomes the name, and the map is marked description-first.
                if (footerDescriptionColumn > 0 && footerNameColumn > 0 && footerDescriptionColumn != footerNameColumn) { header.DescriptionColumn = footerDescriptionColumn; header.ItemNameColumn = footerNameColumn; header.DescriptionFirst = true; }
                // Fallback for sheets whose description label fails the term lists but sits right
                // before adjacent unit and quantity columns. For example, unit 4 and quantity 5
                // give description 3; then an item-number label in column 2 and a rate label in
                // column 6 fill those when amount is column 7.
                if (header.DescriptionColumn == 0 && header.UnitColumn > 1 && header.QuantityColumn == header.UnitColumn + 1 && block.SelectMany(r => r.Cells.Values).Any(c => c.ColumnIndex == header.UnitColumn - 1 && MatchesExact(TextNormalizer.Normalize(c.Value), new[] { "البند" })))
                {
                    header.DescriptionColumn = header.UnitColumn - 1;
                    if (header.ItemNumberColumn == 0 && header.DescriptionColumn > 1 && block.SelectMany(r => r.Cells.Values).Any(c => c.ColumnIndex == header.DescriptionColumn - 1 && MatchesExact(TextNormalizer.Normalize(c.Value), new[] { "رقم", "رقم البند" }))) header.ItemNumberColumn = header.DescriptionColumn - 1;
                    if (header.RateColumn == 0 && header.AmountColumn == header.QuantityColumn + 2 && block.SelectMany(r => r.Cells.Values).Any(c => c.ColumnIndex == header.QuantityColumn + 1 && MatchesExact(TextNormalizer.Normalize(c.Value), new[] { "الفئة" }))) header.RateColumn = header.QuantityColumn + 1;
                }
                // A "sty" label is taken as quantity only if it sits in one column and the data
                // below bears it out.
                if (header.QuantityColumn == 0)
                {
                    var sty = block.SelectMany(r => r.Cells.Values).Where(cell => MatchesExact(TextNormalizer.Normalize(cell.Value), new[] { "sty" })).Select(cell => cell.ColumnIndex).Distinct().ToArray();
                    if (sty.Length == 1 && IsCorroboratedStyQuantity(ordered, header, sty[0])) header.QuantityColumn = sty[0];
                }
                // Purely positional fallback: with unit, quantity, rate and amount in four
                // consecutive columns, the column before unit is the description. If an item
                // number is present, it must sit two columns left of unit (item 1, unit 3,
                // description 2).
                if (header.DescriptionColumn == 0 && header.UnitColumn > 1 && header.QuantityColumn == header.UnitColumn + 1 && header.RateColumn == header.UnitColumn + 2 && header.AmountColumn == header.UnitColumn + 3)
                { if (header.ItemNumberColumn == 0 || header.UnitColumn == header.ItemNumberColumn + 2) header.DescriptionColumn = header.UnitColumn - 1; }
                if (header.DescriptionColumn == 0 && header.ItemNameColumn > 0) header.DescriptionColumn = header.ItemNameColumn;
                // The name is cleared when it equals the description, so one column is not read
                // for both roles.
                if (header.DescriptionColumn == header.ItemNameColumn) header.ItemNameColumn = 0;
                // Description weighs 8, unit and quantity 4 each, rate and amount 2 each, item
                // number 1, for a maximum of 21.
                header.Score = (header.DescriptionColumn > 0 ? 8 : 0) + (header.UnitColumn > 0 ? 4 : 0) + (header.QuantityColumn > 0 ? 4 : 0)
                    + (header.RateColumn > 0 ? 2 : 0) + (header.AmountColumn > 0 ? 2 : 0) + (header.ItemNumberColumn > 0 ? 1 : 0);
                // Only maps with a description compete, and a strictly greater score is required,
                // so on ties the earliest window wins.
                if (header.DescriptionColumn > 0 && (best == null || header.Score > best.Score)) { best = header; bestRows = block; }
            }
        }
        // The threshold of 10 needs a description plus at least two more points. Description with
        // unit scores 12 and passes; description with only an item number scores 9 and fails.
        if (best == null || best.Score < 10) return null;
        ResolveQuantityColumn(best, bestRows, ordered);
        return best;
    }

    private static bool Matches(string value, IEnumerable<string> terms)
        => terms.Any(term => TextNormalizer.ContainsPhrase(value, term));

    /// <summary>
    /// The value is only trimmed, so callers pass it already normalized, while each term is
    /// normalized here.
    /// </summary>
    private static bool MatchesExact(string value, IEnumerable<string> terms)
    {
        var compact = value.Trim();
        return terms.Any(term => string.Equals(compact, TextNormalizer.Normalize(term).Trim(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Accepts the column only when description, unit, this column, rate and amount line up
    /// consecutively, and at least one of the next 40 rows below the header has a description, a
    /// recognized unit and a parseable quantity.
    /// </summary>
    private static bool IsCorroboratedStyQuantity(IReadOnlyList<WorkbookRow> rows, HeaderMap map, int column)
    {
        if (map.DescriptionColumn <= 0 || map.UnitColumn <= 0 || column != map.UnitColumn + 1 || map.RateColumn != column + 1 || map.AmountColumn != column + 2) return false;
        return rows.Where(row => row.RowIndex > map.RowIndex).Take(40).Any(row =>
            Clean(row.ValueAt(map.DescriptionColumn)).Length > 0 && NormalizeUnit(row.ValueAt(map.UnitColumn)).Length > 0 && TryParseQuantity(row.ValueAt(column), out _));
    }

    private static bool HasResolvedQuantity(WorkbookRow row, HeaderMap header) => header.QuantityColumn > 0 && TryParseQuantity(row.ValueAt(header.QuantityColumn), out _);
    private static bool ExplicitStructuralDescription(string description) => Regex.IsMatch(description, @"^(?:general\s+(?:description|notes?|requirements?|scope)|section\s*[:：]|subsection\s*[:：]|ملاحظات عامة|وصف عام|متطلبات عامة)\b", RegexOptions.IgnoreCase);

    private static string Clean(string value) => Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();

    /// <summary>
    /// The 100 ms timeout makes a slow match throw rather than hang. Descriptions starting with
    /// "for" plus a space or colon keep the name-first order.
    /// </summary>
    private static bool UsesLongDescriptionFirst(WorkbookRow row, HeaderMap map)
        => map.DescriptionFirst && !Regex.IsMatch(row.ValueAt(map.DescriptionColumn), @"^\s*for(?:\s|:)", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100)) && !ItemDisciplineFirewall.IsConfirmedNonMepSubject(row.ValueAt(map.ItemNameColumn));

    /// <summary>
    /// Merges the name column into the description with an em dash, ordered by descriptionFirst.
    /// For example, the description "Gate valve DN50" with the name "valve" is returned unchanged
    /// in description-first mode, because it already contains the name ignoring case.
    /// </summary>
    private static string SourceDescription(WorkbookRow row, HeaderMap map, string description, bool descriptionFirst)
    {
        var supplementalName = map.ItemNameColumn > 0 ? row.ValueAt(map.ItemNameColumn).Trim() : "";
        if (descriptionFirst && supplementalName.Length > 0 && !string.IsNullOrWhiteSpace(description))
            return description.Trim().Contains(supplementalName, StringComparison.OrdinalIgnoreCase) ? description : description + " — " + supplementalName;
        if (supplementalName.Length > 0 && !description.Trim().StartsWith(supplementalName, StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(description) ? supplementalName : supplementalName + " — " + description;
        return description;
    }

    private static bool IsTotal(string value)
    {
        var text = TextNormalizer.Normalize(value).Trim();
        // Padding with spaces lets the phrase match at either edge of the text. A cooling-load
        // line is never treated as a total.
        if (TextNormalizer.ContainsPhrase(" " + text + " ", "cooling load")) return false;
        return Regex.IsMatch(text, @"^(grand total|sub total|subtotal|total|carried|brought forward|اجمالي|الاجمالي|المجموع)\b");
    }

    private static bool IsGeneralDescription(string value)
    {
        var normalized = TextNormalizer.Normalize(value);
        // The length test uses the raw value, so any text of 100 or more characters counts as
        // general whatever its words.
        return value.Length >= 100 || new[] { "supply and install", "complete with", "pressure", "pn", "sdr", "class", "schedule", "diameter", "material", "توريد وتركيب", "شامل" }.Any(term => TextNormalizer.ContainsPhrase(normalized, term));
    }

    private static string InferUnit(WorkbookRow row, HeaderMap header, string description)
    {
        // The first cell in the row, in any column, whose text normalizes to a known unit wins.
        // The description is searched only when no cell does.
        foreach (var cell in row.Cells.Values)
        {
            var unit = NormalizeUnit(cell.Value);
            if (unit.Length > 0) return unit;
        }
        var match = Regex.Match(description, @"\b(L\.?S\.?|No\.?|Set|m(?:²|2|³|3)?|kg|litre|liter|lot)(?!\w)", RegexOptions.IgnoreCase);
        return match.Success ? NormalizeUnit(match.Value) : string.Empty;
    }

    private static string NormalizeUnit(string value)
    {
        var measurement = EngineeringUnitNormalizer.Normalize(value);
        if (measurement.IsKnown) return measurement.Symbol;
        // Spaces are removed and edge dots trimmed before the list lookup, so "Sq M" becomes
        // "sqm", then "m2", and finally "m²".
        var unit = Clean(value).ToLowerInvariant().Replace(" ", string.Empty, StringComparison.Ordinal).Trim('.');
        unit = unit.Replace("sqm", "m2", StringComparison.Ordinal).Replace("cum", "m3", StringComparison.Ordinal);
        if (!KnownUnits.Contains(unit)) return string.Empty;
        return unit switch { "ls" or "l.s" or "l.s." => "L.S.", "m2" => "m²", "m3" => "m³", _ => unit };
    }

    private static decimal ParseDecimal(string value)
    {
        var text = (TextNormalizer.WesternizeDigits(value ?? string.Empty)).Trim();
        text = text.Replace(" ", string.Empty, StringComparison.Ordinal);
        // A single comma with no dot is read as a thousands separator when exactly three digits
        // follow it ("1,250" gives 1250), and as a decimal point otherwise ("12,5" gives 12.5). In
        // every other case commas are dropped ("1,234.5" gives 1234.5).
        if (text.Count(character => character == ',') == 1 && !text.Contains('.'))
            text = text.Length - text.LastIndexOf(',') - 1 == 3 ? text.Replace(",", string.Empty, StringComparison.Ordinal) : text.Replace(',', '.');
        else text = text.Replace(",", string.Empty, StringComparison.Ordinal);
        // Text that won't parse yields 0 rather than an error, so callers can't tell a blank from
        // a real zero.
        return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0m;
    }
}
