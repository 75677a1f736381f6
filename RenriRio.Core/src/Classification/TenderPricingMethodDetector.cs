/*
 * Works out whether bill-of-quantities rows are priced by unit rate, as a lump sum, or a mix of
 * both. DetectItem sorts a single row by a fixed order of checks: lump-sum unit or wording first,
 * then quantity, rate and amount. Summary adds up those per-row verdicts into one scope-level
 * result. DetectHierarchy runs that roll-up over nested groupings (workbook, sheet, section,
 * package), then over each item and finally over every item together. ApplyTo writes a row's own
 * verdict back onto the item.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// For a single-row result exactly one of the three counts is 1. For a roll-up they are the numbers
/// of rows that landed in each bucket.
/// </summary>
public sealed record PricingMethodDetectionResult(
    TenderMode Method,
    double Confidence,
    string Evidence,
    int UnitRateItems,
    int LumpSumItems,
    int UncertainItems);

/// <summary>
/// ScopeKey and ParentKey are labels joined with " / ", so a scope finds its parent by matching its
/// ParentKey to the ScopeKey of the level above.
/// </summary>
public sealed record PricingScopeDetection(
    PricingDetectionLevel Level,
    string ScopeKey,
    string ParentKey,
    PricingMethodDetectionResult Result);

public sealed record PricingMethodHierarchyDetection(
    PricingMethodDetectionResult Tender,
    IReadOnlyList<PricingScopeDetection> Scopes);

/// <summary>
/// Detects tender mode from the actual BOQ structure, not from file extension or one "TOTAL" row.
/// </summary>
public sealed class TenderPricingMethodDetector
{
    private static readonly string[] LumpSumPhrases =
    [
        "lump sum", "lump-sum", "fixed price", "fixed amount", "ls item",
        "مبلغ مقطوع", "اجمالي مقطوع", "إجمالي مقطوع", "سعر اجمالي", "سعر إجمالي", "قيمة اجمالية", "قيمة إجمالية"
    ];

    public PricingMethodDetectionResult Detect(IEnumerable<BoqItem> source)
    {
        // Summary has no reset, so a new one is built for each call.
        var summary = new Summary(this);
        summary.Add(source);

        return summary.Result();
    }

    public PricingMethodHierarchyDetection DetectHierarchy(IEnumerable<BoqItem> source)
    {
        // Materialised once because the items are enumerated by four grouping passes, the per-item
        // loop and the final tender detection.
        var allItems = source.ToArray();
        var scopes = new List<PricingScopeDetection>();
        // Workbook scopes all point to the fixed parent label "Tender", which stands for the
        // tender-wide result returned next to the scopes.
        AddScopes(
            scopes,
            allItems,
            PricingDetectionLevel.Workbook,
            item => Value(item.SourceFile, "Unknown workbook"),
            item => "Tender");
        AddScopes(
            scopes,
            allItems,
            PricingDetectionLevel.Sheet,
            item => Key(
                Value(item.SourceFile, "Unknown workbook"),
                Value(item.SourceSheet, "Unknown sheet")),
            item => Value(item.SourceFile, "Unknown workbook"));
        // A section label falls back to GeneralDescription when Section is blank. Package below
        // falls back from System to Group in the same way.
        AddScopes(
            scopes,
            allItems,
            PricingDetectionLevel.Section,
            item => Key(
                Value(item.SourceFile, "Unknown workbook"),
                Value(item.SourceSheet, "Unknown sheet"),
                Value(item.Section, item.GeneralDescription, "Unassigned section")),
            item => Key(
                Value(item.SourceFile, "Unknown workbook"),
                Value(item.SourceSheet, "Unknown sheet")));
        AddScopes(
            scopes,
            allItems,
            PricingDetectionLevel.Package,
            item => Key(
                Value(item.SourceFile, "Unknown workbook"),
                Value(item.SourceSheet, "Unknown sheet"),
                Value(item.Section, item.GeneralDescription, "Unassigned section"),
                Value(item.System, item.Group, "Unassigned package")),
            item => Key(
                Value(item.SourceFile, "Unknown workbook"),
                Value(item.SourceSheet, "Unknown sheet"),
                Value(item.Section, item.GeneralDescription, "Unassigned section")));

        foreach (var item in allItems)
        {
            // Built the same way as the Package scope key, so each item row hangs under its
            // package scope.
            var parentKey = Key(
                Value(item.SourceFile, "Unknown workbook"),
                Value(item.SourceSheet, "Unknown sheet"),
                Value(item.Section, item.GeneralDescription, "Unassigned section"),
                Value(item.System, item.Group, "Unassigned package"));
            scopes.Add(new PricingScopeDetection(
                PricingDetectionLevel.Item,
                item.Id.ToString("D"),
                parentKey,
                Detect([item])));
        }

        // The tender-level result reads every item directly rather than combining the scope
        // results.
        return new PricingMethodHierarchyDetection(Detect(allItems), scopes);
    }

    public PricingMethodDetectionResult DetectItem(BoqItem item)
    {
        // Normalize pads its output with spaces and turns punctuation into spaces, so "L.S."
        // becomes " l s " and is trimmed to "l s" before the exact comparisons below.
        var unit = NormalText(item.Unit);
        var context = NormalText($"{item.Description} {item.GeneralDescription} {item.Section}");
        var hasLumpSumUnit = unit is "ls" or "l s" or "l/s" or "l.s" or "l.s.";
        // The lookbehind stops a phrase from matching when it directly follows a letter or digit.
        // For example, "ls item" inside "xls item" is not a hit.
        var hasLumpSumWording = LumpSumPhrases.Any(phrase =>
            Regex.IsMatch(context, $@"(?<![a-z0-9]){Regex.Escape(phrase)}"));
        // Lump-sum evidence outranks any numeric columns, so a row with unit "LS" is lump sum even
        // when quantity, rate and amount reconcile.
        if (hasLumpSumUnit || hasLumpSumWording)
        {
            return new PricingMethodDetectionResult(
                TenderMode.LumpSum,
                0.96,
                "Lump Sum unit or explicit fixed-price wording was detected.",
                0,
                1,
                0);
        }

        // Uses strict greater-than, so zero and negative values count as missing.
        var hasQuantity = item.Quantity > 0;
        var hasRate = item.OriginalUnitRate > 0;
        var hasAmount = item.OriginalAmount > 0;

        if (hasQuantity && hasRate && hasAmount)
        {
            var computed = item.Quantity * item.OriginalUnitRate;
            // The tolerance is 1% of the amount but at least 0.05. For amount 1000 it is 10, so 10
            // × 99.5 = 995 still reconciles. For amount 2 it is 0.05.
            var tolerance = Math.Max(0.05m, Math.Abs(item.OriginalAmount) * 0.01m);
            return Math.Abs(computed - item.OriginalAmount) <= tolerance
                ? new PricingMethodDetectionResult(
                    TenderMode.UnitPrice,
                    0.98,
                    "Quantity × Unit Rate reconciles with Amount.",
                    1,
                    0,
                    0)
                : new PricingMethodDetectionResult(
                    TenderMode.UnitPrice,
                    0.78,
                    "Quantity, Unit Rate and Amount columns are populated, but the relationship needs review.",
                    1,
                    0,
                    0);
        }

        // Reached when the amount is missing; a filled unit is then needed before the row counts
        // as unit-priced.
        if (hasQuantity && hasRate && unit.Length > 0)
        {
            return new PricingMethodDetectionResult(
                TenderMode.UnitPrice,
                0.82,
                "Quantity, Unit and Unit Rate are populated.",
                1,
                0,
                0);
        }

        // Quantity exactly 1 with an amount and no rate is treated as a weak lump-sum signal.
        if (item.Quantity == 1m && hasAmount && !hasRate)
        {
            return new PricingMethodDetectionResult(
                TenderMode.LumpSum,
                0.62,
                "Quantity is one with a package amount and no unit rate; contextual review is recommended.",
                0,
                1,
                0);
        }

        return new PricingMethodDetectionResult(
            TenderMode.Uncertain,
            0.25,
            "The row does not contain enough pricing-structure evidence.",
            0,
            0,
            1);
    }

    /// <summary>
    /// Changes the item in place using only that row's own verdict; no scope or tender result is
    /// stored.
    /// </summary>
    public void ApplyTo(BoqItem item)
    {
        var detection = DetectItem(item);
        item.DetectedPricingMethod = detection.Method;
        item.PricingMethodConfidence = detection.Confidence;
        item.PricingMethodEvidence = detection.Evidence;
    }

    private void AddScopes(
        ICollection<PricingScopeDetection> destination,
        IEnumerable<BoqItem> items,
        PricingDetectionLevel level,
        Func<BoqItem, string> keySelector,
        Func<BoqItem, string> parentSelector)
    {
        // Keys are grouped ignoring case, so "Sheet1" and "SHEET1" form one scope. The parent
        // comes from the group's first item.
        foreach (var group in items.GroupBy(keySelector, StringComparer.OrdinalIgnoreCase))
        {
            destination.Add(new PricingScopeDetection(
                level,
                group.Key,
                parentSelector(group.First()),
                Detect(group)));
        }
    }

    private static string Key(params string[] parts) =>
        string.Join(" / ", parts);

    /// <summary>
    /// Blank or whitespace-only values fall through to the next argument. The kept value is
    /// trimmed. The final fallback defaults to the empty string.
    /// </summary>
    private static string Value(string? primary, string? fallback, string finalFallback = "") =>
        string.IsNullOrWhiteSpace(primary)
            ? string.IsNullOrWhiteSpace(fallback) ? finalFallback : fallback.Trim()
            : primary.Trim();

    /// <summary>
    /// The dot and hyphen replacements run after Normalize has already replaced every non-letter,
    /// non-digit character with a space, so here they mostly leave the text unchanged.
    /// </summary>
    private static string NormalText(string value) =>
        TextNormalizer.Normalize(value).Replace(".", " ", StringComparison.Ordinal)
            .Replace("-", " ", StringComparison.Ordinal).Trim();

    /// <summary>
    /// Keeps running totals across Add calls, so several batches can be added before Result is
    /// read.
    /// </summary>
    public sealed class Summary(TenderPricingMethodDetector detector)
    {
        private int unitRate;
        private int lumpSum;
        private int uncertain;
        /// <summary>
        /// Only unit-price and lump-sum rows add to this. Uncertain rows add zero confidence.
        /// </summary>
        private double confidenceSum;

        public void Add(IEnumerable<BoqItem> items)
        {
            foreach (var item in items)
            {
                var result = detector.DetectItem(item);
                switch (result.Method)
                {
                    case TenderMode.UnitPrice:
                        unitRate++;
                        confidenceSum += result.Confidence;
                        break;
                    case TenderMode.LumpSum:
                        lumpSum++;
                        confidenceSum += result.Confidence;
                        break;
                    default:
                        uncertain++;
                        break;
                }
            }
        }

        public PricingMethodDetectionResult Result()
        {
            var total = unitRate + lumpSum + uncertain;
            if (total == 0)
            {
                return new PricingMethodDetectionResult(
                    TenderMode.Uncertain,
                    0,
                    "No parsed BOQ item rows are available yet.",
                    0,
                    0,
                    0);
            }

            // Any mix of unit-rate and lump-sum rows gives Mixed. Uncertain rows only decide the
            // method when no row was classified.
            var method = unitRate > 0 && lumpSum > 0
                ? TenderMode.Mixed
                : unitRate > 0
                    ? TenderMode.UnitPrice
                    : lumpSum > 0
                        ? TenderMode.LumpSum
                        : TenderMode.Uncertain;
            var decidedCount = unitRate + lumpSum;
            // This reduces to confidenceSum / total, so uncertain rows lower the score. Two
            // reconciled rows (0.98 each) plus one uncertain row give 1.96 / 3 ≈ 0.653.
            var confidence = decidedCount == 0
                ? 0
                : Math.Clamp((confidenceSum / decidedCount) * decidedCount / total, 0d, 1d);
            var evidence = method switch
            {
                TenderMode.Mixed =>
                    $"Detected {unitRate:N0} Unit Rate and {lumpSum:N0} Lump Sum item(s); {uncertain:N0} require review.",
                TenderMode.UnitPrice =>
                    $"Detected {unitRate:N0} Unit Rate item(s) from quantity, rate and amount relationships; {uncertain:N0} require review.",
                TenderMode.LumpSum =>
                    $"Detected {lumpSum:N0} Lump Sum item(s) from unit and commercial context; {uncertain:N0} require review.",
                _ => $"Pricing structure is uncertain for {uncertain:N0} item(s).",
            };
            return new PricingMethodDetectionResult(
                method,
                confidence,
                evidence,
                unitRate,
                lumpSum,
                uncertain);
        }
    }
}
