using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Coordinates engineer-confirmed package scope and accepted cost components for one priced item.
/// This facade owns no storage or pricing engine; mutations still flow through their single,
/// versioned services.
/// </summary>
public static class EngineeringAssemblyService
{
    /// <summary>
    /// Converts one explicit included component into project scope evidence and a BoQ cost component.
    /// The component must confirm that it replaces the full base-rate category.
    /// Partial included composition is intentionally allowed: the engineer may declare the exact
    /// component being priced (for example one temperature-gauge tapping or one switch point) while
    /// excluding unrelated package parts. Coverage evidence remains the safety boundary.
    /// </summary>
    public static void ConfirmIncludedComponent(BoqItem item, EngineeringCostComponent component)
    {
        // Captures the previous references for the rollback in the catch block. The rollback
        // restores these references and does not copy their contents.
        var previousScopes = item.ScopeAddOns;
        var previousAnalysis = item.EngineeringAnalysis;
        try
        {
            if (!component.ReplacesBaseRate || string.IsNullOrWhiteSpace(component.AdditionalScopeReason) || component.PriceEvidence is null)
                throw new ArgumentException("Confirm replacement of the full base category, its engineering basis and price reference.");
            // Evaluates scope lazily against an index of this item alone, so coverage by other
            // items is not considered here.
            item.ScopeAddOns ??= ScopeAddOnEngine.Evaluate(item, new ScopeCoverageIndex([item]));
            var keys = ScopeAddOnRuleCatalog.ComponentKeys(component.Name);
            // Prefer the workflow's stable scope identifier. Name/key matching is only a compatibility
            // fallback, so similar generated names cannot be costed under the wrong included scope.
            var selectedScopes = item.ScopeAddOns.Items.Where(a => component.ScopeId.Length > 0
                    ? a.Id == component.ScopeId
                    : a.DisplayName.Equals(component.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                        || keys.Contains(a.ScopeKey)).ToArray();
            // Name/key matching can hit several scopes. An ambiguous match is refused rather than
            // costing the first one.
            if (selectedScopes.Length > 1)
                throw new InvalidOperationException("Choose the specific included scope before composing its cost.");
            // A supplied ScopeId that no longer matches fails, instead of falling through to a new
            // manual scope.
            if (component.ScopeId.Length > 0 && selectedScopes.Length == 0)
                throw new InvalidOperationException("The original component scope is no longer available.");
            var scope = selectedScopes.SingleOrDefault();
            // Scope that is covered, possibly covered, out of package or has stale evidence cannot
            // take included cost. An engineer has to resolve ownership first.
            if (scope is not null && (scope.EvidenceIsStale || scope.CoveredByItems.Count > 0
                || scope.PossibleCoverageItems.Count > 0
                || scope.Status is ScopeAddOnStatus.CoveredByCurrentItem or ScopeAddOnStatus.PossiblyCoveredByCurrentItem
                    or ScopeAddOnStatus.OutsideCurrentPackage or ScopeAddOnStatus.SourceEvidenceChanged))
                throw new InvalidOperationException("Resolve current source evidence and scope ownership before composing this included cost.");
            if (scope is not null)
            {
                // Blocks the same scope and kind from being priced both as an additional cost and
                // as included in the BoQ.
                var existingAlternative = item.EngineeringAnalysis?.Components.Any(existing =>
                    existing.Id != component.Id && existing.ScopeId == scope.Id && existing.Kind == component.Kind
                    && existing.Participation == EngineeringCostParticipation.Additional) == true;
                if (existingAlternative)
                    throw new InvalidOperationException("This scope already has an additional cost. Resolve that component before composing included cost.");
            }
            // A new manual scope is created only when no scope matched and no ScopeId was given.
            scope ??= ScopeAddOnService.AddManual(item, component.Name, ScopeAddOnCategory.Other,
                component.AdditionalScopeReason, component.Engineer);
            ScopeAddOnService.Decide(item, scope.Id, new ScopeEngineerDecision(
                ScopeAddOnStatus.Included, true, null, null, null,
                component.AdditionalScopeReason, component.PriceEvidence.Locator, true,
                ConfirmedAdditionalScope: false, Engineer: component.Engineer, AtUtc: DateTimeOffset.UtcNow), false);
            // The component is forced onto the decided scope and marked IncludedInBoq, whatever
            // participation the caller supplied.
            EngineeringPriceAnalysisService.AddComponent(item, component with
            {
                ScopeId = scope.Id,
                Participation = EngineeringCostParticipation.IncludedInBoq,
                IsAssemblyDetail = true
            });
        }
        catch
        {
            // Scope and component are one atomic work-flow transaction: never leave a scope that
            // appears resolved without its corresponding priced component or evidence audit.
            item.ScopeAddOns = previousScopes;
            item.EngineeringAnalysis = previousAnalysis;
            // Raises change notification after the rollback, so views showing the partial mutation
            // refresh to the restored state.
            item.NotifyEngineeringChanged();
            throw;
        }
    }
}
