/*
 * Removes or copies a cost component in the item's engineering analysis through the view model's
 * apply call, awaiting it before rebuilding the rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class ComplexBreakdownWorkspaceControl
{
    private async Task RemoveComponentAsync(EngineeringCostComponent component)
    {
        await _vm.ApplyEngineeringAnalysisAsync(_item, a => EngineeringPriceAnalysisService.RemoveComponent(a, component.Id, Environment.UserName), "Remove component");
        RefreshRows();
    }

    private async Task DuplicateComponentAsync(EngineeringCostComponent component)
    {
        // The copy gets a new id, an empty scope, Draft participation, no base-rate replacement
        // and the current user as engineer.
        await _vm.ApplyEngineeringAnalysisAsync(_item, a => EngineeringPriceAnalysisService.AddComponent(a, component with { Id = Guid.NewGuid(), ScopeId = "", Participation = EngineeringCostParticipation.Draft, ReplacesBaseRate = false, Engineer = Environment.UserName }), "Duplicate component as draft");
        // Draft rows are shown so the new copy is visible.
        _showDrafts = true;
        RefreshRows();
    }
}
