namespace RenriRio.Core.Analysis;

/// <summary>
/// Holds explicit, documented commercial assumptions for the market adjustment layer.
/// </summary>
public sealed record TenderCommercialBasis
{
    /// <summary>
    /// Exchange rate to convert the local currency to USD.
    /// </summary>
    public decimal? UsdExchangeRate { get; init; }

    /// <summary>
    /// Tax treatment of the quotation (VAT) and the reclaim basis.
    /// </summary>
    public string TaxTreatment { get; init; } = "";

    /// <summary>Validity of the quotation after which unit prices must be re-confirmed.</summary>
    public string QuotationValidity { get; init; } = "";

    /// <summary>Fuel cost basis.</summary>
    public string FuelBasis { get; init; } = "";

    /// <summary>Unit of the fuel cost basis.</summary>
    public string FuelUnit { get; init; } = "";

    /// <summary>
    /// Freight basis for delivery to site.
    /// </summary>
    public string FreightBasis { get; init; } = "";

    /// <summary>Customs clearance and import duty treatment.</summary>
    public string CustomsBasis { get; init; } = "";

    /// <summary>Escalation / re-quotation policy when validity lapses.</summary>
    public string EscalationBasis { get; init; } = "";
}
