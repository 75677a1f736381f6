/*
 * Applies engineer decisions and priced confirmations to a BOQ item's scope add-ons, and deletes
 * company breakdown templates. Both scope methods run in the same order: check access, check that
 * the item's scope records still match what the caller saw, re-fingerprint the rooted source
 * documents their cited evidence points at, confirm State was not replaced during those awaits,
 * then pass the change to ApplyEngineeringAnalysisAsync as a callback.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.Intelligence;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Organization;
using RenriRio.Infrastructure.Persistence;
using RenriRio.LocalBridge;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Infrastructure.Packaging;
namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public async Task ApplyScopeDecisionsAsync(BoqItem item, IReadOnlyDictionary<string, ScopeEngineerDecision> decisions)
    {
        RequireProductiveAccess();
        // A null ScopeAddOns gives an empty array, so any non-empty decision set then fails the
        // count check below.
        var scopes = item.ScopeAddOns?.Items.Where(scope => decisions.ContainsKey(scope.Id)).ToArray()
            ?? Array.Empty<ScopeAddOn>();
        // Each decision key must match a current scope id; for example, three decisions matching
        // only two scopes gives 2 != 3 and throws before anything is applied.
        if (scopes.Length != decisions.Count)
            throw new InvalidOperationException("A scope record changed. Reopen the item before applying.");
        var project = State;
        // Only references cited by the chosen scopes are checked against the stored fingerprint.
        var cited = scopes.SelectMany(scope => scope.Evidence).Select(source => source.Reference).ToHashSet();
        foreach (var reference in EngineeringDependencyIndex.ScopeReferences(item).Where(cited.Contains).Distinct())
        {
            // Relative document paths are not fingerprinted, so they cannot fail this check.
            if (Path.IsPathRooted(reference.DocumentPath)
                && await _engineeringEvidenceCache.FingerprintAsync(reference.DocumentPath, true, CancellationToken.None) != reference.DocumentFingerprint)
                throw new InvalidOperationException("A source document changed. Relink the current clause before confirming this decision.");
        }
        // The fingerprint awaits can let State be replaced, and decisions must not land on a
        // different project.
        if (State != project)
            throw new InvalidOperationException("The project changed during evidence validation.");
        await ApplyEngineeringAnalysisAsync(item, target =>
        {
            // Every decision is applied inside the callback against the target it supplies, not
            // against the item directly.
            foreach (var decision in decisions)
                ScopeAddOnService.Decide(target, decision.Key, decision.Value, true);
        }, "Scope engineer decisions");
    }

    public async Task ConfirmRecommendedScopeAsync(
        BoqItem item,
        ScopeAddOn original,
        decimal quantity,
        string unit,
        string reason,
        EngineeringEvidenceReference evidence,
        EngineeringCostKind kind,
        decimal rate)
    {
        RequireProductiveAccess();
        var project = State;
        // The scope must still be the same record the caller opened; SingleOrDefault also throws
        // if two scopes share the id.
        if (item.ScopeAddOns?.Items.SingleOrDefault(scope => scope.Id == original.Id) != original)
            throw new InvalidOperationException("Scope evidence changed. Reopen the current recommendation.");
        // A confirmation is only accepted for a scope without a saved include, cover, exclude or
        // not-applicable decision.
        if (original.Status is ScopeAddOnStatus.Included or ScopeAddOnStatus.Covered or ScopeAddOnStatus.Excluded or ScopeAddOnStatus.NotApplicable)
            throw new InvalidOperationException("This scope is already included, covered or excluded. Review the saved scope decision first.");
        var cited = original.Evidence.Select(source => source.Reference).ToHashSet();
        foreach (var reference in EngineeringDependencyIndex.ScopeReferences(item).Where(cited.Contains).Distinct())
        {
            if (Path.IsPathRooted(reference.DocumentPath)
                && await _engineeringEvidenceCache.FingerprintAsync(reference.DocumentPath, true, CancellationToken.None) != reference.DocumentFingerprint)
                throw new InvalidOperationException("A project source changed. Review its current evidence before adding cost.");
        }
        // Both the project and the scope record are checked again after the awaits.
        if (State != project || item.ScopeAddOns?.Items.SingleOrDefault(scope => scope.Id == original.Id) != original)
            throw new InvalidOperationException("The project or scope changed while validating evidence.");
        await ApplyEngineeringAnalysisAsync(item, target =>
        {
            // The decision is recorded as Recommended with the current user and UTC time, and the
            // pricing follows in the same callback, so both changes pass through one
            // ApplyEngineeringAnalysisAsync call.
            ScopeAddOnService.Decide(target, original.Id, new ScopeEngineerDecision(
                ScopeAddOnStatus.Recommended, true, null, quantity, unit, reason, evidence.Locator,
                true, true, Environment.UserName, DateTimeOffset.UtcNow), true);
            ScopeAddOnService.Price(target, original.Id, kind, quantity, unit, rate, evidence, Environment.UserName, reason, false);
        }, "Confirm recommended scope and price");
    }

    public async Task DeleteCustomBreakdownTemplateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        RequireProductiveAccess();
        RequireCommercialFeature(CommercialFeature.CompanyTemplate);
        await _customTemplates.DeleteAsync(id, cancellationToken);
        // The project keeps pointing at the deleted template only when it was the active one; its
        // identifier and placement are cleared and pricing authority falls back to the built-in
        // breakdown (RalviNoStandard, the authority the dock and the option 2 exporter read).
        if (State.CustomBreakdownTemplate?.TemplateId == id)
        {
            State.CustomBreakdownTemplate.TemplateId = null;
            State.CustomBreakdownTemplate.PlacementPlan = null;
            State.CustomBreakdownTemplate.Authority = BreakdownPricingAuthority.RalviNoStandard;
        }
        // The refresh runs before saving, so the template list no longer shows the deleted entry,
        // and the save persists any cleared template fields.
        await RefreshCustomBreakdownTemplatesAsync(cancellationToken);
        await SaveStateAsync();
    }
}
