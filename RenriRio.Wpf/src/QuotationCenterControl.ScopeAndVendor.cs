/*
 * Holds two button handlers for the quotation center. The first builds an RFQ from the chosen
 * discipline, package, currency and due date, adds it to the shared view-model state, saves it,
 * and then reports any validation issues. The second copies the vendor form into a new or
 * currently edited vendor record, updates its primary contact, and saves it through the registry
 * and the view model. Each handler calls RefreshAll after saving, so the grids rebind before the
 * new item is selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input.StylusPlugIns;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Organization;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.ViewModels;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    private async void OnCreateScopeAndRfq(object sender, RoutedEventArgs e)
    {
        var discipline = SelectedDiscipline();
        var packageName = PackageBox.Text.Trim();
        // Falls back to "EGP" when no currency item is selected or it has no content.
        var currency = (CurrencySelector.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                       ?? "EGP";
        // An empty date picker gives a null due date rather than a default date.
        var due = DueDatePicker.SelectedDate is { } d
            ? new DateTimeOffset(d)
            : (DateTimeOffset?)null;

        var rfq = _scopeBuilder.Build(
            state: _viewModel.State,
            discipline: discipline,
            package: packageName,
            currency: currency,
            dueDate: due);
        // The RFQ is added and saved before the grid refresh, so RfqsGrid can select it once it
        // rebinds.
        _viewModel.State.Rfqs.Add(rfq);
        await _viewModel.SaveStateAsync();
        RefreshAll();
        RfqsGrid.SelectedItem = rfq;
        CenterTabs.SelectedItem = RfqsTab;

        // Validation runs after saving, so an RFQ with issues is still stored; the issues only
        // change the message shown.
        var issues = RenriRio.Core.UseCases.RfqScopeBuilder.Validate(rfq);
        _interaction.Info(
            issues.Count == 0
                ? $"RFQ {rfq.Reference} is ready with {rfq.Items.Count:N0} procurement item(s)."
                : $"RFQ {rfq.Reference} was saved as Draft. Review the following before export:\n\n{string.Join("\n", issues)}",
            "MEP RalviNo — RFQ scope");
    }
    private async void OnSaveVendor(object sender, RoutedEventArgs e)
    {
        // A null _editingVendor means the form is creating a new vendor.
        var vendor = _editingVendor ?? new VendorRecord();
        vendor.SupplierName = VendorNameBox.Text.Trim();
        vendor.VendorCode = VendorCodeBox.Text.Trim();
        // Any tag other than "Electrical", including no selection, gives Mechanical.
        vendor.Discipline = (VendorDisciplineBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() == "Electrical"
            ? MepDiscipline.Electrical : MepDiscipline.Mechanical;
        vendor.PackageScope = VendorPackageBox.Text.Trim();
        vendor.Brands = VendorBrandsBox.Text.Trim();
        vendor.Country = VendorCountryBox.Text.Trim();
        vendor.City = VendorCityBox.Text.Trim();
        vendor.Address = VendorAddressBox.Text.Trim();
        vendor.Website = VendorWebsiteBox.Text.Trim();
        // A blank box gives "EGP"; otherwise the value is trimmed and upper-cased, so " usd "
        // becomes "USD".
        vendor.Currency = string.IsNullOrWhiteSpace(VendorCurrencyBox.Text) ? "EGP" : VendorCurrencyBox.Text.Trim().ToUpperInvariant();
        vendor.PaymentTerms = VendorPaymentBox.Text.Trim();
        vendor.TypicalDeliveryPeriod = VendorDeliveryBox.Text.Trim();
        vendor.QuotationValidity = VendorValidityBox.Text.Trim();
        vendor.Notes = VendorNotesBox.Text.Trim();
        vendor.IsActive = VendorActiveBox.IsChecked == true;
        vendor.UpdatedAtUtc = DateTimeOffset.UtcNow;
        var contact = vendor.PrimaryContact ?? new VendorContact { IsPrimary = true };
        contact.Name = VendorContactBox.Text.Trim();
        contact.JobTitle = VendorJobTitleBox.Text.Trim();
        // This comparison must run before the contact fields are overwritten below. A changed
        // email, mobile or telephone marks the contact as an engineer entry and adds an audit
        // entry holding the new email.
        if (contact.Email != VendorEmailBox.Text.Trim() || contact.Mobile != VendorMobileBox.Text.Trim() || contact.Telephone != VendorTelephoneBox.Text.Trim())
        {
            contact.Evidence = VendorContactPolicy.EngineerEntry();
            contact.ManualOverride = true;
            vendor.AuditTrail.Add(new QuotationAuditEntry
            {
                Action = "CONTACT_CHANGED_REQUIRES_VERIFICATION",
                Details = VendorEmailBox.Text.Trim()
            });
        }
        contact.Email = VendorEmailBox.Text.Trim();
        contact.Mobile = VendorMobileBox.Text.Trim();
        contact.Telephone = VendorTelephoneBox.Text.Trim();
        // Stops a reused primary contact from being added a second time.
        if (!vendor.Contacts.Contains(contact)) vendor.Contacts.Add(contact);
        if (_editingVendor is null)
        {
            vendor.CreatedAtUtc = DateTimeOffset.UtcNow;
            _viewModel.State.Vendors.Add(vendor);
        }
        vendor.ManualOverride = true;
        // A contact whose evidence source is still Unknown is given engineer-entry evidence before
        // saving.
        if (contact.Evidence.SourceKind == VendorSourceKind.Unknown) contact.Evidence = VendorContactPolicy.EngineerEntry();
        await _registry.SaveVendorAsync(vendor, _viewModel.State.Procurement.Intelligence);
        await _viewModel.SaveStateAsync();
        // Keeping the saved vendor as _editingVendor makes a second save update this record
        // instead of adding another one.
        _editingVendor = vendor;
        RefreshAll();
        VendorsGrid.SelectedItem = vendor;
    }
}
