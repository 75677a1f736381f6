/*
 * Handles the quotation center's selection and filter events, keeping dependent grids and
 * selectors in step with the current RFQ, quotation or vendor. The RFQ and comparison handlers do
 * nothing while _refreshing is set, so reloads done in code do not trigger rebuilds. Picking a
 * quotation moves the comparison selector to its RFQ, and that selector's handler rebuilds the
 * _comparison rows. Shared helpers build vendor filters from combo box Tag values, name export
 * files, merge audit trails into one history, and run async work behind the RFQ mail center
 * feature check while the control is disabled.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    /// <summary>
    /// Runs the feature check first; the folder must be set and still exist on disk, otherwise the
    /// user gets a message instead.
    /// </summary>
    private void OpenVendorExportFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!RequestRfqMailCenter())
            return;
        if (string.IsNullOrWhiteSpace(_viewModel.State.LastExportFolder) ||
            !Directory.Exists(_viewModel.State.LastExportFolder))
            _interaction.Info("No Vendor List export folder has been selected yet. Choose a folder and export first.", "MEP RalviNo");
        else
            _interaction.OpenFolder(_viewModel.State.LastExportFolder);
    }
    private void RfqsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_refreshing) UpdateRfqReview(); }
    /// <summary>
    /// A cleared selection or a non-RFQ item yields null, which empties the breakdown grid.
    /// </summary>
    private void RfqItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        QuantityBreakdownGrid.ItemsSource = (RfqItemsGrid.SelectedItem as RfqItemRecord)?.QuantityBreakdown;

    private void QuotationsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting the selector raises ComparisonRfqSelector_SelectionChanged, which rebuilds the
        // comparison; if no RFQ has the quote's RfqId the selector gets null and the comparison is
        // simply cleared.
        if (QuotationsGrid.SelectedItem is not SupplierQuotationRecord quote) return;
        ComparisonRfqSelector.SelectedItem = _viewModel.State.Rfqs.FirstOrDefault(item => item.Id == quote.RfqId);
        QuotationStatusSelector.SelectedItem = quote.Status;
    }
    private void ComparisonRfqSelector_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_refreshing) BuildComparison(); }
    private void RfqFilter_Changed(object sender, SelectionChangedEventArgs e) { }
    /// <summary>
    /// IsLoaded skips filter events raised while the control is still being built.
    /// </summary>
    private void VendorFilter_Changed(object sender, EventArgs e) { if (!_refreshing && IsLoaded) ApplyVendorFilter(); }
    private void VendorsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VendorsGrid.SelectedItem is VendorRecord vendor) LoadVendorEditor(vendor);
    }

    /// <summary>
    /// With no RFQ selected, the item grids are cleared and every active vendor is offered;
    /// otherwise only vendors matching the RFQ's discipline and package are offered. The first item
    /// and first vendor are preselected.
    /// </summary>
    private void UpdateRfqReview()
    {
        var rfq = RfqsGrid.SelectedItem as RfqRecord;
        RfqItemsGrid.ItemsSource = rfq?.Items;
        QuantityBreakdownGrid.ItemsSource = rfq?.Items.FirstOrDefault()?.QuantityBreakdown;
        RfqStatusSelector.SelectedItem = rfq?.Status;
        if (rfq?.Items.Count > 0) RfqItemsGrid.SelectedIndex = 0;
        var matches = rfq is null
            ? _viewModel.State.Vendors.Where(item => item.IsActive)
            : MatchingVendors(rfq);
        // ToArray fixes the vendor list so the selector does not re-run the query.
        RfqVendorSelector.ItemsSource = matches.ToArray();
        if (RfqVendorSelector.Items.Count > 0) RfqVendorSelector.SelectedIndex = 0;
    }

    /// <summary>
    /// A quote is included when it belongs to this RFQ, or when it shares the RFQ's batch and its
    /// own RFQ has the same ProcurementScopeKey. Rows are ordered by supplier, newest revision
    /// first; for example A rev 2, A rev 1, then B rev 1.
    /// </summary>
    private void BuildComparison()
    {
        _comparison.Clear();
        if (ComparisonRfqSelector.SelectedItem is not RfqRecord rfq) return;
        var quotes = _viewModel.State.SupplierQuotations
            .Where(item => item.RfqId == rfq.Id ||
                (rfq.BatchId.HasValue && item.BatchId == rfq.BatchId
                && _viewModel.State.Rfqs.Any(r => r.Id == item.RfqId && r.ProcurementScopeKey == rfq.ProcurementScopeKey)))
            .OrderBy(item => item.SupplierName).ThenByDescending(item => item.Revision);
        foreach (var quote in quotes)
            foreach (var line in quote.Lines)
            {
                // Quote lines from sibling RFQs in the batch usually find no item here and keep
                // their own description.
                var rfqLine = rfq.Items.FirstOrDefault(candidate => candidate.Id == line.RfqItemId);
                _comparison.Add(new ComparisonLineView(quote, line, rfqLine?.ExportDescription ?? line.Description)
                {
                    LogoKey = LogoKeyForVendor(quote.VendorId)
                });
            }
    }

    /// <summary>
    /// Empty package text on either side matches everything; otherwise either text must contain the
    /// other, ignoring case. For example, a scope of "HVAC Ducting" matches the package "ducting".
    /// </summary>
    private IEnumerable<VendorRecord> MatchingVendors(RfqRecord rfq)
    {
        return _viewModel.State.Vendors.Where(vendor => vendor.IsActive && vendor.Discipline == rfq.Discipline &&
            (string.IsNullOrWhiteSpace(vendor.PackageScope) || string.IsNullOrWhiteSpace(rfq.Package) ||
             vendor.PackageScope.Contains(rfq.Package, StringComparison.OrdinalIgnoreCase) ||
             rfq.Package.Contains(vendor.PackageScope, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Any other Tag, or no selection, falls back to Mechanical.
    /// </summary>
    private MepDiscipline SelectedDiscipline() =>
        (DisciplineSelector.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Electrical"
            ? MepDiscipline.Electrical : MepDiscipline.Mechanical;

    /// <summary>
    /// Tags other than those listed, or no selection, leave Discipline and IsActive null; the text
    /// boxes are passed as typed.
    /// </summary>
    private VendorExportFilter VendorFilter()
    {
        return new VendorExportFilter
        {
            Discipline = (VendorDisciplineFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
            {
                "Mechanical" => MepDiscipline.Mechanical,
                "Electrical" => MepDiscipline.Electrical,
                _ => null
            },
            Package = VendorPackageFilter.Text,
            Country = VendorCountryFilter.Text,
            Brand = VendorBrandFilter.Text,
            IsActive = (VendorStatusFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
            {
                "Active" => true,
                "Inactive" => false,
                _ => null
            }
        };
    }

    private void ApplyVendorFilter()
    {
        var vendors = QuotationTemplateExporter.ApplyFilter(_viewModel.State.Vendors, VendorFilter());
        VendorsGrid.ItemsSource = vendors;
    }

    /// <summary>
    /// Keeps the record in _editingVendor before copying its fields. Index 1 means Electrical and 0
    /// anything else, and the job title is empty when there is no PrimaryContact.
    /// </summary>
    private void LoadVendorEditor(VendorRecord vendor)
    {
        _editingVendor = vendor;
        VendorNameBox.Text = vendor.SupplierName; VendorCodeBox.Text = vendor.VendorCode;
        VendorDisciplineBox.SelectedIndex = vendor.Discipline == MepDiscipline.Electrical ? 1 : 0;
        VendorPackageBox.Text = vendor.PackageScope; VendorBrandsBox.Text = vendor.Brands;
        VendorContactBox.Text = vendor.ContactPerson; VendorJobTitleBox.Text = vendor.PrimaryContact?.JobTitle ?? string.Empty;
        VendorEmailBox.Text = vendor.Email; VendorMobileBox.Text = vendor.Mobile;
        VendorTelephoneBox.Text = vendor.Telephone; VendorWebsiteBox.Text = vendor.Website;
        VendorCountryBox.Text = vendor.Country; VendorCityBox.Text = vendor.City;
        VendorAddressBox.Text = vendor.Address; VendorCurrencyBox.Text = vendor.Currency;
        VendorPaymentBox.Text = vendor.PaymentTerms; VendorDeliveryBox.Text = vendor.TypicalDeliveryPeriod;
        VendorValidityBox.Text = vendor.QuotationValidity; VendorNotesBox.Text = vendor.Notes;
        VendorActiveBox.IsChecked = vendor.IsActive;
    }
    /// <summary>
    /// Resets to defaults: index 0 discipline, EGP currency, active checked; _editingVendor is left
    /// unchanged.
    /// </summary>
    private void ClearVendorEditor()
    {
        VendorNameBox.Clear(); VendorCodeBox.Clear(); VendorDisciplineBox.SelectedIndex = 0;
        VendorPackageBox.Clear(); VendorBrandsBox.Clear(); VendorContactBox.Clear();
        VendorJobTitleBox.Clear(); VendorEmailBox.Clear(); VendorMobileBox.Clear();
        VendorTelephoneBox.Clear(); VendorWebsiteBox.Clear(); VendorCountryBox.Clear();
        VendorCityBox.Clear(); VendorAddressBox.Clear(); VendorCurrencyBox.Text = "EGP";
        VendorPaymentBox.Clear(); VendorDeliveryBox.Clear(); VendorValidityBox.Clear();
        VendorNotesBox.Clear(); VendorActiveBox.IsChecked = true;
    }

    private void ShowSelectRfq() => _interaction.Info("Select an RFQ first.", "MEP RalviNo");

    /// <summary>
    /// The revision is padded to two digits, and the supplier name is used when the vendor code is
    /// empty. Reference "RFQ/12", revision 3 and supplier "North:Supply" give
    /// "RFQ-12-R03-North-Supply.xlsx".
    /// </summary>
    private static string RfqFileName(RfqRecord rfq, VendorRecord vendor)
        => $"{SafeFile(rfq.Reference)}-R{rfq.Revision:00}-{SafeFile(vendor.VendorCode.Length > 0 ? vendor.VendorCode : vendor.SupplierName)}.xlsx";

    /// <summary>
    /// Each character invalid in a file name becomes '-', then the result is trimmed; a null or
    /// blank result becomes "MEP".
    /// </summary>
    private static string SafeFile(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new string((value ?? string.Empty).Select(c => invalid.Contains(c) ? '-' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "MEP" : clean;
    }

    /// <summary>
    /// Procurement, batch and vendor entries are all labelled "Procurement" with no reference. RFQ
    /// and quotation entries carry their own reference, and rate applications become RATE_APPLIED
    /// rows. Everything is sorted newest first.
    /// </summary>
    private static IReadOnlyList<AuditRow> BuildHistory(ProjectState state)
    {
        var rows = new List<AuditRow>();
        rows.AddRange(state.Procurement.Audit.Concat(state.Procurement.Batches.SelectMany(b => b.Audit))
            .Concat(state.Vendors.SelectMany(v => v.AuditTrail))
            .Select(a => new AuditRow(a.TimestampUtc, "Procurement", "", a.Action, a.User, a.Details)));

        foreach (var rfq in state.Rfqs)
            rows.AddRange(rfq.AuditTrail.Select(audit => new AuditRow(
                audit.TimestampUtc, "RFQ", rfq.Reference, audit.Action, audit.User, audit.Details)));
        foreach (var quote in state.SupplierQuotations)
            rows.AddRange(quote.AuditTrail.Select(audit => new AuditRow(
                audit.TimestampUtc, "Quotation", quote.QuotationReference, audit.Action, audit.User, audit.Details)));

        rows.AddRange(state.QuotationRateApplications.Select(item => new AuditRow(
            item.AppliedAtUtc, "Rate", item.QuotationReference, "RATE_APPLIED", item.AppliedBy,
            $"{item.SelectedRate:N2} {item.OriginalCurrency}; {item.ItemDescription}; {Path.GetFileName(item.QuotationFile)}")));

        return rows.OrderByDescending(item => item.Timestamp).ToArray();
    }

    private bool RequestRfqMailCenter()
        => _viewModel.RequestCommercialFeature(Wpf.CommercialAccess.CommercialFeature.RfqMailCenter);

    /// <summary>
    /// If the feature check fails, the action never runs. The whole control is disabled so it
    /// cannot be started twice. Any exception is shown as a message, and the finally block
    /// re-enables the control even after a failure.
    /// </summary>
    private async Task ExecuteAsync(Func<Task> action)
    {
        if (!RequestRfqMailCenter()) return;
        try { IsEnabled = false; await action(); }
        catch (Exception ex) { _interaction.Info(ex.Message, "MEP RalviNo — Quotation Center"); }
        finally { IsEnabled = true; }
    }

}
