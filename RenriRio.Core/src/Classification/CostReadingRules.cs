/*
 * Structure first copies a read cost row and fills every business field, taking missing values
 * from other columns or the document profile. Validate then parses rate, quantity and amount from
 * those values and collects issue messages. It gives each business field a confidence and chooses
 * a status: Rejected, NeedReview, ManuallyCorrected or AutoReady, checked in that order. LineTotal
 * is the quantity × rate product that the amount is checked against.
 */
using System.Globalization;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>
/// Shapes a read cost row into its business fields and decides whether the reading can be imported
/// as it stands, needs the engineer, or is rejected. Keys starting with "__" are reading evidence,
/// not business values.
/// </summary>
public static class CostReadingRules
{
    /// <summary>
    /// These are the fields Structure guarantees and Validate scores; lookups against them ignore
    /// case.
    /// </summary>
    public static readonly IReadOnlyList<string> BusinessFields =
        ["Description", "ProductCode", "Size", "Unit", "Quantity", "Rate", "Amount", "Currency", "Brand", "Manufacturer", "Supplier"];

    /// <summary>Source types that record a bought quantity, so a row without one is incomplete.</summary>
    private static readonly CostSourceType[] QuantityDocuments = [CostSourceType.PaymentOrder, CostSourceType.Invoice, CostSourceType.PurchaseOrder];

    /// <summary>
    /// Copies the row's values and fills each missing business field: the description from the
    /// original or cleaned text, the commercial identity from the document profile, the rest empty.
    /// </summary>
    public static Dictionary<string, string> Structure(CostImportPreviewRow row, CommercialDocumentProfile? profile)
    {
        // The copy ignores case, so a "rate" column and a "Rate" column are the same key.
        var values = new Dictionary<string, string>(row.Values, StringComparer.OrdinalIgnoreCase);
        // An existing Description wins; otherwise the first non-blank candidate, in argument
        // order.
        Fill(values, "Description", Get(values, "OriginalDescription"), Get(values, "CleanDescription"), Get(values, "__OriginalDescription"));
        Fill(values, "ProductCode", Get(values, "Model"));
        Fill(values, "Currency", profile?.Currency);
        // Brand falls back to Manufacturer when the profile has no brand.
        Fill(values, "Brand", profile?.Brand, profile?.Manufacturer);
        Fill(values, "Manufacturer", profile?.Manufacturer);
        Fill(values, "Supplier", profile?.Supplier);
        // After this pass every business field exists and is trimmed; a missing Size becomes "".
        foreach (var field in BusinessFields) values.TryAdd(field, "");
        foreach (var field in BusinessFields) values[field] = values[field].Trim();
        return values;
    }

    /// <summary>
    /// edited names the fields the engineer changed; null means none.
    /// </summary>
    public static CostReadingValidation Validate(IReadOnlyDictionary<string, string> values, CostSourceType type, IReadOnlySet<string>? edited)
    {
        var issues = new List<string>();
        string description = Get(values, "Description"), rateText = Get(values, "Rate"), quantityText = Get(values, "Quantity"), amountText = Get(values, "Amount");
        var rate = CostTechnicalNormalizer.ParseDecimal(rateText);
        var quantity = CostTechnicalNormalizer.ParseDecimal(quantityText);
        var amount = CostTechnicalNormalizer.ParseDecimal(amountText);
        if (description.Length == 0) issues.Add("Description is missing.");
        // A missing rate and an unparseable rate give different messages; zero or negative is an
        // issue too.
        if (rate is null) issues.Add(rateText.Length == 0 ? "Rate is missing." : $"Rate '{rateText}' is not a number.");
        else if (rate <= 0) issues.Add("Rate must be greater than zero.");
        // Quantity may be absent except on payment orders, invoices and purchase orders.
        if (quantityText.Length > 0 && quantity is null) issues.Add($"Quantity '{quantityText}' is not a number.");
        else if (quantity is null && QuantityDocuments.Contains(type)) issues.Add($"Quantity is required for a {type} row.");
        // The match test below allows the larger of 0.01 and one percent of the stated amount.
        // With quantity 10 and rate 12.5 the total is 125: a stated 126 passes (limit 1.26) and
        // 127 fails.
        if (amountText.Length > 0 && amount is null) issues.Add($"Amount '{amountText}' is not a number.");
        // A stated line amount must agree with quantity × rate within one percent.
        if (LineTotal(quantity, rate) is { } total && amount is { } stated && Math.Abs(total - stated) > Math.Max(0.01m, Math.Abs(stated) * 0.01m))
            issues.Add($"Amount {stated.ToString(CultureInfo.InvariantCulture)} does not match quantity × rate {total.ToString(CultureInfo.InvariantCulture)}.");
        // Once the Rate is edited, neither the price-ambiguity evidence nor low reading confidence
        // is reported.
        bool rateEdited = edited?.Contains("Rate") == true;
        if (!rateEdited && Get(values, "__PriceAmbiguity") is { Length: > 0 } ambiguity) issues.Add(ambiguity);
        // A missing or unparseable confidence gives null, which raises no issue here.
        var extraction = CostTechnicalNormalizer.ParseDecimal(Get(values, "__ExtractionConfidence"));
        if (!rateEdited && extraction is < 0.75m) issues.Add($"Reading confidence {extraction.Value:0.##} is below 0.75.");

        // Field confidence is 1 for an edited field and 0 for an empty one. Otherwise it is the
        // reading confidence clamped to 0–1, or 1 when none was given.
        var fields = BusinessFields.ToDictionary(
            field => field,
            field => edited?.Contains(field) == true ? 1m : Get(values, field).Length == 0 ? 0m : Math.Clamp(extraction ?? 1m, 0m, 1m),
            StringComparer.OrdinalIgnoreCase);
        // Rejection needs both description and rate missing; a row missing only one of them is
        // NeedReview.
        var status = description.Length == 0 && rate is null ? CostReadingStatus.Rejected
            : issues.Count > 0 ? CostReadingStatus.NeedReview
            : edited is { Count: > 0 } && edited.Any(field => BusinessFields.Contains(field, StringComparer.OrdinalIgnoreCase)) ? CostReadingStatus.ManuallyCorrected
            : CostReadingStatus.AutoReady;
        return new(status, issues, fields);
    }

    /// <summary>
    /// Null unless both values are present.
    /// </summary>
    public static decimal? LineTotal(decimal? quantity, decimal? rate) => quantity is { } q && rate is { } r ? q * r : null;

    private static string Get(IReadOnlyDictionary<string, string> values, string key) => values.TryGetValue(key, out var value) ? value.Trim() : "";

    private static void Fill(Dictionary<string, string> values, string key, params string?[] candidates)
    {
        // A non-blank current value is never overwritten; if every candidate is blank, the key is
        // left as it was.
        if (Get(values, key).Length > 0) return;
        var value = candidates.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate));
        if (value is not null) values[key] = value;
    }
}
