/*
 * Decides whether a component's cost counts under mechanical scope. Non-mechanical components
 * always count; a mechanical one with a recorded decision counts only if that decision is
 * documented and marked Included, otherwise it counts unless it requires a scope decision.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public sealed record MechanicalScopeDecision(MechanicalCostResponsibility Responsibility, string Reference, string Engineer, DateTimeOffset AtUtc)
{
    /// <summary>
    /// Documented means a defined, non-ReviewRequired responsibility, non-blank reference and
    /// engineer, and a non-default timestamp.
    /// </summary>
    public bool IsDocumented => Enum.IsDefined(Responsibility) && Responsibility != MechanicalCostResponsibility.ReviewRequired && Reference.Trim().Length > 0 && Engineer.Trim().Length > 0 && AtUtc != default;
}
public static class MechanicalScope
{
    /// <summary>An engineered mechanical owner must be explicit before costing.</summary>
    public static bool Included(AnalysisComponent component, ProjectAnalysisOverride inputs) => !component.Mechanical || (inputs.MechanicalResponsibilities.TryGetValue(component.Id, out var decision) ? decision.IsDocumented && decision.Responsibility == MechanicalCostResponsibility.Included : !component.RequiresScopeDecision);
}
