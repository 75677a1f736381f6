/*
 * Holds one suggested scope add-on and the engineer's optional decision on it, and counts a list
 * of add-ons into a summary. The resolver properties prefer a value from Decision and fall back to
 * the suggested field when there is no decision or the decision leaves it empty. Those resolvers
 * are marked JsonIgnore, so they are not written out and are recomputed from the stored fields.
 * ScopeAddOnSummary.From counts add-ons by their resolved Status, not by SuggestedStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

public sealed record ScopeAddOn
{
    // --- Identity ---
    public string Id { get; init; } = "";

    public Guid ParentCanonicalItemId { get; init; }

    public string ScopeKey { get; init; } = "";

    // --- Display ---
    /// <summary>Suggested description. Engineer can override with Decision.Description.</summary>
    public string Name { get; init; } = "";

    public ScopeAddOnCategory Category { get; init; }
    /// <summary>
    /// Status returns this value whenever Decision is null, so an add-on with no decision counts as
    /// Review.
    /// </summary>
    public ScopeAddOnStatus SuggestedStatus { get; init; } = ScopeAddOnStatus.Review;
    public EngineeringConfidenceLevel Confidence { get; init; }
    public CommercialScope CommercialScope { get; init; }
    public WorkStage WorkStage { get; init; }

    // --- Quantity Engine Fields ---
    public ScopeQuantityBasis Basis { get; init; } = ScopeQuantityBasis.ProjectSpecific;
    public CalculationDriver QuantityDriver { get; init; } = CalculationDriver.ManualEngineerInput;
    public decimal? RecommendedQuantity { get; init; }
    public string Unit { get; init; } = "";

    // --- Simulation Safeguards ---
    public bool IncludedInBoq { get; init; }
    public bool IncludedInSpecification { get; init; }
    public bool IsScopeGap { get; init; }
    public bool IsManual { get; init; }

    public bool EvidenceIsStale { get; init; }

    // --- Explanation ---
    public string Reason { get; init; } = "";
    public string PricingBlockReason { get; init; } = "";

    // --- Explainability & Proof ---
    public IReadOnlyList<ScopeEvidence> Evidence { get; init; } = Array.Empty<ScopeEvidence>();

    public IReadOnlyList<Guid> CoveredByItems { get; init; } = Array.Empty<Guid>();

    public IReadOnlyList<Guid> PossibleCoverageItems { get; init; } = Array.Empty<Guid>();

    // --- Durable Engineer Decisions ---
    public ScopeEngineerDecision? Decision { get; init; }

    public IReadOnlyList<ScopeEngineerDecision> DecisionHistory { get; init; } =
        Array.Empty<ScopeEngineerDecision>();

    // --- Convenience Resolvers ---
    [JsonIgnore]
    public ScopeAddOnStatus Status => Decision?.Status ?? SuggestedStatus;

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // A null or empty Description falls back to Name. For example, a Description of ""
            // shows Name instead of a blank label.
            var altDescription = Decision?.Description;
            return !string.IsNullOrEmpty(altDescription) ? altDescription : Name;
        }
    }

    /// <summary>
    /// Only a null quantity falls back to RecommendedQuantity. A decided quantity of 0 overrides
    /// the recommendation, and the result is null only when both values are null.
    /// </summary>
    [JsonIgnore]
    public decimal? FinalQuantity => Decision?.Quantity ?? RecommendedQuantity;

    [JsonIgnore]
    public string FinalUnit
    {
        get
        {
            // This uses the same empty-string fallback as DisplayName, so a decided Unit of ""
            // gives Unit.
            var altUnit = Decision?.Unit;
            return !string.IsNullOrEmpty(altUnit) ? altUnit : Unit;
        }
    }

    /// <summary>
    /// Both conditions must hold. Decision.Accepted = true with a resolved status of Review gives
    /// false, and no decision at all also gives false.
    /// </summary>
    [JsonIgnore]
    public bool Accepted =>
        (Decision?.Accepted ?? false) &&
        (Status is ScopeAddOnStatus.Included or ScopeAddOnStatus.Recommended);
}

public sealed record ScopeAddOnSummary(
    int Total,
    int Included,
    int Recommended,
    int Review,
    int Covered,
    int Exclusions,
    int Accepted)
{
    public static ScopeAddOnSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Total 0 gives "—" and Total 3 gives "+3".
    /// </summary>
    [JsonIgnore]
    public string Chip => Total == 0 ? "—" : $"+{Total}";

    public static ScopeAddOnSummary From(IReadOnlyList<ScopeAddOn> all)
    {
        // Rejected add-ons are dropped before every count, including Total. For example, 5 add-ons
        // with 1 rejected give Total 4. Statuses not counted below still add to Total, and
        // Accepted overlaps Included and Recommended, so the columns need not sum to Total.
        var facts = all.Where(item => item.Status != ScopeAddOnStatus.Rejected).ToArray();
        int recommendedCount = facts.Count(item => item.Status == ScopeAddOnStatus.Recommended);
        int reviewCount = facts.Count(item => item.Status == ScopeAddOnStatus.Review);

        return new ScopeAddOnSummary(
            Total: facts.Length,
            Included: facts.Count(item => item.Status == ScopeAddOnStatus.Included),
            Recommended: recommendedCount,
            Review: reviewCount,
            Covered: facts.Count(item => item.Status == ScopeAddOnStatus.CoveredElsewhere),
            Exclusions: facts.Count(item => item.Status is ScopeAddOnStatus.ExcludedByArchitect or ScopeAddOnStatus.ExcludedByScope),
            Accepted: facts.Count(item => item.Accepted));
    }
}
