namespace RenriRio.Core.Analysis;

/// <summary>Typed quantity row for the electrical wire/duct length boundary.</summary>
public sealed record ElectricalLengthQuantity(
    string ResourceId,
    string GroupId,
    decimal RouteM,
    decimal InstalledQuantity,
    decimal PurchasedQuantity,
    decimal AllocatedInstalled,
    decimal AllocatedPurchased,
    decimal InstalledPerBoq,
    decimal PurchasedPerBoq,
    string InstalledFormula,
    string PurchasedFormula);

/// <summary>Deterministic arithmetic result for one source-scoped electrical route group.</summary>
public sealed record ElectricalLengthResult(
    ElectricalLengthQuantity[] Quantities,
    string[] Reviews)
{
    /// <summary>
    /// An empty review list still reports review required, since reconciled arithmetic does not
    /// stand in for design or project approval; any review entry at all makes the result
    /// incomplete.
    /// </summary>
    public string Status => Reviews.Length == 0
        ? "REVIEW REQUIRED — quantity arithmetic reconciled; design and project approval remain separate"
        : "INCOMPLETE";
}
