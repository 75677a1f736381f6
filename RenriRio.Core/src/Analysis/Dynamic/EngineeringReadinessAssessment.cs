namespace RenriRio.Core.Analysis.Dynamic;

/// <summary>Explicit readiness assessment. States are kept as independent dimensions; readiness never
/// collapses into one confidence percentage.</summary>
public sealed record EngineeringReadinessAssessment(
    string FamilyId,
    string Version,
    string Fingerprint,
    IReadOnlyList<EngineeringReadinessState> States,
    IReadOnlyList<ComponentCompleteness> Components,
    IReadOnlyList<string> MissingInputs,
    IReadOnlyList<string> MissingPrices,
    IReadOnlyList<string> UnreviewedAspects,
    bool Approved)
{
    /// <summary>
    /// Tender readiness needs approval plus empty missing inputs and prices; unreviewed aspects,
    /// states and component completeness never affect it, so approved estimates with unreviewed
    /// aspects still qualify.
    /// </summary>
    public bool TenderReady => Approved && MissingInputs.Count == 0 && MissingPrices.Count == 0;
}
