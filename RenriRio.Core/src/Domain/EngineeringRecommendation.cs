namespace RenriRio.Core.Domain;

/// <summary>
/// A per-item engineering recommendation backed by named inputs, formula and evidence.
/// </summary>
public sealed record EngineeringRecommendation
{
    /// <summary>
    /// A new identifier is generated for each instance unless one is supplied at initialisation.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Null means no quantity was recommended, which is distinct from a recommended quantity of
    /// zero.
    /// </summary>
    public decimal? RecommendedQuantity { get; init; }
    public string RecommendedUnit { get; init; } = "";
    public string RuleId { get; init; } = "";
    public string RuleName { get; init; } = "";
    public PricingBasis CalculationBasis { get; init; }
    public CalculationDriver CalculationDriver { get; init; }
    /// <summary>
    /// Collections default to empty arrays rather than null, so readers can enumerate them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<EngineeringInput> Inputs { get; init; } = Array.Empty<EngineeringInput>();
    public string Formula { get; init; } = "";
    public IReadOnlyList<EngineeringEvidenceReference> EvidenceSources { get; init; } = Array.Empty<EngineeringEvidenceReference>();
    public IReadOnlyList<string> Assumptions { get; init; } = Array.Empty<string>();
    public EngineeringConfidenceLevel ConfidenceLevel { get; init; }
    public string EngineeringComment { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a recommendation built without setting this flag still asks for
    /// engineer review.
    /// </summary>
    public bool RequiresEngineerReview { get; init; } = true;
    public IReadOnlyList<string> MissingEvidence { get; init; } = Array.Empty<string>();
    public IReadOnlyList<EngineeringRuleCandidate> AlternativeBases { get; init; } = Array.Empty<EngineeringRuleCandidate>();
    public string InputFingerprint { get; init; } = "";
    public string EngineVersion { get; init; } = "";
    /// <summary>
    /// Stamped with the current UTC time when the record is created, unless a value is supplied at
    /// initialisation.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>A required numeric evidence item and its accepted measurement boundaries.</summary>
public sealed record EngineeringRequiredInput(
    string Key,
    string Unit,
    decimal Minimum = 0m,
    bool IntegerOnly = false);

/// <summary>Consolidated drawing and project evidence available to the rule engine.</summary>
public sealed record EngineeringRuleContext(
    BoqItem Item,
    PricingBasisAssessment PricingBasis,
    IReadOnlyList<EngineeringInput> Inputs,
    EngineeringGeometryProfile Geometry,
    string ProjectType = "")
{
    /// <summary>Returns the last input for a key, ignoring case.</summary>
    public EngineeringInput? Input(string key)
        => Inputs.LastOrDefault(input => input.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
}
