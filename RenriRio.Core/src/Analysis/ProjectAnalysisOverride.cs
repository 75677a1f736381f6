using System;
using System.Collections.Generic;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

/// <summary>
/// Manual engineering scope and rate overrides applied before pricing.
/// </summary>
/// <remarks>
/// The sealed record provides value semantics for stable comparison and serialization.
/// </remarks>
public sealed record ProjectAnalysisOverride
{
    /// <summary>
    /// Gets the manual electrical-scope decisions, keyed by recommendation identifier.
    /// </summary>
    public Dictionary<string, ElectricalScopeDecision> ElectricalResponsibilities { get; init; } = [];

    /// <summary>
    /// Gets the manual mechanical-scope decisions, keyed by recommendation identifier.
    /// </summary>
    public Dictionary<string, MechanicalScopeDecision> MechanicalResponsibilities { get; init; } = [];

    /// <summary>
    /// Gets the user-supplied rate evidence, keyed by recommendation identifier.
    /// </summary>
    public Dictionary<string, AnalysisRateEvidence> RateEvidence { get; init; } = [];

    /// <summary>
    /// Gets the recommendation identifiers the engineer has confirmed should drive the estimate.
    /// </summary>
    public List<string> ConfirmedDrivers { get; init; } = [];

    /// <summary>
    /// Gets reviewer-provided reasons that explain why a zero-cost recommendation is intentional.
    /// </summary>
    public Dictionary<string, string> ZeroCostReasons { get; init; } = [];

    /// <summary>
    /// Reviewer-supplied numeric inputs keyed by stable input key. Values can either replace
    /// pricing drivers (derived model outputs) or drive priced BOQ rows (manual quantities).
    /// </summary>
    public Dictionary<string, ManualNumericInput> NumericInputs { get; init; } = [];

    /// <summary>
    /// Returns the matching manual input only when its stored value still matches <paramref name="value"/>.
    /// </summary>
    public ManualNumericInput? NumericInput(string key, decimal value)
        => NumericInputs.TryGetValue(key, out var input) && input.ModelValue == value ? input : null;

    /// <summary>
    /// Gets the consolidated driver values used by item discovery.
    /// </summary>
    public Dictionary<string, decimal> Drivers { get; init; } = [];

    /// <summary>
    /// Gets the consolidated rate overrides used by item discovery.
    /// </summary>
    public Dictionary<string, decimal> Rates { get; init; } = [];

    /// <summary>
    /// Gets manual BOQ quantity overrides used to cost a confirmed scope without expanding the catalogue.
    /// </summary>
    public Dictionary<string, decimal> Quantities { get; init; } = [];

    /// <summary>
    /// Gets the recommendation identifiers the engineer has included in the priced estimate.
    /// </summary>
    public List<string> IncludedRecommendations { get; init; } = [];

    /// <summary>
    /// Gets the name of the engineer the overrides are attributed to.
    /// </summary>
    public string Engineer { get; init; } = "";

    /// <summary>
    /// Gets the UTC timestamp at which the overrides were saved.
    /// </summary>
    public DateTimeOffset SavedAtUtc { get; init; }
}
