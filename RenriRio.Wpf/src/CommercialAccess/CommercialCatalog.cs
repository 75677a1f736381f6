/*
 * Immutable pricing and allowance data for preview, Pro and top-up offers, amounts in minor
 * currency units, with a zeroed Unavailable preset and display formatting.
 */
using System.Globalization;

namespace RenriRio.Wpf.CommercialAccess;

public sealed record CommercialCatalog(
    long PreviewChargeTodayMinor,
    string Currency,
    bool PreviewAutomaticCharge,
    int PreviewCompleteRuns,
    int PreviewFullPackageExports,
    long ProReferenceAmountMinor,
    long ProLaunchAmountMinor,
    string ProBillingInterval,
    bool ProLaunchingOffer,
    long TopUpAmountMinor,
    int TopUpAdditionalRuns,
    bool TopUpRecurring)
{
    public static CommercialCatalog Unavailable { get; } = new(
        PreviewChargeTodayMinor: 0,
        Currency: string.Empty,
        PreviewAutomaticCharge: false,
        PreviewCompleteRuns: 0,
        PreviewFullPackageExports: 0,
        ProReferenceAmountMinor: 0,
        ProLaunchAmountMinor: 0,
        ProBillingInterval: string.Empty,
        ProLaunchingOffer: false,
        TopUpAmountMinor: 0,
        TopUpAdditionalRuns: 0,
        TopUpRecurring: false)
    {
        PreviewAvailable = false
    };

    /// <summary>
    /// True unless an object initializer clears it, as Unavailable does.
    /// </summary>
    public bool PreviewAvailable { get; init; } = true;

    public string FormatAmount(long amountMinor)
    {
        // A currency code of any length other than three yields empty text.
        if (Currency.Length != 3)
        {
            return string.Empty;
        }

        // Two minor digits assumed: 12345 gives $123.45 for USD or EUR 123.45 for EUR, with
        // invariant dot decimals.
        var amount = amountMinor / 100m;
        return Currency == "USD"
            ? $"${amount.ToString("0.00", CultureInfo.InvariantCulture)}"
            : $"{Currency} {amount.ToString("0.00", CultureInfo.InvariantCulture)}";
    }
}
