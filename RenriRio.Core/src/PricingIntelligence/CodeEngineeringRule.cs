/*
 * Carries one requirement for a component, tied to its standard edition, target and applicability
 * state, with optional mandatory, place and authority details set through initializers.
 */
namespace RenriRio.Core.PricingIntelligence;

/// <summary>
/// A versioned engineering/code requirement linked to supporting evidence.
/// </summary>
public sealed record CodeEngineeringRule(
    string Id,
    string Version,
    string StandardId,
    string Edition,
    ContextTarget Target,
    string Component,
    Applicability State,
    string Requirement,
    PricingEvidence Evidence)
{
    /// <summary>
    /// Defaults to false unless initialised, and location fields default to empty strings, not
    /// null.
    /// </summary>
    public bool IsMandatory { get; init; }
    public string Country { get; init; } = String.Empty;
    public string Region { get; init; } = String.Empty;
    public string Jurisdiction { get; init; } = String.Empty;
    public string Authority { get; init; } = String.Empty;
}
