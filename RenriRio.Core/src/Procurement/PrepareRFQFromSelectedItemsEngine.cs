/*
 * Builds a batch of requests for quotation (RFQs) from the chosen procurement scopes and vendor
 * recommendations, and later commits it to the project once it is confirmed to be still current.
 * Prepare makes one RFQ per scope with RfqScopeBuilder and layers line attributes and stored
 * per-item overrides onto its items. It then keeps that RFQ for a manual recipient, or clones it
 * once for each distinct vendor recommended in the market, and composes one email draft per RFQ.
 * Prepare does not append the batch or its RFQs to the state; it stamps a SHA-256 fingerprint of
 * the selected source items instead. Commit recomputes that fingerprint and the exported
 * quantities, and appends to the state only if both still match.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Procurement;

public sealed class PrepareRFQFromSelectedItemsEngine
{
    /// <summary>
    /// Throws when no scope is given or the market normalizes to empty. Cancellation is checked
    /// before each scope and before each supplier, and allowUnvalidatedPreview is passed straight
    /// to RfqScopeBuilder.
    /// </summary>
    public PreparedRfqBatch Prepare(ProjectState state, IReadOnlyList<ProcurementScope> scopes, IReadOnlyList<VendorRecommendation> selections, string market, string language, CancellationToken token = default, bool allowUnvalidatedPreview = false, string? reference = null)
    {
        if (scopes.Count == 0) throw new InvalidOperationException("Select at least one RFQ scope.");
        market = ProcurementMarkets.Normalize(market);
        if (market.Length == 0) throw new InvalidOperationException("Select the procurement market.");
        var batch = new RfqBatch { ProjectId = state.ProjectId, ProjectCountry = state.QsProfile.Country, ProcurementMarket = market, Currency = state.PricingCurrency, Language = language };
        // For example, project "North Tower Block", first package "Plumbing" and two existing
        // batches give "RFQ-NTB-PLUM-0003". A caller reference that is not blank replaces this
        // value.
        batch.Reference = $"RFQ-{Code(state.ProjectName, "PRJ")}-{Code(scopes.Select(s => s.Package).FirstOrDefault() ?? "MEP", "MEP")}-{state.Procurement.Batches.Count + 1:0000}";
        if (!string.IsNullOrWhiteSpace(reference)) batch.Reference = reference;
        var rfqs = new List<RfqRecord>();
        var familyIndex = 0;
        foreach (var scope in scopes)
        {
            token.ThrowIfCancellationRequested();
            // One-based index that becomes the F01, F02… part of each RFQ reference.
            familyIndex++;
            var itemIds = scope.Lines.Select(l => l.BoqItemId).ToArray();
            var rfq = new RfqScopeBuilder().Build(state, scope.Discipline, scope.Package, state.PricingCurrency, null, itemIds, null, allowUnvalidatedPreview);
            rfq.BatchId = batch.Id;
            rfq.ProcurementScopeKey = scope.Key;
            rfq.ProcurementFamily = scope.Name;
            rfq.ProcurementFamilyId = scope.FamilyId;
            rfq.GeneralDescription = scope.GeneralDescription;
            rfq.RequestedScope = scope.SupplyScope;
            // Overrides count toward the scope when they match any of its lines; the group name is
            // the first non-blank one in stored order.
            var groupOverrides = state.Procurement.RfqItemOverrides.Where(o => scope.Lines.Any(l => l.BoqItemId == o.BoqItemId)).ToArray();
            rfq.GroupNameOverride = groupOverrides.Select(o => o.GroupName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
            rfq.GroupingManuallyAdjusted = groupOverrides.Any(o => !string.IsNullOrWhiteSpace(o.CustomGroupKey) || !string.IsNullOrWhiteSpace(o.GroupName));
            rfq.ProcurementRequirements = SelectedItemsRFQEmailComposer.Requirements(scope.FamilyId, language);
            foreach (var item in rfq.Items)
            {
                // A built item may aggregate several BOQ ids, so its lines are those scope lines
                // whose id the item carries.
                var lines = scope.Lines.Where(l => item.BoqItemIds.Contains(l.BoqItemId)).ToArray();
                // Newest overrides come first, so the FirstOrDefault lookups below take the most
                // recent non-blank description and size.
                var overrides = state.Procurement.RfqItemOverrides.Where(o => item.BoqItemIds.Contains(o.BoqItemId)).OrderByDescending(o => o.UpdatedAtUtc).ToArray();
                // Empty original descriptions are skipped and exact duplicates are collapsed
                // before joining with newlines.
                item.ExportDescription = string.Join("\n", lines.Select(l => l.OriginalDescription).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal));
                // Line size is copied only when the item maps to exactly one line; for merged
                // items the size is ambiguous.
                if (string.IsNullOrWhiteSpace(item.SizeOrCapacity) && lines.Length == 1) item.SizeOrCapacity = lines[0].Size;
                // The location attribute is left out of the technical notes, and repeated
                // attributes are listed once.
                var tech = lines.SelectMany(l => l.Attributes).Where(a => a.Key != "location").Distinct().Select(a => $"{a.Key}: {a.Value}");
                item.TechnicalNotes = string.Join("; ", tech);
                var description = overrides.Select(o => o.Description).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                if (description is not null) item.RfqDescriptionOverride = description;
                var size = overrides.Select(o => o.Size).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                if (size is not null) item.RfqSizeOverride = size;
                // Each line uses the quantity of its newest override, or its own quantity when
                // that override has none. For example, lines A=5 and B=3 with A overridden to 8
                // give 11.
                if (overrides.Any(o => o.Quantity.HasValue)) item.RfqQuantityOverride = lines.Sum(line => overrides.FirstOrDefault(o => o.BoqItemId == line.BoqItemId)?.Quantity ?? line.Quantity);
                // Merges the attribute notes with override notes, dropping blanks and exact
                // duplicates.
                item.TechnicalNotes = string.Join("; ", new[] { item.TechnicalNotes }.Concat(overrides.Select(o => o.TechnicalNotes)).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal));
                item.SupplierNotes = string.Join("; ", overrides.Select(o => o.SupplierNotes).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.Ordinal));
                // Manufacturer and brand preferences are deduplicated ignoring case and joined
                // with " / ".
                item.ManufacturerPreference = string.Join(" / ", overrides.Select(o => o.ManufacturerPreference).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase));
                item.BrandPreference = string.Join(" / ", overrides.Select(o => o.BrandPreference).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase));
                item.ReviewIssues.AddRange(lines.SelectMany(l => l.ReviewIssues));
                // The line issues are appended first, so normalization covers both the builder's
                // issues and the line issues.
                item.ReviewIssues = RfqScopeBuilder.NormalizeReviewIssues(item.ReviewIssues);
            }
            // Only recommendations for this family in the normalized market qualify; for a vendor
            // listed twice, the first recommendation is kept.
            var suppliers = selections
                .Where(s => s.FamilyId == scope.FamilyId && s.Market == market)
                .DistinctBy(s => s.Vendor.Id)
                .ToArray();
            if (suppliers.Length == 0)
            {
                rfq.Reference = $"{batch.Reference}-F{familyIndex:00}";
                // With no vendor, the RFQ goes to an empty recipient with Guid.Empty and the
                // market as country, and its evidence records manual engineer entry. The JSON
                // round trip stores a separate copy.
                rfq.Recipient = JsonSerializer.Deserialize<RfqRecipient>(JsonSerializer.Serialize(new RfqRecipient { VendorId = Guid.Empty, VendorName = "", Country = market, FamilyId = scope.FamilyId, Evidence = VendorContactPolicy.EngineerEntry("Manual supplier email; no Vendor Database record") }))!;
                // Items needing review keep the RFQ in Draft; otherwise it is Approved at once.
                rfq.Status = rfq.RequiresReview ? RfqStatus.Draft : RfqStatus.Approved;
                rfqs.Add(rfq);
                var draft = new SelectedItemsRFQEmailComposer().Compose(rfq, scope, rfq.Recipient, language);
                draft.RfqIds = [rfq.Id];
                batch.Emails.Add(draft);
            }
            else
            {
                var supplierIndex = 0;
                foreach (var recommendation in suppliers)
                {
                    token.ThrowIfCancellationRequested();
                    supplierIndex++;
                    // The JSON round trip gives each vendor an independent copy of the RFQ and its
                    // items. The copy keeps the template's Id, so a fresh one is assigned, and the
                    // template itself is not added in this branch.
                    var supplierRfq = JsonSerializer.Deserialize<RfqRecord>(JsonSerializer.Serialize(rfq))!;
                    supplierRfq.Id = Guid.NewGuid();
                    supplierRfq.Reference = $"{batch.Reference}-F{familyIndex:00}-V{supplierIndex:00}";
                    var contact = recommendation.Contact;
                    // When the market has no compliance profile, a default profile with only the
                    // country set is used.
                    var complianceProfile = state.Procurement.Intelligence.CountryComplianceProfiles.FirstOrDefault(p => p.Country == market) ?? new CountryComplianceProfile { Country = market };
                    // A contact that may not be auto-routed is dropped, but the vendor still
                    // receives an RFQ, with telephone falling back to the vendor's number.
                    // DoNotContact below reads the original contact, so that flag still applies.
                    if (contact is not null && !VendorContactPolicy.CanAutoRoute(recommendation.Vendor, contact, complianceProfile)) contact = null;
                    supplierRfq.Recipient = new RfqRecipient
                    {
                        DoNotContact = recommendation.Vendor.DoNotContact || recommendation.Contact?.DoNotContact == true,
                        VendorId = recommendation.Vendor.Id,
                        VendorName = recommendation.Vendor.SupplierName,
                        VendorType = recommendation.Vendor.VendorType,
                        ContactId = contact?.Id,
                        ContactName = contact?.Name ?? "",
                        Department = contact?.Department ?? "",
                        Email = contact?.Email ?? "",
                        SecondaryEmail = contact?.SecondaryEmail ?? "",
                        Telephone = contact?.Telephone ?? recommendation.Vendor.Telephone,
                        Mobile = contact?.Mobile ?? "",
                        Country = recommendation.Vendor.Country,
                        Coverage = recommendation.Vendor.CoverageArea,
                        ManufacturerId = recommendation.Manufacturer?.Id,
                        Manufacturer = recommendation.Manufacturer?.Name ?? "",
                        FamilyId = scope.FamilyId,
                        Evidence = contact?.Evidence ?? new VerificationEvidence()
                    };
                    // Stores a separate copy of the recipient, as in the manual branch.
                    supplierRfq.Recipient = JsonSerializer.Deserialize<RfqRecipient>(JsonSerializer.Serialize(supplierRfq.Recipient))!;
                    supplierRfq.VendorIds = [recommendation.Vendor.Id];
                    supplierRfq.Status = supplierRfq.RequiresReview ? RfqStatus.Draft : RfqStatus.Approved;
                    rfqs.Add(supplierRfq);
                    var draft = new SelectedItemsRFQEmailComposer().Compose(supplierRfq, scope, supplierRfq.Recipient, language);
                    draft.RfqIds = [supplierRfq.Id];
                    batch.Emails.Add(draft);
                }
            }
        }
        // Ids shared by several scopes are counted once; this same list feeds the fingerprint that
        // Commit checks.
        batch.SourceItemIds = scopes.SelectMany(s => s.Lines).Select(l => l.BoqItemId).Distinct().ToList();
        batch.SourceFingerprint = SourceFingerprint(state, batch.SourceItemIds);
        batch.RfqIds = rfqs.Select(r => r.Id).ToList();
        // Records counts of source items, RFQs, items and email drafts for this batch.
        batch.Audit.Add(new QuotationAuditEntry { Action = "RFQ_GENERATED", Details = $"SelectedSourceItems={batch.SourceItemIds.Count}; RFQGroups={rfqs.Count}; RFQItems={rfqs.Sum(record => record.Items.Count)}; PrivateDrafts={batch.Emails.Count}." });
        return new PreparedRfqBatch(batch, rfqs);
    }

    /// <summary>
    /// Hashes the project context and the selected items ordered by Id, so the order of ids does
    /// not matter and ids absent from the state are ignored. The hidden-row section is appended
    /// only when hidden rows exist, so projects without them hash only the base payload. The result
    /// is a 64-character uppercase hex string.
    /// </summary>
    public static string SourceFingerprint(ProjectState state, IEnumerable<Guid> itemIds)
    {
        var ids = itemIds.ToHashSet();
        var items = state.MechanicalItems.Concat(state.ElectricalItems).Where(i => ids.Contains(i.Id)).OrderBy(i => i.Id).Select(i => new { i.Id, i.Description, i.GeneralDescription, i.Quantity, i.Unit, i.Discipline, i.WorkStage, i.SizeOrCapacity, i.PressureOrRating, i.Material, i.TechnicalQualifiers, i.SourceFile, i.SourceSheet, i.SourceRow, i.SourceRelativePath, i.Location, i.ItemNumber, i.Specification, i.Section, i.System, i.Group, i.PricingContextOverrides, i.EngineeringOverrides, i.KnowledgeAttributes, i.SourceOccurrences });
        var payload = JsonSerializer.Serialize(new { SchemaVersion = 4, state.ProjectId, state.ProjectName, state.PricingCurrency, state.QsProfile.Country, Items = items });
        var hidden = SourcePartitionRegistry.HiddenIds(state);
        if (hidden.Count > 0) payload += "|" + JsonSerializer.Serialize(new { HiddenSourceRows = hidden.Order(StringComparer.Ordinal), Exports = state.MechanicalItems.Concat(state.ElectricalItems).Where(item => ids.Contains(item.Id)).OrderBy(item => item.Id).Select(item => new { item.Id, Quantity = SourcePartitionRegistry.ExportQuantity(item, hidden) }) });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Non-alphanumerics become spaces. Several words give the initials of the first four, for
    /// example "Fire-fighting pumps" gives "FFP". One word gives its first four characters, and no
    /// words give the fallback.
    /// </summary>
    private static string Code(string value, string fallback)
    {
        var words = new string(value.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ').ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var code = words.Length > 1 ? string.Concat(words.Take(4).Select(w => w[0])) : words.FirstOrDefault()?[..Math.Min(4, words[0].Length)];
        return string.IsNullOrWhiteSpace(code) ? fallback : code;
    }

    /// <summary>
    /// Must receive the result of Prepare for this same project. Committing a batch Id already
    /// present returns without adding anything again.
    /// </summary>
    public static void Commit(ProjectState state, PreparedRfqBatch prepared)
    {
        if (prepared.Batch.ProjectId != state.ProjectId) throw new InvalidOperationException("Project changed during RFQ preparation.");
        if (state.Procurement.Batches.Any(b => b.Id == prepared.Batch.Id)) return;
        // The fingerprint check runs only when the batch carries a fingerprint.
        if (prepared.Batch.SourceFingerprint.Length > 0 && prepared.Batch.SourceFingerprint != SourceFingerprint(state, prepared.Batch.SourceItemIds))
            throw new InvalidOperationException("BOQ source or project context changed during preparation. Prepare the RFQ again.");
        // ToDictionary throws if an Id appears in both the mechanical and electrical lists.
        var current = state.MechanicalItems.Concat(state.ElectricalItems).ToDictionary(i => i.Id);
        var hidden = SourcePartitionRegistry.HiddenIds(state);
        foreach (var record in prepared.Rfqs.SelectMany(r => r.Items))
        {
            // Drawing-only supplementary sheets use a visible label but retain
            // hidden source aliases. Validate the exported quantity contract, not
            // a raw identity that would otherwise be subtracted twice.
            if (record.BoqItemIds.Any(id => !current.ContainsKey(id)) || record.BoqItemIds.Sum(id => SourcePartitionRegistry.ExportQuantity(current[id], hidden)) != record.Quantity)
                throw new InvalidOperationException("BOQ selection changed during preparation. Prepare the RFQ again.");
        }
        // Nothing is appended until every check above has passed, so a failed commit leaves the
        // state unchanged.
        state.Rfqs.AddRange(prepared.Rfqs);
        state.Procurement.Batches.Add(prepared.Batch);
        // The project audit entry records only the batch reference.
        state.Procurement.Audit.Add(new QuotationAuditEntry { Action = "BATCH_CREATED", Details = prepared.Batch.Reference });
    }
}
