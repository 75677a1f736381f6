/*
 * Chooses and runs an engineering estimation rule for one item. EngineeringRuleEngine indexes the
 * rules by id, keeps those that support the context's pricing basis and report they apply, scores
 * each through EvaluateEvidence, ranks them, and calculates only the selected eligible rule,
 * collecting readable issues along the way. EngineeringEstimationRule supplies the default
 * evidence check, which gates eligibility on each required input's value, unit and traceability,
 * while subclasses define the inputs and the calculation.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed class EngineeringRuleEngine
{
    /// <summary>
    /// Keyed by RuleId with ordinal, case-sensitive comparison.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IEngineeringEstimationRule> _registry;

    public EngineeringRuleEngine(IEnumerable<IEngineeringEstimationRule> rules)
    {
        // ToDictionary throws ArgumentException if two rules share a RuleId, so ids must be
        // unique.
        _registry = rules.ToDictionary(rule => rule.RuleId, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns a new array on each read, so callers cannot alter the registry.
    /// </summary>
    public IReadOnlyCollection<IEngineeringEstimationRule> Rules => _registry.Values.ToArray();

    /// <summary>
    /// Rules that apply to the item and support its pricing basis are ranked: eligible evidence
    /// first, then higher priority, stronger and better evidence. An eligible preferred rule wins.
    /// Only an eligible rule is calculated; without one the best candidate's evidence is returned
    /// so its missing inputs can be shown, and Calculation is null.
    /// </summary>
    public EngineeringRuleEvaluation Evaluate(EngineeringRuleContext context, string? preferredRuleId = null)
    {
        // The final ordinal RuleId tie-break keeps the ranking deterministic when priority,
        // strength and quality are equal.
        var ranked = _registry.Values
            .Where(rule => rule.SupportedPricingBasis.Contains(context.PricingBasis.Basis) && rule.CanApply(context))
            .Select(rule => (Rule: rule, Evidence: rule.EvaluateEvidence(context)))
            .OrderByDescending(c => c.Evidence.Eligible).ThenByDescending(c => c.Rule.Priority)
            .ThenByDescending(c => c.Evidence.EvidenceStrength).ThenByDescending(c => c.Evidence.Quality)
            .ThenBy(c => c.Rule.RuleId, StringComparer.Ordinal).ToArray();
        // Every applicable rule is reported as a candidate, including ineligible ones, in ranked
        // order.
        var candidates = ranked.Select(c => new EngineeringRuleCandidate(c.Rule.RuleId, c.Rule.Name, c.Evidence, c.Rule.Priority)).ToArray();
        var eligible = ranked.Where(c => c.Evidence.Eligible).ToArray();
        // A default tuple has a null Rule, which is how "no match" is detected on the next line.
        var selected = eligible.FirstOrDefault(c => c.Rule.RuleId == preferredRuleId);
        // A preferred rule that is missing or ineligible falls back to the top-ranked eligible
        // rule.
        if (selected.Rule is null) selected = eligible.FirstOrDefault();
        var issues = new List<string>();
        if (ranked.Length == 0) issues.Add("No engineering rule applies to this item and pricing basis.");
        else if (selected.Rule is null) issues.Add("No applicable engineering rule has complete, traceable evidence.");
        // Also fires when the preferred id is not among the applicable rules at all.
        if (preferredRuleId is not null && selected.Rule?.RuleId != preferredRuleId)
            issues.Add($"Preferred rule {preferredRuleId} cannot be applied with the current evidence.");
        // With nothing applicable, shown is the default tuple, so both its Rule and its Evidence
        // are null.
        var shown = selected.Rule is not null ? selected : ranked.FirstOrDefault();
        EngineeringRuleCalculation? calculation = null;
        if (selected.Rule is not null)
        {
            calculation = selected.Rule.Calculate(context);
            // Explain's text replaces the calculation's own Explanation; the base Explain returns
            // it unchanged.
            calculation = calculation with { Explanation = selected.Rule.Explain(context, calculation) };
        }
        // With no rule shown, the id and name are empty and the driver falls back to the pricing
        // basis driver.
        return new EngineeringRuleEvaluation(shown.Rule?.RuleId ?? "", shown.Rule?.Name ?? "",
            shown.Rule?.Driver ?? context.PricingBasis.Driver, calculation!, shown.Evidence!, candidates, issues);
    }
}

/// <summary>
/// Base rule whose default evidence check blocks any required input that is missing, invalid, in
/// another unit or untraceable.
/// </summary>
public abstract class EngineeringEstimationRule : IEngineeringEstimationRule
{
    public abstract string RuleId { get; }
    public abstract string Name { get; }
    public abstract MepDiscipline Discipline { get; }
    public abstract string System { get; }
    public abstract CalculationDriver Driver { get; }
    public abstract IReadOnlyList<EngineeringRequiredInput> RequiredEvidence { get; }
    public abstract bool CanApply(EngineeringRuleContext context);
    public abstract EngineeringRuleCalculation Calculate(EngineeringRuleContext context);

    /// <summary>
    /// Higher values rank earlier among rules with equal eligibility.
    /// </summary>
    public virtual int Priority => 100;

    /// <summary>
    /// By default a rule supports every PricingBasis value.
    /// </summary>
    public virtual IReadOnlySet<PricingBasis> SupportedPricingBasis { get; } = Enum
        .GetValues<PricingBasis>()
        .ToHashSet();

    public virtual string Explain(EngineeringRuleContext context, EngineeringRuleCalculation calculation)
    {
        return calculation.Explanation;
    }

    public virtual EngineeringRuleEvidence EvaluateEvidence(EngineeringRuleContext context)
    {
        var usable = new List<EngineeringInput>();
        var blockers = new List<string>();
        foreach (var required in RequiredEvidence)
        {
            var input = context.Input(required.Key);
            // && binds tighter than ||, so the integer test runs only when IntegerOnly is set;
            // with it, 2.5 truncates to 2 and is blocked.
            if (input is not { Value: { } number } || number < required.Minimum || required.IntegerOnly && decimal.Truncate(input.Value.Value) != number)
            {
                blockers.Add($"{required.Key}: valid {required.Unit} input required (minimum {required.Minimum}).");
                continue;
            }
            // Units are compared case-insensitively and never converted.
            if (!input.Unit.Equals(required.Unit, StringComparison.OrdinalIgnoreCase))
            {
                blockers.Add($"{required.Key}: expected {required.Unit}, received {input.Unit}; conversion requires an explicit basis.");
                continue;
            }
            var evidence = input.Evidence;
            // Confidence must lie in (0, 1]; document evidence needs a fingerprint, engineer input
            // needs validation, and benchmark evidence needs a stated assumption.
            if (string.IsNullOrWhiteSpace(evidence.DocumentPath) || string.IsNullOrWhiteSpace(evidence.Locator) ||
                !double.IsFinite(evidence.Confidence) || evidence.Confidence <= 0 || evidence.Confidence > 1 ||
                    (evidence.Level != EngineeringEvidenceLevel.EngineerInput && string.IsNullOrWhiteSpace(evidence.DocumentFingerprint)) ||
                    (evidence.Level == EngineeringEvidenceLevel.EngineerInput && !evidence.EngineerValidated) ||
                    (evidence.Level == EngineeringEvidenceLevel.Benchmark && string.IsNullOrWhiteSpace(input.Assumption)))
            {
                blockers.Add($"{required.Key}: traceable, valid evidence or a signed engineer input is required.");
                continue;
            }
            usable.Add(input);
        }
        // A rule with no required evidence has no usable inputs and so is never eligible.
        var eligible = blockers.Count == 0 && usable.Count > 0;
        // Strength is that of the weakest input: DirectProject plus ProjectEstimate gives 2.
        var strength = usable.Count == 0 ? 0 : usable.Min(input => input.Evidence.Level switch
        {
            EngineeringEvidenceLevel.DirectProject => 4,
            EngineeringEvidenceLevel.DerivedProject => 3,
            EngineeringEvidenceLevel.EngineerInput => 3,
            EngineeringEvidenceLevel.ProjectEstimate => 2,
            _ => 1,
        });
        // Quality is the lowest confidence, so inputs at 0.9 and 0.6 give 0.6.
        return new EngineeringRuleEvidence(
            eligible,
            strength,
            usable.Count == 0 ? 0 : usable.Min(input => input.Evidence.Confidence),
            blockers,
            usable,
            blockers.Count == 0 ? "All required inputs have compatible units and traceable evidence." : "Required evidence is incomplete or incompatible.");
    }

    /// <summary>
    /// Throws when the input is absent or has no value.
    /// </summary>
    protected static decimal Value(EngineeringRuleContext context, string key)
    {
        return context.Input(key)?.Value
            ?? throw new InvalidOperationException($"Missing required input: {key}.");
    }
}
