/*
 * Compare checks a pair of BOQ items from coarse to fine attributes and returns at the first
 * difference, so the order of checks decides which state is reported. Only a matching non-empty
 * canonical key lets the items merge automatically; every other outcome goes through Result and
 * blocks merging. Locations separately folds an item's source occurrences into per-location
 * quantity totals.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.Classification;
public static class EngineeringDuplicateEvaluator
{
    public static EngineeringDuplicateAssessment Compare(BoqItem left, BoqItem right)
    {
        // Discipline and work stage are checked before engineering identity, so unresolved items
        // in different disciplines are reported as different variants rather than needing review.
        if (left.Discipline != right.Discipline) return Result(EngineeringDuplicateState.DifferentVariant, "Primary disciplines differ.");
        if (left.WorkStage != right.WorkStage) return Result(EngineeringDuplicateState.DifferentWorkStage, "Work stages differ.");
        if (left.Engineering is not { } a || right.Engineering is not { } b) return Result(EngineeringDuplicateState.EngineerReviewRequired, "Engineering identity has not been resolved.");
        if (a.CommercialScope != b.CommercialScope || a.CommercialStatus != b.CommercialStatus) return Result(EngineeringDuplicateState.DifferentCommercialScope, "Commercial scope or status differs.");
        if (a.Specification != b.Specification || a.Standard != b.Standard) return Result(EngineeringDuplicateState.DifferentSpecification, "Specification or standard differs.");
        // Requiring a non-empty key keeps two items that both lack a canonical key from counting
        // as an exact match.
        if (left.CanonicalKey.Length > 0 && left.CanonicalKey == right.CanonicalKey)
            return new(EngineeringDuplicateState.ExactCanonicalMatch, true, "Strict engineering attributes and commercial scope agree.");
        if (a.Family != b.Family || a.Material != b.Material || a.System != b.System) return Result(EngineeringDuplicateState.DifferentVariant, "Family, material or system differs.");
        // Measures are not compared, so when both sides have measures the pair still falls through
        // to DifferentVariant.
        if (a.Measures.Count == 0 || b.Measures.Count == 0) return Result(EngineeringDuplicateState.PossibleDuplicate, "Related family with incomplete dimensions; review required.");
        return Result(EngineeringDuplicateState.DifferentVariant, "Technical attributes differ; fuzzy similarity is insufficient for pricing equivalence.");
    }

    /// <summary>
    /// An empty Location falls back to SourceSheet and an empty OriginalUnit falls back to the
    /// item's unit; these become Item6 and Item7 of the key. Two occurrences with the same key and
    /// quantities 3 and 4 yield one entry of 7.
    /// </summary>
    public static IReadOnlyList<EngineeringLocationQuantity> Locations(BoqItem item) =>
        item.SourceOccurrences.GroupBy(x => (x.Building, x.Zone, x.Floor, x.Area, x.Package,
                x.Location.Length > 0 ? x.Location : x.SourceSheet,
                x.OriginalUnit.Length > 0 ? x.OriginalUnit : item.Unit))
            .Select(x => new EngineeringLocationQuantity(x.Key.Building, x.Key.Zone, x.Key.Floor, x.Key.Area, x.Key.Package, x.Key.Item6, x.Key.Item7,
                x.Sum(y => y.Quantity), x.ToArray()))
            .ToArray();

    /// <summary>
    /// Always sets MayMergeAutomatically to false.
    /// </summary>
    private static EngineeringDuplicateAssessment Result(EngineeringDuplicateState state, string reason) => new(state, false, reason);
}

public sealed record EngineeringHierarchyLevel(string Kind, string Value);
