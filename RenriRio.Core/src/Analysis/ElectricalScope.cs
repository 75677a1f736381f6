/*
 * Decides whether an analysis component is counted in scope: non-electrical components always are,
 * and electrical ones follow a recorded decision when there is one.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public sealed record ElectricalScopeDecision(ElectricalResponsibility Responsibility,
    string Reference, string Engineer, DateTimeOffset AtUtc)
{
    public bool IsDocumented => Enum.IsDefined(Responsibility) &&
        Responsibility != ElectricalResponsibility.NotApplicable &&
        !string.IsNullOrWhiteSpace(Reference) && !string.IsNullOrWhiteSpace(Engineer) &&
        AtUtc != default;
}

public static class ElectricalScope
{
    public static bool Included(AnalysisComponent component, ProjectAnalysisOverride inputs)
    {
        if (!component.Electrical) return true;
        // A decision that is not fully documented excludes the component; with no decision, the
        // component is excluded only when it needs one.
        if (inputs.ElectricalResponsibilities.GetValueOrDefault(component.Id) is { } decision)
            return decision.IsDocumented && decision.Responsibility == ElectricalResponsibility.Included;
        return !component.RequiresScopeDecision;
    }
}
