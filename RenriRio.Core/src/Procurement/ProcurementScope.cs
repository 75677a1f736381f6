/*
 * Folds a procurement scope's lines into scope-level flags and summaries, recomputed from Lines on
 * every property read.
 */
namespace RenriRio.Core.Procurement;

using RenriRio.Core.Domain;

public sealed record ProcurementScope(
    string Key,
    string FamilyId,
    string Name,
    string Package,
    MepDiscipline Discipline,
    string SupplyScope,
    string GeneralDescription,
    IReadOnlyList<ProcurementLine> Lines)
{
    public bool RequiresReview => Lines.Any(l => l.ReviewIssues.Length > 0);

    public bool VendorRoutingEligible => Lines.All(l => l.VendorRoutingEligible);
    public bool VendorRecommendationEligible => Lines.All(l => l.VendorRecommendationEligible);
    /// <summary>
    /// The scope takes its lowest line confidence, as ordered by the enum's underlying values.
    /// </summary>
    public RfqClassificationConfidence RfqConfidence => Lines.Min(l => l.RfqConfidence);
    /// <summary>
    /// Keeps the first route for each family and level, then sorts by level; ties keep line order.
    /// </summary>
    public IReadOnlyList<RfqVendorFamilyRoute> VendorRoutes =>
        Lines.SelectMany(l => l.VendorRoutes)
            .DistinctBy(r => (r.FamilyId, r.Level))
            .OrderBy(r => r.Level)
            .ToArray();

    public string RfqClassificationReason =>
        string.Join("; ", Lines.Select(l => l.RfqClassificationReason).Distinct(StringComparer.Ordinal));

    /// <summary>
    /// Sums quantities per unit, so lines of 2 m and 3.5 m give "5.50 m", formatted with the
    /// current culture.
    /// </summary>
    public string QuantitySummary =>
        string.Join("; ", Lines.GroupBy(l => l.Unit)
            .Select(g => $"{g.Sum(l => l.Quantity):N2} {g.Key}"));
}
