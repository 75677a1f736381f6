/*
 * Merges a freshly prepared RFQ batch with the batch it replaces so that engineer work survives
 * the re-preparation. Each new draft is matched to the best prior draft for the same vendor, first
 * by procurement scope key and then by shared source items. A matched draft inherits the prior
 * reference and a bumped revision, plus its recipients, language and non-generated attachments.
 * Customized prior drafts left unmatched are carried forward as retained revisions with their own
 * RFQ records. Batch-level attachments are then copied, and the batch's RFQ id list is rebuilt
 * from every record, including the retained ones.
 */
using RenriRio.Core.Domain;
using System.Text.Json;
namespace RenriRio.Core.Procurement;

/// <summary>Reconciles a re-prepared package with the stored communication drafts.</summary>
public static class RfqDraftSynchronization
{
    /// <summary>
    /// Deep copy by a JSON round trip, so the type must serialize cleanly and members the
    /// serializer skips are lost in the copy.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>Preserves customized drafts, keeps edited recipients, and uses the retained customer package.</summary>
    public static PreparedRfqBatch Reconcile(ProjectState state, PreparedRfqBatch prepared, RfqBatch? previous, Guid? preferredDraftId = null)
    {
        // With no earlier batch there is nothing to preserve, and the prepared batch is returned
        // as it was built.
        if (previous is null)
        {
            return prepared;
        }
        var records = prepared.Rfqs.ToList();
        // Only RFQ records from the replaced batch are eligible as prior revisions.
        var prior = state.Rfqs.Where(r => r.BatchId == previous.Id).ToArray();
        // Collects the prior drafts consumed by a match; the later loop carries forward only
        // customized drafts not in this set.
        var used = new HashSet<Guid>();
        // Holds the reference each new record was generated with, since the first match overwrites
        // the record's reference; later drafts on the same record still need the original text to
        // find and replace.
        var generatedReferences = new Dictionary<Guid, string>();
        // Prefers the draft's own workspace items; older drafts without them fall back to the
        // distinct BOQ item ids of every prior RFQ the draft links to.
        Guid[] SourceItems(RfqEmailDraft d) => d.WorkspaceSourceItemIds.Count > 0 ? d.WorkspaceSourceItemIds.ToArray() : prior.Where(r => r.Id == d.RfqId || d.RfqIds.Contains(r.Id)).SelectMany(r => r.Items).SelectMany(i => i.BoqItemIds).Distinct().ToArray();
        foreach (var draft in prepared.Batch.Emails)
        {
            var record = records.Single(r => r.Id == draft.RfqId);
            // A candidate must be a non-deleted draft for the same vendor with either the same
            // scope key or at least one shared source item. An exact scope match outranks any
            // overlap, so a draft with the same scope and 1 shared item beats a different-scope
            // draft with 5.
            var old = previous.Emails
                .Where(d => !d.IsDeleted && d.Recipient.VendorId == draft.Recipient.VendorId)
                .Select(d => new { Draft = d, Overlap = SourceItems(d).Intersect(draft.GeneratedSourceItemIds).Count(), Exact = prior.Any(r => (r.Id == d.RfqId || d.RfqIds.Contains(r.Id)) && r.ProcurementScopeKey == record.ProcurementScopeKey) })
                .Where(x => x.Exact || x.Overlap > 0)
                .OrderByDescending(x => x.Exact)
                .ThenByDescending(x => x.Overlap)
                .FirstOrDefault()?.Draft;
            // Without a match, a named preferred draft lends only its language and
            // generated-content reconciliation; it is not marked used, and recipients are left as
            // generated.
            if (old is null)
            {
                var candidate = previous.Emails.FirstOrDefault(d => d.Id == preferredDraftId && !d.IsDeleted);
                if (candidate is not null)
                {
                    draft.Language = candidate.Language;
                    RfqGeneratedContent.Reconcile(draft, candidate);
                }
                continue;
            }
            used.Add(old.Id);
            var priorRecord = prior.FirstOrDefault(r => r.Id == old.RfqId);
            if (priorRecord is not null)
            {
                // TryAdd keeps the first value. With a generated reference RFQ-0012 and a prior
                // RFQ-0007 at revision 2, the record becomes RFQ-0007 revision 3, and RFQ-0012 is
                // replaced in the subject and body.
                generatedReferences.TryAdd(record.Id, record.Reference);
                var priorReference = generatedReferences[record.Id];
                record.Reference = priorRecord.Reference; record.Revision = priorRecord.Revision + 1; record.ParentRfqId = priorRecord.Id;
                draft.Subject = draft.Subject.Replace(priorReference, record.Reference, StringComparison.Ordinal);
                // The baselines are refreshed after the replacement so that the reference change
                // does not count as an engineer edit.
                draft.GeneratedSubjectBaseline = draft.Subject;
                draft.BodyHtml = draft.BodyHtml.Replace(priorReference, record.Reference, StringComparison.Ordinal);
                draft.GeneratedSectionHtml = RfqGeneratedContent.Extract(draft.BodyHtml);
                draft.Body = RfqGeneratedContent.Plain(draft.BodyHtml);
            }
            // Recipient is a supplier member, not package, contact, or subdiscipline identity.
            draft.Cc = old.Cc; draft.Bcc = old.Bcc; draft.Excluded = old.Excluded; draft.RecipientMode = old.RecipientMode; draft.Recipient = Copy(old.Recipient); draft.Recipient.FamilyId = record.ProcurementFamilyId; draft.EngineerApprovedUnverifiedEmail = old.EngineerApprovedUnverifiedEmail;
            // The union keeps items the engineer added earlier alongside the newly generated ones.
            draft.WorkspaceSourceItemIds = SourceItems(old).Concat(draft.GeneratedSourceItemIds).Distinct().ToList();
            // A fresh preparation may have localized using process-global text. Recompose
            // the generated body in the member draft's deliberate language when that choice
            // changed, preserving only engineer-owned content as a conflict below.
            if (draft.Language != old.Language)
            {
                // The composer receives a scope with no procurement lines, so only the record and
                // the recipient drive the recomposed text.
                draft.Language = old.Language;
                var composed = new SelectedItemsRFQEmailComposer().Compose(record, new ProcurementScope(record.ProcurementScopeKey, record.ProcurementFamilyId, record.ProcurementFamily, record.Package, record.Discipline, record.RequestedScope, record.GeneralDescription, Array.Empty<ProcurementLine>()), draft.Recipient, old.Language);
                draft.Subject = composed.Subject;
                RfqGeneratedContent.Initialize(draft, composed.GeneratedSectionHtml, RfqGeneratedContent.Prefix(old.Language), RfqGeneratedContent.Suffix(old.Language) + (RfqGeneratedContent.Signature(record).Length > 0 ? "\n" + RfqGeneratedContent.Signature(record) : ""));
            }
            // This runs after any recomposition, so the old draft's edits are reconciled against
            // the content in the chosen language.
            RfqGeneratedContent.Reconcile(draft, old);
            if (priorRecord is not null) RfqGeneratedContent.UpgradeLegacyPresentation(draft, old, priorRecord);
            // Generated RFQ documents are skipped because the new preparation produces its own;
            // only user-added files follow the draft, under new ids.
            foreach (var att in previous.Attachments.Where(a => !a.IsDeleted && !a.IsGeneratedRfq && a.DraftId == old.Id))
            {
                var copyAttachment = Copy(att); copyAttachment.Id = Guid.NewGuid(); copyAttachment.DraftId = draft.Id; copyAttachment.RfqId = draft.RfqId; prepared.Batch.Attachments.Add(copyAttachment);
            }
        }
        // A material source change keeps one retained copy for every previously customized message rather
        // than silently losing communication history or resend controls.
        foreach (var old in previous.Emails.Where(d => !d.IsDeleted && !used.Contains(d.Id) && (d.ManuallyEdited || d.TemplateId is not null || previous.Attachments.Any(a => !a.IsDeleted && !a.IsGeneratedRfq && a.DraftId == d.Id))))
        {
            var priorRecord = prior.FirstOrDefault(r => r.Id == old.RfqId);
            if (priorRecord is null)
            {
                // A draft whose prior RFQ record is missing cannot be carried forward as a
                // revision and is dropped.
                continue;
            }

            // The retained record is a new revision in the new batch, with no items or exports and
            // draft status, parented to the prior record.
            var retained = Copy(priorRecord);
            retained.Id = Guid.NewGuid();
            retained.BatchId = prepared.Batch.Id;
            retained.ParentRfqId = priorRecord.Id;
            retained.Revision++;
            retained.Items = new List<RfqItemRecord>();
            retained.Exports = new List<RfqExportRecord>();
            retained.Status = RfqStatus.Draft;
            records.Add(retained);
            var newDraft = Copy(old);
            newDraft.Id = Guid.NewGuid();
            newDraft.RfqId = retained.Id;
            newDraft.RfqIds = [retained.Id];
            newDraft.WorkspaceSourceItemIds = SourceItems(old).ToList();
            newDraft.GeneratedSourceItemIds = new List<Guid>();
            newDraft.HasGeneratedEngineering = true;
            newDraft.Status = RfqSupplierCommunicationStatus.Draft;
            // Send state is reset so the carried-forward message can be reviewed and sent again as
            // a new revision.
            newDraft.SentAtUtc = null; newDraft.SendAttempts = 0; newDraft.LastAcceptedMessageKey = ""; newDraft.DocumentRecipient = null; newDraft.Reviewed = false;
            var generated = RfqGeneratedContent.Empty(newDraft.Language);
            // Generated content is cleared; when that cannot apply cleanly, the empty section is
            // kept pending and the draft is flagged as a conflict.
            if (!RfqGeneratedContent.SynchronizeSelection(newDraft, generated, true))
            {
                newDraft.GeneratedContentConflict = true;
                newDraft.PendingGeneratedSectionHtml = generated;
            }
            RfqGeneratedContent.UpgradeLegacyPresentation(newDraft, old, priorRecord);
            prepared.Batch.Emails.Add(newDraft);
            foreach (var attachment in previous.Attachments.Where(a => !a.IsDeleted && !a.IsGeneratedRfq && a.DraftId == old.Id))
            {
                var retainedAttachment = Copy(attachment);
                retainedAttachment.Id = Guid.NewGuid();
                retainedAttachment.DraftId = newDraft.Id;
                retainedAttachment.RfqId = retained.Id;
                prepared.Batch.Attachments.Add(retainedAttachment);
            }
        }
        // Attachments with neither a draft nor an RFQ id belong to the batch and are copied whole
        // under new ids.
        foreach (var attachment in previous.Attachments.Where(a => !a.IsDeleted && !a.IsGeneratedRfq && (a.DraftId ?? a.RfqId) is null))
        {
            var copyAttachment = Copy(attachment); copyAttachment.Id = Guid.NewGuid(); prepared.Batch.Attachments.Add(copyAttachment);
        }
        // Rebuilt last so that retained records added above are included.
        prepared.Batch.RfqIds = records.Select(r => r.Id).ToList();
        return new(prepared.Batch, records);
    }
}

/// <summary>
/// Carries a fixed message that points to an explicit resend workflow for an unchanged message the
/// provider has already accepted.
/// </summary>
public sealed class RfqDuplicateSubmissionException : InvalidOperationException
{
    public RfqDuplicateSubmissionException() : base("This unchanged message was already sent and accepted by the provider. Use an explicit resend workflow.") { }
}
