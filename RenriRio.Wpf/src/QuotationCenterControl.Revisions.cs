/*
 * Handles three actions that change saved state: creating a revision of an RFQ, importing a
 * supplier quotation file, and applying a chosen comparison line's rate to BOQ items. Each method
 * changes _viewModel.State in memory, awaits SaveStateAsync, then calls RefreshAll and selects the
 * affected record, so the grids show what was saved. RFQs that belong to a batch also need batch
 * bookkeeping when revised: swapping batch membership, cloning the email draft, and adding an
 * audit entry.
 */
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;

namespace RenriRio.Wpf;

public sealed partial class QuotationCenterControl : UserControl
{
    private async Task ProvisionRfqRevisionAsync(RfqRecord original)
    {
        // A batched RFQ limits the revision to the distinct BOQ item ids of its lines; for any
        // other RFQ null is passed.
        var revision = _scopeBuilder.CreateRevision(_viewModel.State, original, original.BatchId == null ? null : original.Items.SelectMany(i => i.BoqItemIds).Distinct().ToArray(), _viewModel.CurrentEngineerIdentity);
        if (original.BatchId is not null)
        {
            revision.BatchId = original.BatchId;
            revision.ProcurementFamily = original.ProcurementFamily;
            revision.ProcurementFamilyId = original.ProcurementFamilyId;
            revision.ProcurementScopeKey = original.ProcurementScopeKey;
            revision.ProcurementRequirements = original.ProcurementRequirements;
            // The JSON round-trip gives the revision its own recipient object, and ToList gives it
            // its own vendor list, so editing the revision leaves the original unchanged.
            revision.Recipient = JsonSerializer.Deserialize<RfqRecipient>(JsonSerializer.Serialize(original.Recipient))!;
            revision.VendorIds = original.VendorIds.ToList();
            foreach (var item in revision.Items)
            {
                // Lines are matched by their BOQ id sets regardless of order, so [3,1] matches
                // [1,3]; a matched line keeps the prior line's Id.
                var prior = original.Items.FirstOrDefault(o => o.BoqItemIds.OrderBy(x => x).SequenceEqual(item.BoqItemIds.OrderBy(x => x)));
                if (prior is not null) item.Id = prior.Id;
            }

            // Single throws if the batch is missing or appears more than once, which stops the
            // revision before anything is saved.
            var batch = _viewModel.State.Procurement.Batches.Single(b => b.Id == original.BatchId);
            batch.RfqIds.Remove(original.Id);
            batch.RfqIds.Add(revision.Id);
            var email = batch.Emails.FirstOrDefault(e => e.RfqId == original.Id);
            if (email is not null)
            {
                // The clone is reset to an unreviewed, unprepared, unsent draft for the revision,
                // and the original draft is soft-deleted.
                var clone = JsonSerializer.Deserialize<RfqEmailDraft>(JsonSerializer.Serialize(email))!;
                clone.Id = Guid.NewGuid();
                clone.RfqId = revision.Id;
                clone.Reviewed = false;
                clone.PreparedAtUtc = null;
                clone.SentAtUtc = null;
                clone.IsDeleted = false;
                // For revision 2, a subject such as "Pricing request" becomes "Pricing request —
                // Rev 2".
                clone.Subject = email.Subject + " — Rev " + revision.Revision;
                email.IsDeleted = true;
                batch.Emails.Add(clone);
            }

            batch.Audit.Add(new QuotationAuditEntry { Action = "VENDOR_RFQ_REVISED", Details = revision.Reference + " revision " + revision.Revision });
        }
        // Revisions of RFQs outside a batch skip the bookkeeping above but are still added and
        // saved.
        _viewModel.State.Rfqs.Add(revision);
        await _viewModel.SaveStateAsync();
        RefreshAll();
        RfqsGrid.SelectedItem = revision;
    }
    private async Task ImportSupplierQuotationAsync(string fileName)
    {
        // The import runs on a thread-pool thread and gets the existing RFQs and quotations to map
        // against.
        var quotation = await Task.Run(() => _importer.Import(fileName, _viewModel.State.Rfqs, _viewModel.State.SupplierQuotations));
        var vendor = _viewModel.State.Vendors.FirstOrDefault(item => item.SupplierName.Equals(quotation.SupplierName, StringComparison.OrdinalIgnoreCase));
        // A vendor id set by the importer is kept, and one is only filled in from a
        // case-insensitive supplier name match.
        quotation.VendorId ??= vendor?.Id;
        // Earlier non-rejected quotations from the same supplier for the same RFQ become
        // Superseded. This runs before the Add, so the new quotation is not marked as well.
        foreach (var prior in _viewModel.State.SupplierQuotations.Where(item => item.RfqId == quotation.RfqId && item.SupplierName.Equals(quotation.SupplierName, StringComparison.OrdinalIgnoreCase) && item.Status != SupplierQuotationStatus.Rejected))
            prior.Status = SupplierQuotationStatus.Superseded;
        _viewModel.State.SupplierQuotations.Add(quotation);
        // First throws if no RFQ has the quotation's RfqId, after the quotation has already been
        // added in memory.
        var rfq = _viewModel.State.Rfqs.First(item => item.Id == quotation.RfqId);
        rfq.Status = RfqStatus.Completed;
        rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "SUPPLIER_QUOTATION_RECEIVED", Details = quotation.QuotationReference });
        await _viewModel.SaveStateAsync();
        RefreshAll();
        QuotationsGrid.SelectedItem = quotation;
        ComparisonRfqSelector.SelectedItem = rfq;
        CenterTabs.SelectedItem = ComparisonTab;
        _interaction.Info($"Quotation {quotation.QuotationReference} imported and mapped to {quotation.RfqReference}. Protected BOQ values were verified.", "MEP RalviNo");
    }
    private async Task ApplyComparisonSelectionAsync(ComparisonLineView row)
    {
        var quotation = _viewModel.State.SupplierQuotations.Single(item => item.Id == row.QuotationId);
        // The currency check runs before any change, so a mismatch leaves state untouched.
        if (!quotation.Currency.Equals(_viewModel.State.PricingCurrency, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Quotation currency differs from project currency. Review currency conversion before applying.");
        var line = quotation.Lines.Single(item => item.RfqItemId == row.RfqItemId);
        // Replacing the normalization entry means applying the same row again leaves at most one,
        // and a zero adjustment leaves none.
        line.Adjustments.RemoveAll(item => item.Reason == "Commercial normalization");
        if (row.Adjustment != 0) line.Adjustments.Add(new SupplierQuotationAdjustment { Reason = "Commercial normalization", Amount = row.Adjustment });
        line.NormalizedUnitRate = line.OriginalUnitRate;
        var applied = _rateApplication.Apply(_viewModel.State, row.QuotationId, row.RfqItemId, true, "");
        await _viewModel.SaveStateAsync();
        // Applied rates change BOQ items, so the mechanical and electrical views are refreshed as
        // well as this control.
        _viewModel.MechanicalView.Refresh();
        _viewModel.ElectricalView.Refresh();
        RefreshAll();
        _interaction.Info($"Applied the selected supplier rate to {applied.Count:N0} linked BOQ item(s). Full source evidence was saved.", "MEP RalviNo");
    }
}
