namespace RenriRio.Core.Domain;

/// <summary>Price points assigned to material, labour, plant and accessories.</summary>
public readonly record struct EngineeringPriceAllocation(
    decimal Material,
    decimal Labour,
    decimal Plant,
    decimal Accessories,
    bool ReplaceMaterial,
    bool ReplaceLabour,
    bool ReplacePlant,
    bool ReplaceAccessories);

/// <summary>
/// Completed engineering price workflow with the recommended value, an optional engineer override and the applied value.
/// </summary>
public sealed record EngineeringPriceAnalysis
{
    /// <summary>
    /// Collections default to empty rather than null, so callers can enumerate a new analysis
    /// without a null check.
    /// </summary>
    public IReadOnlyList<EngineeringInput> Inputs { get; init; } = [];
    public IReadOnlyList<EngineeringEvidenceStatement> EvidenceStatements { get; init; } = [];
    /// <summary>
    /// Not initialised, so this is null until the workflow sets it.
    /// </summary>
    public EngineeringRecommendation Recommendation { get; init; }
    public EngineeringRecommendation AppliedRecommendation { get; init; }
    public string PreferredRuleId { get; init; }
    /// <summary>
    /// Null means no override was entered; a value of zero is still an override.
    /// </summary>
    public decimal? EngineerOverrideValue { get; init; }
    /// <summary>
    /// Null means no value has been applied yet, which is distinct from a price of zero.
    /// </summary>
    public decimal? FinalAppliedValue { get; init; }
    public string AppliedUnit { get; init; } = "";
    public bool IsLocked { get; init; }
    public bool NeedsRecalculation { get; init; }
    public bool RecommendationIsStale { get; init; }
    public string AppliedFingerprint { get; init; } = "";
    public IReadOnlyList<EngineeringCostComponent> Components { get; init; } = [];
    public IReadOnlyList<EngineeringAnalysisDecision> Decisions { get; init; } = [];
}
