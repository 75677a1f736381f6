/*
 * Immutable records for rule selection: candidates pair evidence with a priority, and an
 * evaluation bundles the selected rule's calculation and evidence with every candidate and any
 * issues.
 */
using System.Collections.Generic;

namespace RenriRio.Core.Domain;

public sealed record EngineeringRuleCandidate(string RuleId, string Name, EngineeringRuleEvidence Evidence, int Priority);
public sealed record EngineeringRuleEvidence(bool Eligible, int EvidenceStrength, double Quality, IReadOnlyList<string> Missing, IReadOnlyList<EngineeringInput> Inputs, string Explanation);
/// <summary>
/// Quantity is nullable, so a calculation can carry a formula and an explanation without a number.
/// </summary>
public sealed record EngineeringRuleCalculation(decimal? Quantity, string Unit, string Formula, string Explanation, IReadOnlyList<string> Assumptions);
public sealed record EngineeringRuleEvaluation(string SelectedRuleId, string SelectedRuleName, CalculationDriver Driver, EngineeringRuleCalculation Calculation, EngineeringRuleEvidence Evidence, IReadOnlyList<EngineeringRuleCandidate> Candidates, IReadOnlyList<string> Issues);
