/*
 * Prepares and hands off RFQ emails from the quotation center. SyncRfqPushAsync brings the current
 * RFQ context and its prepared batch into line with the included items. The key it is given
 * doubles as the context's input fingerprint. Preparation runs off the UI thread, and a context
 * revision is captured before the await. Results whose revision or key went stale in the meantime
 * are dropped. CreateHandoffDraftAsync then takes the selected vendor draft and checks it. It
 * writes a workbook and an .eml draft to a folder the user picks, records the handoff and opens
 * the draft in the shell.
 */
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
namespace RenriRio.Wpf;
public sealed partial class QuotationCenterControl : UserControl
  {
    /// <summary>
    /// The key is compared with the context's InputFingerprint and the batch's
    /// WorkspaceSelectionKey. A new key bumps the context revision, which makes any preparation
    /// still in flight for the old key stale.
    /// </summary>
    private async Task SyncRfqPushAsync(CancellationToken token, string key)
    {
      RenriRio.Core.Domain.ProjectState state = _viewModel.State;
      RfqWorkspaceContext context = state.Procurement.CurrentRfq;
      var ids = IncludedScopeIds();
      // With no included items, the settled status is Idle rather than Ready. The early-return
      // check and every success path use this value.
      RfqPreparationStatus readyStatus = ids.Count == 0 ? RfqPreparationStatus.Idle : RfqPreparationStatus.Ready;
      RfqBatch currentBatch = _activeBatch;
      // All seven conditions must hold for the method to skip work. If the batch, context and
      // project state already agree on this key and status, only the action buttons are refreshed.
      if (currentBatch != null && currentBatch.ContextId == context.Id && currentBatch.WorkspaceSelectionKey == key && context.Status == readyStatus && context.InputFingerprint == key && context.BatchId == currentBatch.Id && state.Procurement.ActiveBatchId == currentBatch.Id)
      {
        UpdateEmailActionHierarchy();
        return;
      }
      FlushMailOnLeave();
      context.ItemIds = ids.Order().ToList();
      // The revision changes only when the key differs. Re-running with the same key after a
      // failure keeps the revision, so a prior request for that key still counts as current.
      if (context.InputFingerprint != key)
        context.Revision++;
      context.InputFingerprint = key;
      long revision = context.Revision;
      Guid contextId = context.Id;
      _previewGeneration++;
      _mailSendOutcome = "";
      // The items were cleared and no batch exists, so the context goes back to Idle. The email
      // controls are emptied while _loadingProcurement is true, and the empty state is saved.
      if (ids.Count == 0 && _activeBatch == null)
      {
        context.Status = RfqPreparationStatus.Idle;
        context.BatchId = null;
        state.Procurement.ActiveBatchId = null;
        _activeBatch = null;
        _prepared = null;
        _editingDraft = null;
        _loadingProcurement = true;
        _emailSelect.ItemsSource = null;
        _subject.Clear();
        _body.Clear();
        _loadingProcurement = false;
        RefreshAttachmentList();
        UpdateEmailActionHierarchy();
        await _viewModel.SaveStateAsync();
        return;
      }
      // From here until the catch blocks, the context shows Preparing.
      context.Status = RfqPreparationStatus.Preparing;
      context.Failure = "";
      UpdateEmailActionHierarchy();
      try
      {
        // The ids.Count test is always true here. The zero-item case reaches this point only when
        // a batch is still active.
        if (state.Procurement.Market.Length == 0 && ids.Count > 0)
          throw new InvalidOperationException(Lq("Choose the procurement country.", "اختر دولة الشراء."));
        RfqBatch existingBatch = _activeBatch;
        // The same context and key already have a batch, for example after a failed status or a
        // mismatched ActiveBatchId. That batch is re-linked instead of being prepared again.
        if (existingBatch != null && existingBatch.ContextId == contextId && existingBatch.WorkspaceSelectionKey == key)
        {
          context.BatchId = existingBatch.Id;
          state.Procurement.ActiveBatchId = existingBatch.Id;
          context.Status = readyStatus;
          RefreshAttachmentList();
          UpdateEmailActionHierarchy();
          await _viewModel.SaveStateAsync();
          return;
        }
        // A batch from the same context becomes the previous batch for preparation and draft
        // reconciliation. A batch from another context is ignored.
        RfqBatch previous = _activeBatch != null && _activeBatch.ContextId == contextId ? _activeBatch : null;
        var snapshot = RfqPreparationSnapshot.Create(state, ids);
        VendorRecommendation[] selections = RfqClone(_recommended.SelectedItems.OfType<VendorRecommendation>().ToArray());
        // Each scope is cut down to the included items, and scopes left with no lines are dropped.
        // For example, a scope with lines for items A and B becomes a scope with only A's line
        // when ids holds just A.
        ProcurementScope[] selectedScopes = _scopes.Select(s => RestrictScopeToItems(s, ids)).Where(s => s.Lines.Count > 0).ToArray();
        PreparedRfqBatch prepared = await Task.Run(() => PrepareSelectedRequest(state, snapshot, ids, previous, selectedScopes, selections, token), token);
        // After the background work, the result is discarded if the token, context, revision or
        // key moved on. This stops an older request from overwriting a newer one.
        if (!RequestContextStillCurrent(token, state, context, contextId, revision, key))
          return;
        FlushMailOnLeave();
        prepared.Batch.ContextId = contextId;
        prepared.Batch.SelectionRevision = revision;
        prepared.Batch.WorkspaceSelectionKey = key;
        // The content fingerprint is computed with an empty extra list. It is kept apart from the
        // workspace key stamped on the line above.
        prepared.Batch.SelectionContentFingerprint = RfqWorkspaceContext.Fingerprint(state, ids, Array.Empty<string>());
        // Reconciliation receives the id of the draft being edited, so that draft can survive the
        // rebuild.
        prepared = RfqDraftSynchronization.Reconcile(state, prepared, previous, _editingDraft?.Id);
        PrepareRFQFromSelectedItemsEngine.Commit(state, prepared);
        _activeBatch = prepared.Batch;
        _prepared = null;
        _preparedSelectionKey = key;
        context.BatchId = prepared.Batch.Id;
        state.Procurement.ActiveBatchId = prepared.Batch.Id;
        RfqEmailDraft priorDraft = _editingDraft;
        _loadingProcurement = true;
        _emailSelect.ItemsSource = prepared.Batch.Emails.Where(d => !d.IsDeleted).ToArray();
        // The previously edited draft is reselected by id in the new batch. If it is missing, the
        // first visible draft is selected instead.
        _emailSelect.SelectedItem = priorDraft == null ? null : prepared.Batch.Emails.FirstOrDefault(d => d.Id == priorDraft.Id);
        if (_emailSelect.SelectedIndex < 0)
          _emailSelect.SelectedIndex = 0;
        _loadingProcurement = false;
        LoadEmailDraft();
        context.Status = readyStatus;
        _status.Text = Lq("RFQ items updated · generate the current attachment when needed", "تم تحديث البنود · أنشئ المرفق الحالي عند الحاجة");
        RefreshAttachmentList();
        UpdateEmailActionHierarchy();
        UpdateRemainingStagePresentation();
        await _viewModel.SaveStateAsync();
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
        // Failures from superseded requests are ignored, so only the current request can mark the
        // context Failed.
        if (!RequestContextStillCurrent(token, state, context, contextId, revision, key))
          return;
        context.Status = RfqPreparationStatus.Failed;
        context.Failure = ex.Message;
        _status.Text = Lq("RFQ generation failed: ", "تعذر تجهيز طلب الأسعار: ") + ex.Message;
        UpdateEmailActionHierarchy();
        await _viewModel.SaveStateAsync();
      }
    }

    /// <summary>
    /// Saves the current draft edits first. Each check below either throws or returns before any
    /// file is written.
    /// </summary>
    private async Task CreateHandoffDraftAsync()
    {
      await SaveDraftAsync();
      object selectedItem = _emailSelect.SelectedItem;
      RfqEmailDraft draft = selectedItem as RfqEmailDraft;
      if (draft == null)
        throw new InvalidOperationException("Select a vendor to prepare an email.");
      // Single throws unless exactly one RFQ carries the draft's RfqId.
      RfqRecord rfq = _viewModel.State.Rfqs.Single<RfqRecord>((RfqRecord r) => r.Id == draft.RfqId);
      SourcePartitionRegistry.EnsureRfqExportEligible(_viewModel.State, rfq);
      if (RfqScopeBuilder.ValidateForExportOrSend(rfq).Count > 0)
      {
        throw new InvalidOperationException(RfqScopeBuilder.ExportOrSendBlockingMessage([rfq]));
      }
      if (!RenriRio.Core.Procurement.RfqMailDraftPolicy.ValidRecipients(draft.Recipient.Email))
        throw new InvalidOperationException("NO VERIFIED SALES CONTACT");
      // Vendors are searched in project state and then in the session list, matched by the
      // recipient's vendor id.
      RenriRio.Core.Domain.VendorRecord vendor = _viewModel.State.Vendors.Concat<RenriRio.Core.Domain.VendorRecord>((IEnumerable<RenriRio.Core.Domain.VendorRecord>) _sessionVendors).FirstOrDefault<RenriRio.Core.Domain.VendorRecord>((RenriRio.Core.Domain.VendorRecord v) => v.Id == draft.Recipient.VendorId);
      // A contact matches when both emails are equal after VendorRecord.NormalisedEmail.
      RenriRio.Core.Domain.VendorContact contact = vendor == null ? (RenriRio.Core.Domain.VendorContact) null : vendor.Contacts.FirstOrDefault<RenriRio.Core.Domain.VendorContact>((RenriRio.Core.Domain.VendorContact c) => RenriRio.Core.Domain.VendorRecord.NormalisedEmail(c.Email) == RenriRio.Core.Domain.VendorRecord.NormalisedEmail(draft.Recipient.Email));
      if (vendor?.DoNotContact == true || vendor?.DeletedAtUtc.HasValue == true || contact?.DoNotContact == true || contact?.RemovedByUser == true || contact?.IsActive == false)
        throw new InvalidOperationException("Contact disabled.");
      // A linked vendor's recipient whose evidence is no longer current is sent back for review.
      // The exception is when the engineer approved exactly this email address.
      if (draft.Recipient.VendorId != Guid.Empty && !draft.Recipient.Evidence.IsCurrent(DateTimeOffset.UtcNow) && draft.EngineerApprovedUnverifiedEmail != draft.Recipient.Email)
      {
        UpdateRecipientReview();
        ((UIElement) _recipient).Focus();
        return;
      }
      if (!_interaction.Confirm(Lq("Email delivery is not configured. Create a prepared draft for review in your email application?", "الإرسال المباشر غير مُعدّ. إنشاء مسودة جاهزة للمراجعة في تطبيق البريد؟") + "\n\n" + draft.Recipient.VendorName + "\n" + draft.Recipient.Email + "\n" + draft.Subject, "Create email draft"))
        return;
      string folder = _interaction.SelectFolder("Save prepared email draft", _viewModel.State.LastRfqFolder);
      if (folder == null)
        return;
      // Each handoff gets its own folder named from the reference and the local time, in the form
      // Q7-yyyyMMdd-HHmmss. Repeated exports therefore do not overwrite each other.
      string outputFolder = Path.Combine(folder, rfq.Reference + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
      Directory.CreateDirectory(outputFolder);
      string workbook = Path.Combine(outputFolder, rfq.Reference + ".xlsx");
      var recipient = draft.Recipient;
      await Task.Run(() => ExportRecipientWorkbook(rfq, recipient, workbook));
      // Only batch attachments that apply to this draft or its RFQ are included, and they are
      // checked as unchanged before use.
      RfqAttachment[] selectedAttachments = _activeBatch.Attachments.Where<RfqAttachment>((RfqAttachment a) => AttachmentAppliesTo(a, draft.Id, draft.RfqId)).ToArray<RfqAttachment>();
      await Task.Run(() => VerifyAttachmentsUnchanged(selectedAttachments));
      // The exported workbook is placed first, ahead of the selected attachments.
      string[] attachments = selectedAttachments.Select<RfqAttachment, string>((RfqAttachment a) => a.Path).Prepend<string>(workbook).ToArray<string>();
      string[] competingRecipients = RenriRio.Core.Procurement.RfqMailDraftPolicy.CompetingRecipients(draft, _activeBatch, _viewModel.State.Vendors.Concat<RenriRio.Core.Domain.VendorRecord>((IEnumerable<RenriRio.Core.Domain.VendorRecord>) _sessionVendors));
      SelectedItemsRFQEmailComposer.ApplyIdentity(draft, rfq, _viewModel.CurrentEngineerIdentity);
      EmailDeliveryResult result = await new RfqEmailDraftService().CreateDraftAsync(draft, (IReadOnlyList<string>) attachments, Path.Combine(outputFolder, "Prepared email.eml"), (IReadOnlyList<string>) competingRecipients, true);
      // The draft is marked reviewed and prepared, an audit entry is added, and the RFQ's
      // recipient is set. This happens only after the draft service returns a result, and the
      // state is then saved.
      draft.Reviewed = true;
      draft.PreparedAtUtc = new DateTimeOffset?(DateTimeOffset.UtcNow);
      draft.Audit.Add(new QuotationAuditEntry()
      {
        Action = "EMAIL_DRAFT_CREATED",
        Details = result.Path
      });
      rfq.Recipient = draft.Recipient;
      await _viewModel.SaveStateAsync();
      _status.Text = Lq("Draft created · not sent", "تم إنشاء المسودة · لم تُرسل");
      // The created draft is opened through the shell, which hands it to the default application
      // for that file type.
      Process.Start(new ProcessStartInfo(result.Path)
      {
        UseShellExecute = true
      });
    }
  }
