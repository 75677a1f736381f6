/*
 * Handles three procurement actions: creating an RFQ revision, creating a new RFQ package and
 * saving a supplier. Each runs its work inside ExecuteAsync. A failed precondition is reported by
 * returning a faulted task rather than by throwing. Both RFQ actions need a project that isn't
 * solution-locked and a takeoff workspace whose state is ACCEPTED. New packages also need a fully
 * reconciled structural BOQ and no quantity element still under review.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    private async void CreateRevision_Click(object sender, RoutedEventArgs e)
    {
        // A revision needs an RFQ selected in the grid; without one the user is prompted and
        // nothing runs.
        if (RfqsGrid.SelectedItem is not RfqRecord original)
        { ShowSelectRfq(); return; }
        await ExecuteAsync(() =>
        {
            if (_viewModel.State.ProjectLifecycle == ProjectLifecycleState.SolutionLocked) return Task.FromException(new InvalidOperationException(_localization.Language == AppLanguage.Arabic ? "المشروع مؤمن بحالة محمية. أعد تحميل مالك الرأي المعتمد للحل من مركز مزامنة الحل." : "This project is secured in protected state. Reload the approved solution owner from Solution Sync Center."));
            // The state match ignores case, so "accepted" also passes. A missing workspace fails
            // the same way.
            if (_viewModel.State.TreeTakeoffWorkspace is null || !string.Equals(_viewModel.State.TreeTakeoffWorkspace.State, "ACCEPTED", StringComparison.OrdinalIgnoreCase)) return Task.FromException(new InvalidOperationException(_localization.Language == AppLanguage.Arabic ? "سلطة الكميات المعتمدة مفقودة أو ليست بحالة مقبولة. أعد فتح مشروع صالح أو أعد تحميل المحصلة المعتمدة من الهندسة." : "Accepted quantity authority is missing or not in an accepted state. Reopen a valid project or reload the engineering-approved solution."));
            // The revision gets a zero value, a due date 21 days after today's local date and an
            // empty text. It is appended, so the previous record stays in the list.
            var revision = RfqScopeBuilder.CreateRevision(original, _viewModel.State.RfqRecords, 0m, DateTime.Today.AddDays(21), string.Empty);
            _viewModel.State.RfqRecords.Add(revision);
            RefreshAll();
            _interaction.Info($"RFQ revision {revision.RevisionNumber} created. The previous revision has been preserved.", "MEP RalviNo");
            return Task.CompletedTask;
        });
    }

    private async void CreateRfq_Click(object sender, RoutedEventArgs e) => await ExecuteAsync(() =>
    {
        // If the mail-center request returns false, the action ends quietly with a completed task.
        if (!RequestRfqMailCenter())
            return Task.CompletedTask;
        if (_viewModel.State.ProjectLifecycle == ProjectLifecycleState.SolutionLocked) return Task.FromException(new InvalidOperationException(_localization.Language == AppLanguage.Arabic ? "المشروع مؤمن بحالة محمية. أعد تحميل مالك الرأي المعتمد للحل من مركز مزامنة الحل." : "This project is secured in protected state. Reload the approved solution owner from Solution Sync Center."));
        if (_viewModel.State.TreeTakeoffWorkspace is null || !string.Equals(_viewModel.State.TreeTakeoffWorkspace.State, "ACCEPTED", StringComparison.OrdinalIgnoreCase)) return Task.FromException(new InvalidOperationException(_localization.Language == AppLanguage.Arabic ? "سلطة الكميات المعتمدة مفقودة أو ليست بحالة مقبولة. أعد فتح مشروع صالح أو أعد تحميل المحصلة المعتمدة من الهندسة." : "Accepted quantity authority is missing or not in an accepted state. Reopen a valid project or reload the engineering-approved solution."));
        if (_viewModel.State.TreeTakeoffWorkspace.ReconciliationState != StructuralBoqReconciliationState.FullyReconciled || _viewModel.State.TreeTakeoffWorkspace.FullyReconciled is null) return Task.FromException(new InvalidOperationException("RFQ packages require a fully reconciled structural BOQ."));
        var active = _viewModel.State.MechanicalItems.Concat(_viewModel.State.ElectricalItems)
            .Where(i => i.QuantityWorkspace is not null).Select(i => i.QuantityWorkspace!).ToArray();
        // Item quantity workspaces and every drawing element are checked together. One element in
        // review, or with any open issue, blocks the whole package.
        if (active.Concat(_viewModel.State.Drawings.SelectMany(d => d.Elements))
            .Any(e => e.State == QuantityElementState.InReview || e.ReviewIssues.Count > 0))
            return Task.FromException(new InvalidOperationException("Purchase scope is not released. Resolve all blocking quantity issues, engineer reviews, units, assumptions and nested structural-element scope before creating or updating an RFQ."));
        // The role test doesn't depend on the vendor, so for any role other than Management,
        // Procurement or Admin the list is empty. Names are deduplicated ignoring case ("Alpha"
        // and "ALPHA" give one entry) and capped at 1,000.
        var vendors = _viewModel.State.Vendors.Where(v => v.Status == VendorStatus.Active && _viewModel.State.CurrentRole is EngineerRole.Management or EngineerRole.Procurement or EngineerRole.Admin).Select(v => v.SupplierName).Distinct(StringComparer.OrdinalIgnoreCase).Take(1000).ToArray();
        var result = _interaction.CreateRfqPackage(_viewModel.State, _viewModel.CurrentEngineerIdentity, vendors);
        if (!result.Confirmed) return Task.CompletedTask;
        if (result.SelectedVendorIds.Count > 1000) return Task.FromException(new InvalidOperationException("RFQ package supplier selection cannot exceed 1,000 vendors."));
        var escapedFolder = EscapeCsvFormula(result.PackageFolder);
        // The folder is rejected when it is blank or when formula escaping would alter it in any
        // way.
        if (string.IsNullOrWhiteSpace(result.PackageFolder) || !string.Equals(escapedFolder, result.PackageFolder, StringComparison.Ordinal)) return Task.FromException(new InvalidOperationException("Choose a concrete, non-formula export folder."));
        // Returning the creation task lets ExecuteAsync await it, so its failures go the same way
        // as the checks above.
        return _viewModel.CreateTreeRfqAsync(result.Discipline, result.Package, result.ResponseDateUtc, result.SelectedVendorIds,
            _localization.Language is AppLanguage.Arabic ? "حزمة RFQ من مساحة عمل الكميات" : "RFQ package", result.PackageFolder, _viewModel.CurrentEngineerIdentity);
    });
    private async void SaveVendor_Click(object sender, RoutedEventArgs e)
    {
        // This is checked before ExecuteAsync, so an empty name only shows a message.
        if (string.IsNullOrWhiteSpace(VendorNameBox.Text))
        { _interaction.Info("Supplier name is required.", "MEP RalviNo"); return; }
        await ExecuteAsync(async () =>
        {
            // The discipline is Electrical when the box reads the Arabic label or "Electrical" in
            // any case; any other text saves as Mechanical. An unset Preferred box counts as
            // false.
            await _viewModel.SaveVendorAsync(_editingVendor, VendorNameBox.Text, VendorDisciplineBox.Text == "كهرباء" || VendorDisciplineBox.Text.Equals("Electrical", StringComparison.OrdinalIgnoreCase)
                ? MepDiscipline.Electrical : MepDiscipline.Mechanical, VendorPackageBox.Text, VendorBrandsBox.Text,
                VendorEmailBox.Text, VendorPhoneBox.Text, VendorCountryBox.Text, VendorPreferredCheck.IsChecked == true);
            // Runs only after the awaited save completes without throwing.
            RefreshAll();
            _interaction.Info("Actual supplier record saved in the Vendor Database.", "MEP RalviNo");
        });
    }
}
