/*
 * Keeps a BOQ item's engineering price analysis as an immutable record that is rebuilt with `with`
 * on every change. A generated recommendation is stored first. An engineer then accepts or
 * overrides its quantity and attaches, removes or reorders priced cost components. Accept,
 * Override, Revert, RemoveComponent and ReorderComponents go through Commit, which requires an
 * engineer, appends a decision recording old and new applied values, stores the result and raises
 * NotifyEngineeringChanged. AddComponent runs its own validation and decision logging. Allocate
 * turns the participating components into per-BOQ-unit material, labour, plant and sundry costs.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class EngineeringPriceAnalysisService
{
    public static void UpdateRecommendation(
        BoqItem item, EngineeringRecommendation recommendation,
        IReadOnlyList<EngineeringInput> inputs, string preferredRuleId)
    {
        var analysis = item.EngineeringAnalysis ?? new();
        // The fresh recommendation clears staleness. NeedsRecalculation is set only when a value
        // was already applied under a different fingerprint: applied "A" with new "B" gives true,
        // while no applied value gives false.
        item.EngineeringAnalysis = analysis with
        {
            Recommendation = recommendation,
            Inputs = inputs.ToArray(),
            PreferredRuleId = preferredRuleId,
            RecommendationIsStale = false,
            NeedsRecalculation = analysis.FinalAppliedValue is not null
                && analysis.AppliedFingerprint != recommendation.InputFingerprint
        };
        item.NotifyEngineeringChanged();
    }

    public static void Accept(BoqItem item, string engineer, string reason, bool locked = true)
    {
        // Accepting needs a stored analysis whose recommendation is not stale.
        var analysis = item.EngineeringAnalysis ?? throw new InvalidOperationException("Generate a recommendation first.");
        var recommendation = analysis.Recommendation;
        if (analysis.RecommendationIsStale)
            throw new InvalidOperationException("The recommendation evidence changed. Recalculate from current inputs before accepting.");
        // The `is not >= 0` pattern rejects a missing recommendation, a missing quantity and a
        // negative quantity. Zero is accepted.
        if (recommendation?.RecommendedQuantity is not >= 0)
            throw new InvalidOperationException("A valid recommendation is required before accepting.");

        // Storing the recommendation's fingerprint lets a later UpdateRecommendation with the same
        // fingerprint leave NeedsRecalculation false. Any earlier override is cleared.
        Commit(item, analysis with
        {
            EngineerOverrideValue = null,
            FinalAppliedValue = recommendation.RecommendedQuantity.Value,
            AppliedUnit = recommendation.RecommendedUnit,
            IsLocked = locked,
            AppliedFingerprint = recommendation.InputFingerprint,
            AppliedRecommendation = recommendation,
            NeedsRecalculation = false
        }, "Accept recommendation", engineer, reason);
    }

    public static void Override(BoqItem item, decimal quantity, string unit, string engineer, string reason, bool locked = true)
    {
        // Zero is a valid override quantity. Unlike Accept, a non-blank reason is required here.
        if (quantity < 0 || string.IsNullOrWhiteSpace(unit) || string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("A non-negative quantity, unit and engineering reason are required.");

        var analysis = item.EngineeringAnalysis ?? new();
        Commit(item, analysis with
        {
            EngineerOverrideValue = quantity,
            FinalAppliedValue = quantity,
            AppliedUnit = unit,
            IsLocked = locked,
            AppliedFingerprint = analysis.Recommendation?.InputFingerprint ?? "",
            AppliedRecommendation = analysis.Recommendation,
            NeedsRecalculation = false
        }, "Override analysis quantity", engineer, reason);
    }

    /// <summary>
    /// Accept with locking on and a fixed reason, so it fails under the same conditions as Accept.
    /// </summary>
    public static void Revert(BoqItem item, string engineer) => Accept(item, engineer, "Reverted to the current engine recommendation.");

    public static void AddComponent(BoqItem item, EngineeringCostComponent component)
    {
        var analysis = item.EngineeringAnalysis ?? new();
        // These basic checks apply to every component, whatever its participation.
        if (string.IsNullOrWhiteSpace(component.Name) || string.IsNullOrWhiteSpace(component.Engineer) || component.UnitRate < 0 || component.FixedQuantity < 0 || component.QuantityFactor < 0)
            throw new ArgumentException("A named, engineer-approved component with non-negative quantity and rate is required.");
        // At most one quantity basis may be set. With neither, ComponentQuantity uses
        // FixedQuantity directly.
        if (component.UsesBoqQuantity && component.UsesAnalysisQuantity) throw new ArgumentException("Choose one quantity basis for the component.");
        if (string.IsNullOrWhiteSpace(component.Unit)) throw new ArgumentException("A physical component unit is required.");
        var replacementApproved = component.Participation == EngineeringCostParticipation.IncludedInBoq && component.ReplacesBaseRate;
        // Only the two participation cases that Allocate actually prices get the stricter checks
        // below. Other components are stored without them.
        if (component.Participation == EngineeringCostParticipation.Additional || replacementApproved)
        {
            if (replacementApproved) ScopeAddOnService.ValidateIncludedReplacement(item, component);
            else ScopeAddOnService.ValidateAdditional(item, component);
            // Costs are spread per BOQ unit, so the item quantity must be positive.
            if (item.Quantity <= 0)
                throw new InvalidOperationException("A positive BOQ quantity is required to allocate component costs into the BOQ unit rate.");
            if (component.PriceEvidence is null
                || string.IsNullOrWhiteSpace(component.PriceEvidence.DocumentPath)
                || string.IsNullOrWhiteSpace(component.PriceEvidence.Locator))
                throw new InvalidOperationException("A rate source or an explicit engineer rate reference is required.");
            // Without an applied value, ComponentQuantity would return null and Allocate would
            // silently skip the component.
            if (component.UsesAnalysisQuantity && analysis.FinalAppliedValue is null)
                throw new InvalidOperationException("Accept or define an analysis quantity first.");
            // Commit re-checks this unit rule against existing components when the applied unit
            // changes.
            if (component.UsesAnalysisQuantity && component.Unit != analysis.AppliedUnit
                && string.IsNullOrWhiteSpace(component.QuantityBasis))
                throw new InvalidOperationException("A conversion between the analysis driver and component unit requires an explicit quantity basis.");
            // ExistingBucket maps the kind to the item's current rate. A non-zero rate counts as
            // possible double pricing unless the component replaces that rate or a reason is
            // given.
            if (!component.ReplacesBaseRate && ExistingBucket(item, component.Kind) > 0 && string.IsNullOrWhiteSpace(component.AdditionalScopeReason))
                throw new InvalidOperationException("An existing rate already prices this category. Record why this is additional scope or explicitly replace that category's base rate.");
            // The `or` pattern binds before `&&`, so this blocks both testing and commissioning
            // whenever the item has a testing rate.
            if (component.Kind is EngineeringCostKind.Testing or EngineeringCostKind.Commissioning && item.TestingRate > 0)
                throw new InvalidOperationException("Testing is already covered by the current cost factor. Resolve that overlap before adding a separate testing component.");
        }
        // An unset approval time is stamped with the current UTC time.
        if (component.ApprovedAtUtc == default) component = component with { ApprovedAtUtc = DateTimeOffset.UtcNow };
        // A component with a matching Id is replaced in its existing position. A new one is
        // appended at the end.
        var list = analysis.Components.Any(value => value.Id == component.Id)
            ? analysis.Components.Select(value => value.Id == component.Id ? component : value).ToArray()
            : analysis.Components.Append(component).ToArray();
        // This path bypasses Commit. The decision keeps the applied value unchanged on both sides
        // and uses the component's own engineer and scope reason.
        var next = analysis with
        {
            Components = list,
            Decisions = analysis.Decisions.Append(new EngineeringAnalysisDecision(
                "Add/update cost component", analysis.FinalAppliedValue, analysis.FinalAppliedValue,
                component.Unit, component.Engineer, component.AdditionalScopeReason,
                component.ApprovedAtUtc, analysis.AppliedRecommendation, component)).ToArray()
        };
        Allocate(item, next);
        item.EngineeringAnalysis = next;
        // Re-adding a superseded component removes its Id from the superseded list, so Allocate
        // counts it again.
        if (item.QsAppliedCosts is { } applied && applied.SupersededComponents?.Contains(component.Id) == true)
            item.QsAppliedCosts = applied with { SupersededComponents = [.. applied.SupersededComponents.Where(id => id != component.Id)] };
        item.NotifyEngineeringChanged();
    }

    public static void RemoveComponent(BoqItem item, Guid id, string engineer)
    {
        var analysis = item.EngineeringAnalysis ?? new();
        // An unknown id leaves the components unchanged but still records a decision, with the id
        // as the reason.
        Commit(item, analysis with { Components = [.. analysis.Components.Where(component => component.Id != id)] }, "Remove cost component", engineer, id.ToString());
    }

    /// <summary>Quantity used by a component for allocation.</summary>
    public static decimal? ComponentQuantity(BoqItem item, EngineeringCostComponent component, EngineeringPriceAnalysis? analysis = null)
    {
        // BOQ basis: source quantity 50 with FixedQuantity 2 gives 100. Analysis basis uses the
        // applied value from the given analysis or the item's. Otherwise FixedQuantity is used on
        // its own.
        decimal? source = component.UsesBoqQuantity
            ? (item.BreakdownSourcePricingQuantity ?? item.Quantity) * component.FixedQuantity
            : component.UsesAnalysisQuantity ? (analysis ?? item.EngineeringAnalysis)?.FinalAppliedValue
            : component.FixedQuantity;
        var factor = component.QuantityFactor;
        // With factor 1.1, a source of 100 yields 110. A missing applied value yields null.
        return source is { } value ? value * factor : null;
    }

    public static void ReorderComponents(BoqItem item, IReadOnlyList<Guid> orderedIds, string engineer)
    {
        var analysis = item.EngineeringAnalysis ?? new();
        // The new order must have the same count, no duplicate ids and exactly the same id set as
        // the current components.
        if (orderedIds.Count != analysis.Components.Count || orderedIds.Count != orderedIds.Distinct().Count()
            || !orderedIds.ToHashSet().SetEquals(analysis.Components.Select(component => component.Id)))
            throw new ArgumentException("Reordering must retain every existing component exactly once.");
        var components = analysis.Components.ToDictionary(component => component.Id);
        Commit(item, analysis with { Components = [.. orderedIds.Select(id => components[id])] }, "Reorder components", engineer, "Engineer assembly order");
    }

    /// <summary>
    /// Deterministically explodes selected components into BOQ-unit direct-cost buckets.
    /// Supersession prevents a component duplicating an already replaced factor/rate bucket.
    /// </summary>
    public static EngineeringPriceAllocation Allocate(BoqItem item, EngineeringPriceAnalysis? analysis = null)
    {
        // Passing an analysis lets callers price a candidate before it is stored on the item.
        var evidence = analysis ?? item.EngineeringAnalysis;
        var sourceQuantity = item.BreakdownSourcePricingQuantity ?? item.Quantity;
        // Returns default when there is no analysis, no component, or a non-positive source
        // quantity, which also keeps the division below safe.
        if (evidence is null || evidence.Components.Count == 0 || sourceQuantity <= 0) return default;

        decimal material = 0, labour = 0, plant = 0, sundry = 0;
        var materialReplacement = false;
        var labourReplacement = false;
        var plantReplacement = false;
        var sundryReplacement = false;
        foreach (var component in evidence.Components)
        {
            // Superseded components are skipped so their cost is not counted twice.
            if (item.QsAppliedCosts?.SupersededComponents?.Contains(component.Id) == true) continue;

            var activeAdditional = component.Participation == EngineeringCostParticipation.Additional;
            var replacement = component.Participation == EngineeringCostParticipation.IncludedInBoq &&
                              component.ReplacesBaseRate;
            // Only Additional components and IncludedInBoq components that replace a base rate
            // contribute.
            if (!activeAdditional && !replacement) continue;
            var quantity = ComponentQuantity(item, component, evidence);
            if (quantity is null) continue;
            // A quantity of 120 at a rate of 15 over a source quantity of 40 allocates 45 per BOQ
            // unit.
            var allocated = quantity.Value * component.UnitRate / sourceQuantity;
            // The flags are OR-ed, so one replacing component marks its whole bucket as replaced.
            // Testing and commissioning go to labour, tools go to plant, and other kinds go to
            // sundry.
            switch (component.Kind)
            {
                case EngineeringCostKind.Material: material += allocated;
                    materialReplacement |= component.ReplacesBaseRate;
                    break;
                case EngineeringCostKind.Labour:
                case EngineeringCostKind.Testing:
                case EngineeringCostKind.Commissioning: labour += allocated;
                    labourReplacement |= component.ReplacesBaseRate;
                    break;
                case EngineeringCostKind.Plant:
                case EngineeringCostKind.Tools: plant += allocated;
                    plantReplacement |= component.ReplacesBaseRate;
                    break;
                default: sundry += allocated;
                    sundryReplacement |= component.ReplacesBaseRate;
                    break;
            }
        }
        return new(material, labour, plant, sundry,
            materialReplacement, labourReplacement, plantReplacement, sundryReplacement);
    }
    /// <summary>
    /// An applied value of 200 with a wastage rate of 0.05 gives 10. Without an applied value the
    /// result is null.
    /// </summary>
    public static decimal? WasteQuantity(BoqItem item) => item.EngineeringAnalysis?.FinalAppliedValue * item.WastageRate;
    /// <summary>
    /// Using the same numbers, 200 × 1.05 gives 210.
    /// </summary>
    public static decimal? ProcurementQuantity(BoqItem item) => item.EngineeringAnalysis?.FinalAppliedValue * (1m + item.WastageRate);

    /// <summary>
    /// Uses the same kind-to-bucket mapping as Allocate, with other kinds reading the accessories
    /// rate.
    /// </summary>
    private static decimal ExistingBucket(BoqItem item, EngineeringCostKind kind) => kind switch
    {
        EngineeringCostKind.Material => item.MaterialSupplyRate,
        EngineeringCostKind.Labour or EngineeringCostKind.Testing or EngineeringCostKind.Commissioning => item.InstallationLabour,
        EngineeringCostKind.Plant or EngineeringCostKind.Tools => item.PlantAndEquipment,
        _ => item.Accessories
    };

    private static void Commit(BoqItem item, EngineeringPriceAnalysis next, string action, string engineer, string reason)
    {
        if (string.IsNullOrWhiteSpace(engineer)) throw new ArgumentException("An engineer identity is required.", nameof(engineer));
        var analysis = item.EngineeringAnalysis ?? new();
        // Checks the currently stored components against the new applied unit. This stops a unit
        // change from leaving an analysis-based component without a conversion basis.
        if (analysis.Components.Any(component => (component.Participation == EngineeringCostParticipation.Additional
               || (component.Participation == EngineeringCostParticipation.IncludedInBoq && component.ReplacesBaseRate))
               && component.UsesAnalysisQuantity && component.Unit != next.AppliedUnit && string.IsNullOrWhiteSpace(component.QuantityBasis)))
            throw new InvalidOperationException("The new driver unit conflicts with attached components. Review their quantity basis first.");
        Allocate(item, next);
        // The decision is appended to the stored history, not to any Decisions carried on `next`.
        // It pairs the previously applied value with the new one.
        item.EngineeringAnalysis = next with
        {
            Decisions = analysis.Decisions.Append(new EngineeringAnalysisDecision(
                action, analysis.FinalAppliedValue, next.FinalAppliedValue, next.AppliedUnit,
                engineer, reason, DateTimeOffset.UtcNow, next.AppliedRecommendation, null)).ToArray()
        };
        item.NotifyEngineeringChanged();
    }
}
