/*
 * Applies a supplier's quoted rate to the BOQ items linked to one RFQ line and records that
 * choice. Apply requires engineer confirmation, resolves the quotation, its RFQ and the quotation
 * line, and refuses a currency that differs from the project's. It then writes the line's
 * effective normalized rate and price-source details onto each linked mechanical or electrical
 * item and logs one QuotationRateApplication per item. Finally it marks the line, quotation and
 * RFQ as accepted and adds audit entries.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;

namespace RenriRio.Core.UseCases;

public sealed class QuotationRateApplicationService
{
    public IReadOnlyList<QuotationRateApplication> Apply(
        ProjectState state,
        Guid quotationId,
        Guid rfqItemId,
        bool engineerConfirmed,
        string appliedBy = "")
    {
        if (!engineerConfirmed)
            throw new InvalidOperationException("Applying a supplier rate requires explicit engineer confirmation.");
        // A blank appliedBy falls back to the project's output identity name; otherwise
        // surrounding whitespace is trimmed before it goes into records and audit entries.
        appliedBy = string.IsNullOrWhiteSpace(appliedBy) ? state.OutputIdentity.FullName : appliedBy.Trim();
        // SingleOrDefault also throws if more than one quotation has this id.
        var quotation = state.SupplierQuotations.SingleOrDefault(item => item.Id == quotationId)
            ?? throw new InvalidOperationException("Supplier quotation was not found.");
        var rfq = state.Rfqs.SingleOrDefault(item => item.Id == quotation.RfqId)
            ?? throw new InvalidOperationException("Original RFQ was not found.");
        var line = quotation.Lines.SingleOrDefault(item => item.RfqItemId == rfqItemId)
            ?? throw new InvalidOperationException("Supplier quotation line was not found.");
        // The comparison ignores case, so "usd" matches "USD"; no conversion is done here.
        if (!quotation.Currency.Equals(state.PricingCurrency, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Quotation currency differs from project currency. An explicit currency conversion is required before rate application.");
        // Single throws if the RFQ has no item with this id, even though the quotation line
        // referencing it was found.
        var requestItem = rfq.Items.Single(item => item.Id == rfqItemId);
        // ToDictionary throws if a mechanical item and an electrical item share an Id.
        var boq = state.MechanicalItems.Concat(state.ElectricalItems).ToDictionary(item => item.Id);
        var applications = new List<QuotationRateApplication>();
        foreach (var boqItemId in requestItem.BoqItemIds)
        {
            // Linked items no longer present in the project are skipped without error.
            if (!boq.TryGetValue(boqItemId, out var item))
                continue;
            // The check runs per item, so items earlier in BoqItemIds have already been updated
            // when this throws.
            if (item.Discipline != rfq.Discipline)
                throw new InvalidOperationException("Discipline conflict prevented rate application.");
            var selectedRate = line.EffectiveNormalizedRate;
            item.MaterialSupplyRate = selectedRate;
            item.ApplySourceSupplier(quotation.SupplierName);
            // Removing the manual-input mark records the rate as coming from the quotation rather
            // than as typed in.
            item.ManualNumericInputs.Remove(nameof(BoqItem.MaterialSupplyRate));
            item.PricingSource = "Supplier quotation: " + quotation.QuotationReference;
            item.PriceSourceType = "Quotation";
            item.PriceSourceDocumentPath = quotation.OriginalFilePath;
            item.PriceSourceVendor = quotation.SupplierName;
            item.PriceSourceReference = quotation.QuotationReference;
            var application = new QuotationRateApplication
            {
                BoqItemId = item.Id,
                RfqId = rfq.Id,
                QuotationId = quotation.Id,
                RfqItemId = requestItem.Id,
                SupplierName = quotation.SupplierName,
                QuotationFile = quotation.OriginalFilePath,
                QuotationReference = quotation.QuotationReference,
                RfqReference = rfq.Reference,
                QuotationDate = quotation.QuotationDate,
                PriceDate = quotation.PriceDate,
                OriginalCurrency = quotation.Currency,
                OriginalRate = line.OriginalUnitRate,
                NormalizedRate = line.EffectiveNormalizedRate,
                SelectedRate = selectedRate,
                Project = state.ProjectName,
                ItemDescription = item.Description,
                AppliedBy = appliedBy
            };
            state.QuotationRateApplications.Add(application);
            applications.Add(application);
        }
        // These steps run even when no item was updated, in which case the audit detail reports 0
        // items.
        line.IsSelected = true;
        quotation.Status = SupplierQuotationStatus.Accepted;
        ProcurementActions.LearnAcceptedQuotation(state, quotation);
        // The rate is formatted with two decimals, so 12.5 is written as 12.50.
        quotation.AuditTrail.Add(new QuotationAuditEntry { Action = "RATE_APPLIED", User = appliedBy, Details = $"{line.EffectiveNormalizedRate:N2} {quotation.Currency} applied to {applications.Count} protected BOQ item(s)." });
        rfq.Status = RfqStatus.Accepted;
        rfq.AuditTrail.Add(new QuotationAuditEntry { Action = "COMMERCIAL_OFFER_SELECTED", User = appliedBy, Details = quotation.QuotationReference });
        return applications;
    }
}
