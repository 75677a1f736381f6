namespace RenriRio.Core.Domain;

/// <summary>
/// Stable commercial-family identity used for safe multi-parent catalog reuse.
/// This model intentionally contains no factor, variable, supplier, price-list,
/// row-id, or position-specific data.
/// </summary>
public sealed record CostCommercialIdentity
{
    /// <summary>
    /// String members default to empty rather than null, so an unset value reads as empty text
    /// unless an initializer assigns null.
    /// </summary>
    public string ProductFamily { get; init; } = string.Empty;
    public string SubFamily { get; init; } = string.Empty;
    public CostItemRole ItemRole { get; init; }
    public string ParentProductFamily { get; init; } = string.Empty;
    public CostRelationshipType RelationshipType { get; init; }
    public string AccessoryFor { get; init; } = string.Empty;
    public string CompatibilityFamily { get; init; } = string.Empty;
    public string SpecificType { get; init; } = string.Empty;
    public string CanonicalEnglishDescription { get; init; } = string.Empty;
    public string MainSize { get; init; } = string.Empty;
    public string BranchSize { get; init; } = string.Empty;
    public string ConnectionSize { get; init; } = string.Empty;
    public string Pn { get; init; } = string.Empty;
    public string Sdr { get; init; } = string.Empty;
    public string TechnicalClass { get; init; } = string.Empty;
    public string Schedule { get; init; } = string.Empty;
    public string Current { get; init; } = string.Empty;
    public string BreakingCapacity { get; init; } = string.Empty;
    public string IpRating { get; init; } = string.Empty;
    /// <summary>
    /// With no VAT status given, it stays NotStated, and VatPercentage stays null unless
    /// assigned.
    /// </summary>
    public CostVatStatus VatStatus { get; init; } = CostVatStatus.NotStated;
    public decimal? VatPercentage { get; init; }
    /// <summary>
    /// Confidence defaults to zero when not set.
    /// </summary>
    public decimal Confidence { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two identities holding equal issues in
    /// separate list instances are not equal.
    /// </summary>
    public IReadOnlyList<string> ReviewIssues { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Positional record, so its properties are init-only and two summaries with equal fields are
/// equal.
/// </summary>
public sealed record CostPriceListSummary(
    string Id,
    string Supplier,
    string Brand,
    int? Year,
    string Name,
    string Revision,
    long ActiveRecords,
    CostVatStatus VatStatus,
    decimal? VatPercentage);
