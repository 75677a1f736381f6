/*
 * Carries pricing decisions as immutable records. ResolvedPricingDecision keeps the engine's
 * proposed value beside the value in effect, with its evidence and an override flag; its
 * hand-written constructor and Deconstruct give it positional use while its properties stay
 * init-settable. ResponsibilityDecision turns an applicability state into a costing gate and a
 * proposal label.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.PricingIntelligence;

/// <summary>Resolved contract decision with source evidence and override state.</summary>
public sealed record ResolvedPricingDecision
{
    /// <summary>
    /// ManualOverride defaults to false, so callers passing only four arguments record an
    /// engine-sourced decision.
    /// </summary>
    public ResolvedPricingDecision(
        string Field,
        string EngineValue,
        string Value,
        PricingEvidence Evidence,
        bool ManualOverride = false)
    {
        this.Field = Field;
        this.EngineValue = EngineValue;
        this.Value = Value;
        this.Evidence = Evidence;
        this.ManualOverride = ManualOverride;
    }

    public string Field { get; init; }

    /// <summary>
    /// EngineValue keeps the engine's result so it stays visible next to Value when the two differ.
    /// </summary>
    public string EngineValue { get; init; }

    public string Value { get; init; }

    public PricingEvidence Evidence { get; init; }

    public bool ManualOverride { get; init; }

    /// <summary>
    /// The out order matches the constructor's parameters, so a five-variable deconstruction reads
    /// fields back in the order they were supplied.
    /// </summary>
    public void Deconstruct(
        out string Field,
        out string EngineValue,
        out string Value,
        out PricingEvidence Evidence,
        out bool ManualOverride)
    {
        Field = this.Field;
        EngineValue = this.EngineValue;
        Value = this.Value;
        Evidence = this.Evidence;
        ManualOverride = this.ManualOverride;
    }
}

/// <summary>Responsibility result for one service and one MEP package.</summary>
public sealed record ResponsibilityDecision(
    Applicability State,
    ResponsibleParty Party,
    PricingEvidence Evidence)
{
    /// <summary>True only when a rate may be resolved without responsibility ambiguity.</summary>
    public bool CanCost => State == Applicability.Applicable;

    /// <summary>Proposal-facing label that keeps the state distinct.</summary>
    public string Display
        => State switch
        {
            Applicability.ByOthers => "N/A — By Others",
            Applicability.NotApplicable => "N/A",
            Applicability.IncludedElsewhere => "Included Elsewhere",
            Applicability.ReviewRequired => "Review Required",
            Applicability.ByClient => "N/A — By Client",
            _ => "Applicable",
        };
}
