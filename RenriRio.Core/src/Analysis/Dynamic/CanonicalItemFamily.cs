using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// Single item->family resolution. Electrical and Mechanical lines resolve to a
/// catalog family from the normalized description, context evidence and unit,
/// with engineer overrides taking highest priority and one explanation.
/// Trade-only lines without engineer confirmation stay one manual-priceable
/// Unclassified Items row. Identical input yields identical family and
/// explanation.
/// </summary>
public static class CanonicalItemFamily
{
    /// <summary>
    /// One shared fallback family per trade. Any trade other than Electrical gets the mechanical
    /// id.
    /// </summary>
    internal static DynamicFamilyDefinition Unclassified(MepDiscipline trade)
        => new()
        {
            Id = trade == MepDiscipline.Electrical ? "E-UNCLASSIFIED" : "M-UNCLASSIFIED",
            Discipline = trade.ToString(),
            Division = trade.ToString(),
            Family = "Unclassified Items",
            Name = new("Unclassified Items", "بنود غير مصنفة")
        };

    /// <summary>
    /// Resolves an item to one family and explanation. Each later step may override the earlier
    /// result: suggested family, missing unit, engineer override, trade-only fallback.
    /// </summary>
    public static (DynamicFamilyDefinition Family, FamilyResolution Resolution) Resolve(
        BoqItem item, DynamicFamilyCatalog? catalog = null, MepDiscipline? discipline = null, IEnumerable<EngineerContextOverride>? overrides = null)
    {
        catalog ??= DynamicFamilyCatalog.Default;
        var normalizer = new DynamicLanguageNormalizer();
        var trade = discipline ?? item.Discipline;
        var description = normalizer.Normalize(item.Description);
        var unit = DynamicLanguageNormalizer.Unit(item.Unit);
        // Context evidence from the item's general description, specification,
        // group, section and system.
        var context = normalizer.Normalize(string.Join(" ", item.GeneralDescription, item.Specification, item.Group, item.Section, item.System));
        var resolution = catalog.Explain(description, context, trade, unit);
        // Uses the catalog's direct match first; the explanation is computed separately and may
        // suggest a different family.
        var family = catalog.Resolve(description, trade, unit, context, "");
        // Generic or conflicting evidence: prefer the suggested family when the
        // catalog knows it.
        if (resolution.State is FamilyResolutionState.GenericWrapRequired or FamilyResolutionState.ConflictingEvidence)
        {
            // An unknown suggested id keeps the direct match.
            var candidate = catalog.ById(resolution.SuggestedFamily);
            if (candidate is not null) family = candidate;
        }
        // A missing unit keeps the resolved family but downgrades the state, unless an engineer
        // override below replaces it.
        if (string.IsNullOrWhiteSpace(item.Unit))
            resolution = resolution with
            {
                State = FamilyResolutionState.InsufficientEvidence,
                Explanation = "Primary family retained; measurement unit is missing. Confirm the unit before applying a new analysis."
            };
        // The last override with an engineer wins; explicit overrides replace the item's saved
        // ones entirely.
        var patch = (overrides ?? item.PricingContextOverrides).LastOrDefault(o => o.Field == "Family" && o.Engineer.Length > 0);
        if (patch is not null && catalog.ById(patch.Value) is { } manual && manual.Discipline == trade.ToString())
        {
            family = manual;
            // Confirmation requires the override to match the item's current source fingerprint,
            // so any edit to the evidence makes it stale while keeping the saved family.
            var confirmed = patch.SourceFingerprint == FamilyResolution.SourceFingerprint(item) && patch.AtUtc != default && patch.Reason.Length > 0;
            resolution = resolution with
            {
                State = confirmed ? FamilyResolutionState.EngineerConfirmed : FamilyResolutionState.StaleOverride,
                SuggestedFamily = manual.Id,
                Explanation = confirmed
                    ? "Family confirmed by " + patch.Engineer
                    : "Saved family retained; source evidence must be reconfirmed before new price application."
            };
        }
        else if (patch is not null)
        {
            // An override naming an unknown family or one from another discipline is ignored and
            // only flags the resolution.
            resolution = resolution with { State = FamilyResolutionState.InsufficientEvidence, Explanation = "Manual family requires a known family in the approved discipline: " + patch.Value };
        }
        // Trade-only items without engineer confirmation go to the one
        // Unclassified Items row, where manual pricing remains available.
        if (item.IsTradeOnlyItem && resolution.State != FamilyResolutionState.EngineerConfirmed)
            return (Unclassified(trade), new(FamilyResolutionState.InsufficientEvidence,
                "", [], [],
                "Product family needs engineer review. Manual pricing and export are available."));
        // Trade-only items reaching this point are always engineer-confirmed.
        return (family, resolution);
    }
}
