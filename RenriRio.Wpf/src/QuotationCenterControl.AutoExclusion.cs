// Kept out of the build: the RFQ-family auto-exclusion clause of FilterScopeRows and
// RefreshRecommendationsAsync (.VendorSelection). It belongs to a version that exists nowhere:
// RfqFamilyService.ShouldExcludeAutomatically, ProcurementScope.DynamicFamilyId,
// RfqWorkspaceContext.FamilyOverrides (with ScopeId) and ProcurementLine.IncludeInAnalysis are in
// no file, and which families or lines the rule leaves out can't be worked out from the callers.
// The quotation flow works without it: every line of every built scope is shown and offered for
// vendor recommendations.
using RenriRio.Core.Procurement;

namespace RenriRio.Wpf;
public sealed partial class QuotationCenterControl
{
    void FilterScopeRows(bool queueRecommendations = true)
    {
        var context = _viewModel.State.Procurement.CurrentRfq;
        // A family that is excluded automatically stays hidden unless the current RFQ has an
        // override for its scope. With no RFQ context, every such family is hidden.
        var rows = _scopes.Where(s => !(RfqFamilyService.ShouldExcludeAutomatically(s.DynamicFamilyId)
            && (context is null || context.FamilyOverrides.All(o => o.ScopeId != s.DynamicFamilyId))))
            .SelectMany(s => s.Lines).Where(l => l.IncludeInAnalysis);
    }
    async Task RefreshRecommendationsAsync()
    {
        var state = _viewModel.State;
        // This uses the same visibility rule as the scope grid. A null RFQ compares as not-false,
        // so automatic exclusions apply when no RFQ exists.
        var visibleScopes = _scopes.Where(scope => !(RfqFamilyService.ShouldExcludeAutomatically(scope.DynamicFamilyId)
                && state.Procurement.CurrentRfq?.FamilyOverrides.All(item => item.ScopeId != scope.DynamicFamilyId) != false)).ToArray();
        // From the same method: that version's recommendation call, one Recommend over all eligible scopes with the
        // included and visible ones (no such overload exists; CountryAwareManufacturerVendorEngine.Recommend takes one
        // scope). .VendorSelection asks LoadRecommendations (.Recommendations.cs), which runs the engine per scope.
        var scopes = visibleScopes.Where(scope => scope.VendorRecommendationEligible).ToArray();
            var intelligence = new VendorIntelligenceData
            {
                CountryComplianceProfiles = state.Procurement.Intelligence.CountryComplianceProfiles,
                Manufacturers = state.Procurement.Intelligence.Manufacturers,
                Capabilities = state.Procurement.Intelligence.Capabilities.Concat(_sessionCapabilities).ToList(),
                Channels = state.Procurement.Intelligence.Channels,
                ProjectApprovals = state.Procurement.Intelligence.ProjectApprovals
            };
            var service = new CountryAwareManufacturerVendorEngine(state.Vendors.Concat(_sessionVendors).ToArray(), intelligence);
            var rows = await Task.Run(() => service.Recommend(scopes, included, market, visibleScopes, project: project), token);
    }
}
