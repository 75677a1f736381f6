namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>
/// What a family models, assessed against a specific project,
/// and which aspects remain unanswered.
/// </summary>
public sealed record FamilyEngineeringAssessment(
    string FamilyId,
    string Version,
    string Discipline,
    string System,
    IReadOnlyList<FamilyAssessmentDimension> Dimensions,
    IReadOnlyList<string> UnresolvedInputs,
    IReadOnlyList<string> References,
    EngineeringReadinessState State);

/// <summary>A single priced component and why it is or is not complete.</summary>
public sealed record ComponentCompleteness(
    string Id,
    string Unit,
    string QuantityBasis,
    decimal? Quantity,
    decimal? Rate,
    bool Applicable,
    bool Quantified,
    bool PriceSupported,
    string Evidence);

/// <summary>
/// A named engineer's review of a completeness aspect.
/// </summary>
public sealed record EngineeringCompletenessReview(
    string Aspect,
    string Source,
    string Engineer,
    string Reason,
    DateTimeOffset AtUtc,
    string Fingerprint);
