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
    private bool IsPendingScope(ScopeAddOn scope)
    {
        var state = scope.Status;
        // Only name-only or review-pending scopes can be pending; such a scope stops being pending
        // once an included component carries its Id.
        var pending = state is ScopeAddOnStatus.NameOnly or ScopeAddOnStatus.RequiresEngineerReview;
        if (!pending)
            return false;
        var analysis = _item.EngineeringAnalysis;
        return analysis is null || !analysis.Components.Any(component =>
            component.ScopeId == scope.Id &&
            component.Participation == EngineeringCostParticipation.IncludedInBoq);
    }

    private async Task SaveComponentAsync()
    {
        // The system override is applied only when the text differs, so saving does not record an
        // unchanged correction.
        if (_system.Text != _item.System)
            await _vm.ApplyEngineeringOverrideAsync(_item, EngineeringOverrideField.System,
                _system.Text, "Engineer corrected system in the workstation", false);
        _vm.ApplyTenderValues([
            new TenderValueEdit(_item, nameof(BoqItem.TenderDescription), _description.Text),
            new TenderValueEdit(_item, nameof(BoqItem.TenderNotes), _notes.Text)
        ], "Working description and notes");
        // State is saved after both edits so one save covers the override and the tender values.
        await _vm.SaveStateAsync();
        RefreshFamilies();
        CloseComponentForm();
    }

    private void TypeEdit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Basis index 2 takes its quantity from the analysis's final applied value, so the field
        // is read-only and mirrors that value, blank when there is none.
        _quantity.IsEnabled = _basis.SelectedIndex != 2;
        if (_basis.SelectedIndex == 2)
            _quantity.Text = _item.EngineeringAnalysis?.FinalAppliedValue?.ToString("0.############################") ?? "";
    }
    private async void ApplyComponent_Click(object sender, RoutedEventArgs e)
    {
        await Run(async () =>
        {
            // Confirmation needs the accepted box ticked plus a price reference and reason;
            // otherwise nothing is parsed or sent.
            if (_accepted.IsChecked != true || string.IsNullOrWhiteSpace(_reference.Text)
                || string.IsNullOrWhiteSpace(_reason.Text))
                throw new ArgumentException(L(
                    "Confirm the scope and provide its price reference and reason.",
                    "اعتمد النطاق وسجل مرجع السعر والسبب."));
            var quantity = Parse(_quantity.Text);
            var rate = Parse(_rate.Text);
            var factor = Parse(_factor.Text);
            // A scope add-on is confirmed with quantity already multiplied by the factor, e.g. 12
            // × 1.5 sends 18, while a plain component stores quantity and factor separately.
            if (_scope is not null)
                await _vm.ConfirmTenderScopePriceAsync(_item, _scope,
                    (EngineeringCostKind)_kind.SelectedItem!, quantity * factor,
                    _unit.Text, rate, ManualEvidence(_reference.Text), _reason.Text);
            else
            {
                // A new component starts from a default record; an edited one keeps its Id and any
                // fields not set here. Participation stays Excluded only if it already was, so
                // editing never re-includes an excluded component.
                var component = (_existing ?? new EngineeringCostComponent()) with
                {
                    Name = _name.Text.Trim(), Kind = (EngineeringCostKind)_kind.SelectedItem!,
                    Participation = _existing?.Participation == EngineeringCostParticipation.Excluded
                        ? EngineeringCostParticipation.Excluded : EngineeringCostParticipation.IncludedInBoq,
                    UsesBoqQuantity = _basis.SelectedIndex == 0,
                    UsesAnalysisQuantity = _basis.SelectedIndex == 2,
                    FixedQuantity = _basis.SelectedIndex == 2
                        ? _existing?.FixedQuantity ?? Decimal.Zero : quantity,
                    QuantityFactor = factor, Unit = _unit.Text.Trim(), UnitRate = rate,
                    ReplacesBaseRate = _replaces.IsChecked == true, PriceEvidence = ManualEvidence(_reference.Text),
                    AdditionalScopeReason = _reason.Text.Trim(), QuantityBasis = _reason.Text.Trim(),
                    Engineer = Environment.UserName, ApprovedAtUtc = DateTimeOffset.UtcNow
                };
                await _vm.ApplyEngineeringAnalysisAsync(_item, item =>
                {
                    // A component that replaces the base rate goes through the assembly service
                    // rather than being added beside the base rate.
                    if (component.ReplacesBaseRate)
                        EngineeringAssemblyService.ConfirmIncludedComponent(item, component);
                    else EngineeringPriceAnalysisService.AddComponent(item, component);
                }, "Confirm component scope and cost");
            }
            _showDrafts = false;
            CloseComponentForm();
            RefreshRows();
        });
    }
    private async void ConfirmNameOnly_Click(object sender, RoutedEventArgs e)
        => await RefusalAsync(ScopeAddOnStatus.NameOnly);
    private async void ConfirmIncluded_Click(object sender, RoutedEventArgs e)
        => await RefusalAsync(ScopeAddOnStatus.IncludedByBoq);
    private async System.Threading.Tasks.Task RefusalAsync(ScopeAddOnStatus state)
    {
        await Run(async () =>
        {
            // A refusal must record why, or which item already covers the scope.
            if (string.IsNullOrWhiteSpace(_reason.Text))
                throw new ArgumentException("Record the reason or covering item reference.");
            await _vm.ConfirmScopeDecisionAsync(_item, _scope!.Id,
                new ScopeEngineerDecision(state, false, null, null, null, _reason.Text, _reason.Text,
                    true, false, Environment.UserName, DateTimeOffset.UtcNow));
            CloseComponentForm();
        });
    }

    private async Task RemoveComponentAsync(EngineeringCostComponent component)
    {
        await _vm.ApplyEngineeringAnalysisAsync(_item, a => EngineeringPriceAnalysisService.RemoveComponent(a, component.Id, Environment.UserName), "Remove component");
        RefreshRows();
    }

    private async Task DuplicateComponentAsync(EngineeringCostComponent component)
    {
        // The copy gets a new Id, no scope link and Draft participation, so it does not count
        // toward the cost until confirmed, and it never replaces the base rate.
        await _vm.ApplyEngineeringAnalysisAsync(_item, a => EngineeringPriceAnalysisService.AddComponent(a, component with { Id = Guid.NewGuid(), ScopeId = "", Participation = EngineeringCostParticipation.Draft, ReplacesBaseRate = false, Engineer = Environment.UserName }), "Duplicate component as draft");
        // Drafts are shown so the new copy is visible straight after duplication.
        _showDrafts = true;
        RefreshRows();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_group?.Tag is ScopeAddOn scope) OpenAddOn(scope);
        else OpenEngineeringReview();
    }

    private void SourceTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        => _openSource.IsEnabled = _sourceTree.SelectedItem is TreeViewItem { Tag: SourceOccurrence };
}
