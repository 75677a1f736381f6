/*
 * Defines a pluggable estimation rule identified by id, discipline and system, whose applicability
 * check, evidence evaluation, calculation and explanation all work from one
 * EngineeringRuleContext.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IEngineeringEstimationRule
{
    string RuleId { get; }
    string Name { get; }
    MepDiscipline Discipline { get; }
    string System { get; }
    int Priority { get; }
    CalculationDriver Driver { get; }
    IReadOnlyList<EngineeringRequiredInput> RequiredEvidence { get; }
    IReadOnlySet<PricingBasis> SupportedPricingBasis { get; }

    bool CanApply(EngineeringRuleContext context);
    EngineeringRuleEvidence EvaluateEvidence(EngineeringRuleContext context);
    EngineeringRuleCalculation Calculate(EngineeringRuleContext context);
    /// <summary>
    /// Takes a calculation alongside the context, so callers get one from Calculate before asking
    /// for its explanation.
    /// </summary>
    string Explain(EngineeringRuleContext context, EngineeringRuleCalculation calculation);
}
