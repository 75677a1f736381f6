/*
 * Commands that change a ProjectState's procurement data. They remove and restore Quotation Center
 * lines, soft-delete or restore master vendors, record accepted quotations as vendor capability
 * evidence, and dismiss suggested vendors. Each command writes an audit entry only when it goes
 * through; the quotation command can return early without one. RemoveScope returns a ScopeRemoval,
 * which RestoreScope takes back after checking that it belongs to the same project.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>Snapshot enabling deterministic scope undo.</summary>
public sealed record ScopeRemoval(Guid ProjectId, Guid[] BoqIds);

/// <summary>Small, auditable procurement commands.</summary>
public static class ProcurementActions
{
    /// <summary>Removes the selected Quotation Center lines and returns a snapshot for undo.</summary>
    public static ScopeRemoval RemoveScope(ProjectState state, IEnumerable<Guid> ids)
    {
        HashSet<Guid> keys = ids.ToHashSet();
        // Only requested ids that Resolve currently returns are kept, so the snapshot lists just
        // the lines actually removed; for example, ids {A,B,C} with only A and B resolved give
        // [A,B].
        var before = new QuotationCenterHandoffService().Resolve(state).Items.Where(i => keys.Contains(i.Id)).ToArray();
        QuotationCenterHandoffService.Remove(state, before.Select(i => i.Id));
        state.Procurement.Audit.Add(new QuotationAuditEntry { Action = "SCOPE_REMOVED", Details = string.Join(",", before.Select(i => i.Id)) });
        return new ScopeRemoval(state.ProjectId, before.Select(i => i.Id).ToArray());
    }

    /// <summary>
    /// Recreates undone lines with their original source identity; rejects another project.
    /// </summary>
    public static void RestoreScope(ProjectState state, ScopeRemoval removal)
    {
        if (state.ProjectId != removal.ProjectId) throw new InvalidOperationException("Scope undo belongs to another project.");
        HashSet<Guid> ids = removal.BoqIds.ToHashSet();
        // Ids are looked up among mechanical and electrical items, and ids found in neither list
        // are skipped without error. Grouping by discipline gives one Transfer call per
        // discipline.
        foreach (var group in state.MechanicalItems.Concat(state.ElectricalItems).Where(i => ids.Contains(i.Id)).GroupBy(i => i.Discipline))
            new QuotationCenterHandoffService().Transfer(state, group.Key, group.Select(i => i.Id));
        // Details lists every snapshot id, including any that were no longer found and so were not
        // restored.
        state.Procurement.Audit.Add(new QuotationAuditEntry { Action = "SCOPE_RESTORED", Details = string.Join(",", ids) });
    }

    /// <summary>Soft-deletes or restores a master vendor and removes it from selected drafts.</summary>
    public static void SetVendorDeleted(ProjectState state, VendorRecord vendor, bool deleted, bool confirmed, string reason)
    {
        // Throws before anything changes, so an unconfirmed call leaves the vendor and the
        // selections untouched.
        if (!confirmed) throw new InvalidOperationException("Explicit master-vendor confirmation is required.");
        // Restoring clears the deletion timestamp instead of keeping the old one.
        vendor.DeletedAtUtc = deleted ? DateTimeOffset.UtcNow : null;
        vendor.IsActive = !deleted;
        vendor.AuditTrail.Add(new QuotationAuditEntry { Action = deleted ? "VENDOR_DELETED" : "VENDOR_RESTORED", Details = vendor.SupplierName + "; " + reason });
        // Runs for both delete and restore, so a restored vendor also starts with no selections.
        state.Procurement.SelectedVendorIds.Remove(vendor.Id);
        // Family keys are matched by the vendor id text followed by a colon.
        state.Procurement.SelectedVendorFamilyKeys.RemoveAll(key => key.StartsWith(vendor.Id + ":", StringComparison.Ordinal));
    }

    /// <summary>Persist only an accepted quotation with supplier, family and original source evidence.</summary>
    public static void LearnAcceptedQuotation(ProjectState state, SupplierQuotationRecord quotation)
    {
        // Quotations that are not accepted, have no vendor, or have no source file return quietly
        // with no audit entry.
        if (quotation.Status != SupplierQuotationStatus.Accepted || !quotation.VendorId.HasValue ||
            string.IsNullOrWhiteSpace(quotation.OriginalFilePath)) return;
        RfqRecord? rfq = state.Rfqs.FirstOrDefault(r => r.Id == quotation.RfqId);
        if (rfq is null || string.IsNullOrWhiteSpace(rfq.ProcurementFamilyId)) return;
        // Uses the market of the RFQ's batch, and falls back to the project market when the batch
        // is missing or has a null market.
        string market = state.Procurement.Batches.FirstOrDefault(b => b.Id == rfq.BatchId)?.ProcurementMarket
                      ?? state.Procurement.Market;
        VendorIntelligenceData data = state.Procurement.Intelligence;
        VendorCapability? existing = data.Capabilities.FirstOrDefault(c =>
            c.VendorId == quotation.VendorId.Value && c.FamilyId == rfq.ProcurementFamilyId && c.Market == market);
        // Each vendor, family and market combination has one capability, created on first use.
        if (existing is null) { existing = new VendorCapability { VendorId = quotation.VendorId.Value, FamilyId = rfq.ProcurementFamilyId, Market = market }; data.Capabilities.Add(existing); }
        // Evidence already verified by some other status is kept. Only unverified or
        // previous-quotation evidence gets overwritten.
        if (existing.Evidence.IsVerified && existing.Evidence.Status != ContactVerification.VerifiedPreviousQuotation) return;
        existing.ProjectId = state.ProjectId;
        existing.Evidence = new VerificationEvidence {
            Status = ContactVerification.VerifiedPreviousQuotation,
            SourceType = "Previous project quotation",
            SourceReference = quotation.QuotationReference + "; " + quotation.OriginalFilePath,
            LastVerifiedAtUtc = DateTimeOffset.UtcNow };
        // The revision goes up once for each evidence write that is made.
        data.Revision++;
        data.Audit.Add(new QuotationAuditEntry { Action = "QUOTATION_FAMILY_EVIDENCE_ACCEPTED",
            Details = quotation.QuotationReference + "; " + rfq.ProcurementFamilyId + "; " + market });
    }

    /// <summary>Dismiss a suggested vendor from this RFQ without deleting the supplier.</summary>
    public static void RemoveVendorSelection(ProjectState state, Guid vendorId)
    {
        state.Procurement.SelectedVendorIds.Remove(vendorId);
        state.Procurement.SelectedVendorFamilyKeys.RemoveAll(key => key.StartsWith(vendorId + ":", StringComparison.Ordinal));
        // The check keeps the dismissed list free of duplicates across repeated dismissals.
        if (!state.Procurement.DismissedVendorIds.Contains(vendorId)) state.Procurement.DismissedVendorIds.Add(vendorId);
        // The audit entry is written even when the vendor was not selected.
        state.Procurement.Audit.Add(new QuotationAuditEntry { Action = "VENDOR_REMOVED", Details = "Current RFQ only: " + vendorId });
    }
}
