/*
 * Generates, checks, exports and submits the Excel RFQ workbook that goes with a supplier email
 * draft. CreateOrRefreshAttachment reuses the draft's latest workbook when its fingerprints,
 * recipient and SHA-256 still match; otherwise it writes a new one and marks older copies deleted.
 * ExportCurrentAttachment and SendAsync both re-check that attachment through
 * ValidateGeneratedAttachment before using it. SendAsync blocks a second concurrent submission of
 * the same draft, applies the rules for the chosen mode and hashes the exact message into a key
 * that rejects duplicates. It then stages copies of the attachments, calls the provider, and
 * records the outcome on the draft, the batch's communications and audit, the archive and the
 * recipient history.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Persistence;

namespace RenriRio.Infrastructure.Email;

/// <summary>
/// The recipient history store and the beforeSubmit hook are optional; the hook is awaited after
/// the attachments are staged and before the provider is called.
/// </summary>
public sealed class RfqEmailSendCoordinator(
    IEmailProvider provider,
    RfqGroupedWorkbookExporter workbookExporter,
    RfqRecipientHistoryStore? history = null,
    Func<CancellationToken, Task>? beforeSubmit = null)
{
    /// <summary>
    /// Static, so it is shared by every coordinator instance in the process; it is keyed by draft
    /// id and used only as a set, so the byte value is ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> InFlight = new();

    /// <summary>
    /// Vendors added to state.Vendors only for the competing-recipient check in SendCoreAsync; the
    /// default is empty.
    /// </summary>
    public IEnumerable<VendorRecord> SessionVendors { get; init; } = [];

    /// <summary>
    /// Returns the path that the exporter wrote; CreateOrRefreshAttachmentCore passes it a fresh
    /// subfolder each time.
    /// </summary>
    public string CreatePreviewWorkbook(ProjectState state, RfqBatch batch,
        RfqEmailDraft draft, string folder) =>
        workbookExporter.Export(state, batch, draft, folder);

    public RfqAttachment CreateOrRefreshAttachment(
        ProjectState state, RfqBatch batch, RfqEmailDraft draft, string folder)
    {
        // Locking on the batch instance serializes attachment generation for that batch in this
        // process, so two callers cannot both decide to regenerate and add competing attachments.
        lock (batch)
        {
            return CreateOrRefreshAttachmentCore(state, batch, draft, folder);
        }
    }

    private RfqAttachment CreateOrRefreshAttachmentCore(
        ProjectState state, RfqBatch batch, RfqEmailDraft draft, string folder)
    {
        RfqGeneratedContent.Validate(draft);
        // Identity is applied to the draft before the fingerprints are compared, so the comparison
        // sees the draft as it will be rendered.
        ApplyCurrentIdentity(state, batch, draft);
        // Takes the newest live generated attachment for this draft; older ones are kept but
        // flagged IsDeleted.
        var existing = batch.Attachments.LastOrDefault(a =>
            a.IsGeneratedRfq && a.DraftId == draft.Id && !a.IsDeleted);
        // Reuse needs every check to pass: both fingerprints unchanged, the recipient email the
        // document was built for still equal to the current one, and the file present with its
        // recorded hash. A changed recipient address alone forces a new workbook.
        if (existing is not null &&
            existing.ContentFingerprint == ContentFingerprint(state, batch, draft) &&
            existing.SourceFingerprint ==
                RfqWorkbookContent.SourceFingerprint(state, batch, draft) &&
            draft.DocumentRecipient?.Email == draft.Recipient.Email &&
            File.Exists(existing.Path) &&
            FileHash(existing.Path) == existing.Sha256)
        {
            // The reused attachment is stored in the archive again, and the draft is marked as
            // having its attachment notice, just as for a new file.
            ProjectRfqArchive.CreateDefault().Store(state, batch, draft, existing);
            RfqGeneratedContent.SetAttachmentNotice(draft, true);
            return existing;
        }

        // Kept so the draft can be restored if the export throws.
        var previousDocumentRecipient = draft.DocumentRecipient;
        // The JSON round trip creates a separate RfqRecipient object, so later edits to
        // draft.Recipient do not change the recipient recorded for the document.
        draft.DocumentRecipient = JsonSerializer.Deserialize<RfqRecipient>(
            JsonSerializer.Serialize(draft.Recipient));
        Directory.CreateDirectory(folder);
        string path;
        try
        {
            // A new GUID subfolder per generation keeps the older workbook file in place, where
            // the attachment records that still point to it can find it.
            path = CreatePreviewWorkbook(
                state, batch, draft, Path.Combine(folder, Guid.NewGuid().ToString("N")));
        }
        catch
        {
            draft.DocumentRecipient = previousDocumentRecipient;
            throw;
        }
        var file = new FileInfo(path);
        // A missing or zero-length result is treated as a failed generation.
        if (!file.Exists || file.Length == 0)
            throw new IOException("RFQ attachment could not be generated.");
        // The attachment is tied to the first id in RfqIds, or to RfqId when that list is empty;
        // ValidateGeneratedAttachment later requires this id to be in the draft's RFQ set.
        var attachment = new RfqAttachment
        {
            Path = path,
            FileName = file.Name,
            Sha256 = FileHash(path),
            DraftId = draft.Id,
            RfqId = draft.RfqIds.Count > 0 ? draft.RfqIds[0] : draft.RfqId,
            IsGeneratedRfq = true,
            ContentFingerprint = ContentFingerprint(state, batch, draft),
            SourceFingerprint =
                RfqWorkbookContent.SourceFingerprint(state, batch, draft)
        };
        ProjectRfqArchive.CreateDefault().Store(
            state, batch, draft, attachment);
        // Other drafts for the same RFQ intentionally retain their own snapshots.
        foreach (var old in batch.Attachments.Where(a =>
            a.IsGeneratedRfq && a.DraftId == draft.Id && !a.IsDeleted))
        {
            old.IsDeleted = true;
        }
        batch.Attachments.Add(attachment);
        RfqGeneratedContent.SetAttachmentNotice(draft, true);
        // The audit line records byte length and hash, so the file that was generated can be
        // matched later.
        batch.Audit.Add(new QuotationAuditEntry
        {
            Action = "RFQ_ATTACHMENT_GENERATED",
            Details =
                $"draft={draft.Id:N}; file={attachment.FileName}; bytes={file.Length}; sha256={attachment.Sha256}"
        });
        return attachment;
    }

    /// <summary>
    /// Copies the current validated workbook to a chosen path without regenerating it; it throws if
    /// no live generated attachment exists.
    /// </summary>
    public string ExportCurrentAttachment(
        ProjectState state, RfqBatch batch,
        RfqEmailDraft draft, string destinationPath)
    {
        // Checks every RFQ in this batch that the draft covers: the RfqIds list when it has
        // entries, otherwise the single RfqId.
        foreach (var selectedRfq in state.Rfqs.Where(record =>
            record.BatchId == batch.Id &&
            (draft.RfqIds.Count > 0
                ? draft.RfqIds.Contains(record.Id)
                : draft.RfqId == record.Id)))
        {
            SourcePartitionRegistry.EnsureRfqExportEligible(state, selectedRfq);
        }
        var source = batch.Attachments.LastOrDefault(item =>
            item.IsGeneratedRfq && item.DraftId == draft.Id && !item.IsDeleted) ??
            throw new InvalidOperationException(
                "RFQ attachment could not be generated.");
        ValidateGeneratedAttachment(state, batch, draft, source);
        var destination = Path.GetFullPath(destinationPath);
        // Ensures the file ends in .xlsx; for example "C:\out\quote" becomes "C:\out\quote.xlsx"
        // and "quote.xls" becomes "quote.xls.xlsx".
        if (!Path.GetExtension(destination).Equals(
                ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            destination += ".xlsx";
        }
        // GetDirectoryName returns null for a root path, so "." is used instead.
        Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
        // The copy is skipped when the destination is the source file itself (compared
        // case-insensitively); otherwise an existing file at the destination is overwritten.
        if (!Path.GetFullPath(source.Path).Equals(
                destination, StringComparison.OrdinalIgnoreCase))
            File.Copy(source.Path, destination, true);
        // Hashing the destination confirms that the exported bytes are exactly those recorded for
        // the attachment.
        if (FileHash(destination) != source.Sha256)
            throw new IOException(
                "Exported RFQ workbook does not match the attachment shown in Email Dock.");
        batch.Audit.Add(new QuotationAuditEntry
        {
            Action = "RFQ_EXPORTED",
            Details =
                $"draft={draft.Id:N}; source={source.Path}; destination={destination}; sha256={source.Sha256}"
        });
        return destination;
    }

    public static string ContentFingerprint(
        ProjectState state, RfqBatch batch, RfqEmailDraft draft)
        => RfqWorkbookContent.Fingerprint(state, batch, draft);

    /// <summary>
    /// Maps the boolean form to a mode: the test flag wins, then a manual draft gives Manual, and
    /// anything else is a Supplier send.
    /// </summary>
    public Task<EmailSendResult> SendAsync(
        ProjectState state, RfqBatch batch, RfqEmailDraft draft,
        string outputFolder, bool sendTestToMyself,
        bool engineerConfirmed, bool allowResend = false,
        bool allowWithoutAttachment = false,
        CancellationToken cancellationToken = default)
        => SendAsync(
            state, batch, draft, outputFolder,
            sendTestToMyself ? RfqSendMode.Test :
            RfqMailDraftPolicy.IsManual(draft) ? RfqSendMode.Manual :
            RfqSendMode.Supplier, engineerConfirmed, allowResend,
            allowWithoutAttachment, cancellationToken);

    public async Task<EmailSendResult> SendAsync(
        ProjectState state, RfqBatch batch, RfqEmailDraft draft,
        string outputFolder, RfqSendMode mode, bool engineerConfirmed,
        bool allowResend = false, bool allowWithoutAttachment = false,
        CancellationToken cancellationToken = default)
    {
        // TryAdd fails while any call for the same draft id is running in this process; the
        // finally block removes the entry on every exit, including exceptions and cancellation.
        if (!InFlight.TryAdd(draft.Id, 0))
            throw new InvalidOperationException(
                "This message is already being submitted. Wait for the result.");
        try
        {
            return await SendCoreAsync(
                state, batch, draft, outputFolder, mode, engineerConfirmed,
                allowResend, allowWithoutAttachment,
                cancellationToken).ConfigureAwait(false);
        }
        finally { InFlight.TryRemove(draft.Id, out _); }
    }

    private async Task<EmailSendResult> SendCoreAsync(
        ProjectState state, RfqBatch batch, RfqEmailDraft draft,
        string outputFolder, RfqSendMode mode, bool engineerConfirmed,
        bool allowResend, bool allowWithoutAttachment,
        CancellationToken cancellationToken)
    {
        var isTest = mode == RfqSendMode.Test;
        var isManual = mode == RfqSendMode.Manual;
        if (draft.IsDeleted || batch.IsCancelled)
            throw new InvalidOperationException(
                "This draft or RFQ was deleted or cancelled.");
        RfqGeneratedContent.Validate(draft);
        if (!engineerConfirmed)
            throw new InvalidOperationException(
                "Explicit confirmation is required before sending.");
        // The supplier batch only sends to an included, non-manual draft whose selected vendor and
        // contact are still allowed to receive mail.
        if (mode == RfqSendMode.Supplier)
        {
            if (draft.Excluded)
                throw new InvalidOperationException(
                    "This supplier is excluded from the send batch.");
            if (RfqMailDraftPolicy.IsManual(draft))
                throw new InvalidOperationException(
                    "This draft uses manual recipients. Use Send direct instead of the supplier batch.");
            if (string.IsNullOrWhiteSpace(draft.Recipient.VendorName))
                throw new InvalidOperationException(
                    "Select a supplier before batch sending.");
            var currentVendor = state.Vendors.FirstOrDefault(v =>
                v.Id == draft.Recipient.VendorId);
            var currentContact = currentVendor?.Contacts.FirstOrDefault(c =>
                c.Id == draft.Recipient.ContactId);
            // If the vendor or contact is not found in state, the null-conditional checks evaluate
            // to false, and only the draft's own DoNotContact flag can block.
            if (draft.Recipient.DoNotContact ||
                currentVendor?.DoNotContact == true ||
                currentVendor?.DeletedAtUtc is not null ||
                currentContact?.DoNotContact == true ||
                currentContact?.RemovedByUser == true ||
                currentContact?.IsActive == false)
                throw new InvalidOperationException(
                    "The selected supplier contact is disabled or marked Do Not Contact.");
        }
        // Manual mode is accepted only when the draft itself is a manual-recipient draft.
        if (isManual && !RfqMailDraftPolicy.IsManual(draft))
            throw new InvalidOperationException(
                "Enter the direct recipient explicitly before using manual direct sending.");
        // Test sends go to the connected account, so To, CC and BCC are not validated or used in
        // Test mode.
        if (!isTest &&
            !RfqMailDraftPolicy.ValidRecipients(draft.Recipient.Email))
            throw new InvalidOperationException(
                "Enter valid email addresses in To.");
        // CC and BCC are validated only when they contain something other than whitespace.
        if (!isTest &&
            ((draft.Cc.Trim().Length > 0 &&
              !RfqMailDraftPolicy.ValidRecipients(draft.Cc)) ||
             (draft.Bcc.Trim().Length > 0 &&
              !RfqMailDraftPolicy.ValidRecipients(draft.Bcc))))
            throw new InvalidOperationException(
                "An email address in To, CC or BCC is invalid.");
        if (string.IsNullOrWhiteSpace(draft.Subject) ||
            string.IsNullOrWhiteSpace(draft.Body))
            throw new InvalidOperationException(
                "Email subject and body are required.");
        var to = isTest ? [] :
            RfqMailDraftPolicy.Addresses(draft.Recipient.Email).ToArray();
        var recipientKeys = to.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var cc = isTest ? [] : RfqMailDraftPolicy.Addresses(draft.Cc)
            .Where(recipientKeys.Add).ToArray();
        var bcc = isTest ? [] : RfqMailDraftPolicy.Addresses(draft.Bcc)
            .Where(recipientKeys.Add).ToArray();
        // Competing vendors are looked up in both the project vendors and SessionVendors.
        if (!isTest && RfqMailDraftPolicy.CompetingRecipients(
                draft, batch, state.Vendors.Concat(SessionVendors)).Length > 0)
            throw new InvalidOperationException(
                "Competing vendor addresses require separate supplier messages.");
        if (!isTest && !draft.Reviewed)
            throw new InvalidOperationException(
                "Review the visible recipients and RFQ before sending.");

        // Every RFQ id on the draft must resolve to a non-cancelled RFQ in this batch. For
        // example, ids {A, B} with B cancelled leave one match against two ids, so the send is
        // refused.
        var rfqIds = (draft.RfqIds.Count > 0 ? draft.RfqIds : [draft.RfqId]).ToHashSet();
        var draftRfqs = state.Rfqs.Where(record =>
            record.BatchId == batch.Id && rfqIds.Contains(record.Id) &&
            record.Status != RfqStatus.Cancelled).ToArray();
        if (draftRfqs.Length == 0 || draftRfqs.Length != rfqIds.Count)
            throw new InvalidOperationException(
                "The draft is not associated with the current RFQ groups. Create the RFQ again.");
        foreach (var rfq in draftRfqs)
            SourcePartitionRegistry.EnsureRfqExportEligible(state, rfq);
        // Any validation message from any of the draft's RFQs blocks the send, and the combined
        // message is shown.
        if (draftRfqs.SelectMany(
                RfqScopeBuilder.ValidateForExportOrSend).Any())
            throw new InvalidOperationException(
                RfqScopeBuilder.ExportOrSendBlockingMessage(draftRfqs));
        var generated = batch.Attachments.LastOrDefault(a =>
            a.IsGeneratedRfq && a.DraftId == draft.Id && !a.IsDeleted);
        // Sending without a generated workbook is allowed only when the caller passes
        // allowWithoutAttachment.
        if (generated is null && !allowWithoutAttachment)
            throw new InvalidOperationException(
                "RFQ attachment is required before sending. Use Add RFQ Attachment.");
        if (generated is not null)
            ValidateGeneratedAttachment(state, batch, draft, generated);
        // The generated workbook comes first, then user attachments that are live and scoped
        // either to no draft or to this draft, and either to no RFQ or to one of the draft's RFQs.
        var attachments = (generated is null ? [] : new[] { generated }).ToList();
        attachments.AddRange(batch.Attachments.Where(a =>
            !a.IsDeleted && !a.IsGeneratedRfq &&
            (a.DraftId is null || a.DraftId == draft.Id) &&
            (a.RfqId is null || rfqIds.Contains(a.RfqId.Value))));
        // Each file must exist, be non-empty and have a recorded hash that still matches its
        // current bytes.
        foreach (var attachment in attachments)
        {
            if (!File.Exists(attachment.Path))
                throw new FileNotFoundException(
                    "RFQ attachment is no longer available.", attachment.Path);
            if (new FileInfo(attachment.Path).Length == 0)
                throw new IOException("RFQ attachment is empty: " + attachment.FileName);
            if (string.IsNullOrWhiteSpace(attachment.Sha256))
                throw new IOException(
                    "Attachment integrity has not been recorded. Remove and add the file again: " +
                    attachment.FileName);
            if (FileHash(attachment.Path) != attachment.Sha256)
                throw new IOException(
                    "RFQ attachment changed after it was selected: " + attachment.FileName);
        }

        // Copy the draft into immutable locals immediately before the awaited provider
        // call so an edit made during the awaited connection check cannot be sent.
        var intendedRecipient = draft.Recipient.Email;
        var subject = draft.Subject;
        var bodyText = draft.Body;
        // The HTML body is rebuilt from the draft's HTML, plain text and language before it is
        // used in the message key and the request.
        var bodyHtml = RfqSafeHtml.Clean(
            draft.BodyHtml, bodyText, draft.Language);
        var vendorName = draft.Recipient.VendorName;
        var vendorId = draft.Recipient.VendorId;
        // The send needs a connected account with a valid address; the provider's BlockingReason
        // is shown when it has one, otherwise a default message.
        var connection = await provider.GetConnectionAsync(
            cancellationToken).ConfigureAwait(false);
        if (connection.Status != EmailConnectionStatus.Connected ||
            !RfqMailDraftPolicy.ValidRecipients(connection.EmailAddress))
        {
            throw new InvalidOperationException(
                connection.BlockingReason.Length > 0 ? connection.BlockingReason :
                "Connect a Microsoft email account before sending.");
        }
        // A test message goes to the connected account's own address; other modes join the To
        // addresses with "; ".
        var actualTo = isTest ? connection.EmailAddress : string.Join("; ", to);
        // The identity covers account, mode, recipients, subject, both bodies, and each
        // attachment's file name and hash, but not its path. The same content always yields the
        // same key, and any change yields a different one.
        var messageIdentity = JsonSerializer.Serialize(new
        {
            Account = connection.AccountId + connection.EmailAddress,
            Mode = mode, To = actualTo,
            Cc = cc, Bcc = bcc, Subject = subject, Body = bodyText,
            BodyHtml = bodyHtml,
            Attachments = attachments.Select(a => new
            {
                a.FileName, a.Sha256
            }).ToArray()
        });
        // The key is the uppercase hex SHA-256 of the UTF-8 JSON.
        var key = Convert.ToHexString(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(messageIdentity)));
        // Unless allowResend is set, the send is refused when this draft last had the same key
        // accepted, when any communication in the batch with this key is Sent, or when a non-test
        // send targets a draft already Sent with no recorded key.
        if (!allowResend &&
            (draft.LastAcceptedMessageKey == key ||
             batch.Communications.Any(c =>
                c.SubmissionKey == key &&
                c.Status == RfqSupplierCommunicationStatus.Sent) ||
             (!isTest &&
              draft.Status == RfqSupplierCommunicationStatus.Sent &&
              draft.LastAcceptedMessageKey.Length == 0)))
        {
            throw new RfqDuplicateSubmissionException();
        }
        // Each submission gets its own staging folder under Submission, and each attachment gets a
        // subfolder named by its Id, so two attachments with the same file name cannot collide.
        var stagingFolder = Path.Combine(
            outputFolder, "Submission", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stagingFolder);
        var durableAttachments = new List<string>();
        try
        {
            foreach (var source in attachments)
            {
                var step = Path.Combine(
                    stagingFolder, source.Id.ToString("N"));
                Directory.CreateDirectory(step);
                var destination = Path.Combine(step, Path.GetFileName(source.Path));
                // The copy does not overwrite, and the copy's hash is checked, so the provider
                // receives exactly the bytes that were validated.
                File.Copy(source.Path, destination, false);
                durableAttachments.Add(destination);
                if (FileHash(destination) != source.Sha256)
                    throw new IOException(
                        "RFQ attachment changed after it was selected: " + source.FileName);
            }
            // The hook runs after staging, and cancellation is checked after it, before any
            // attempt is counted.
            await (beforeSubmit?.Invoke(cancellationToken) ?? Task.CompletedTask)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The receipt is created with the message key and resend flag before the attempt, is
            // written once with the outcome, and is disposed when this try block exits.
            using var receipt = new RfqSubmissionReceipt(
                Path.Combine(outputFolder, "Receipts"), key, allowResend);
            var correlationId = Guid.NewGuid().ToString();
            // The counter is incremented before the provider call, so failed and uncertain
            // attempts are counted too.
            draft.SendAttempts += 1;
            draft.LastAttemptAtUtc = DateTimeOffset.UtcNow;
            EmailSendResult result;
            try
            {
                // The provider receives the staged copies, not the original attachment paths,
                // together with the locals captured before the connection check.
                result = await provider.SendAsync(new EmailSendRequest(
                    batch.Id, draft.Id, actualTo, intendedRecipient,
                    subject, bodyText, durableAttachments.ToArray(), isTest,
                    true, correlationId, cc, bcc, bodyHtml, connection.AccountId),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A network failure may occur after Outlook/Graph accepted the
                // message. Never overwrite a previous success or invite a blind
                // duplicate resend; keep a plain-text journal for audit/recovery.
                result = new EmailSendResult(
                    false, provider.Kind.ToString(), connection.EmailAddress,
                    actualTo, "", DateTimeOffset.UtcNow,
                    "Microsoft acceptance is unconfirmed. Check Sent Items before resending.",
                    true);
            }
            // The outcome is written as "accepted", "uncertain" or "declined", in that order of
            // precedence.
            receipt.Write(result.Succeeded
                ? "accepted" : result.DeliveryUncertain ? "uncertain" : "declined");
            // These provider details are updated for every mode, test sends included.
            draft.Provider = result.Provider;
            draft.ProviderOperationId = result.ProviderOperationId;
            draft.LastActualRecipient = result.ActualRecipient;
            draft.LastSendWasTest = isTest;
            draft.LastFailureReason = result.FailureReason;
            // Success maps to Sent, an uncertain result to DeliveryUnconfirmed, and anything else
            // to Failed.
            var rfqStatus = result.Succeeded
                ? RfqSupplierCommunicationStatus.Sent
                : result.DeliveryUncertain
                    ? RfqSupplierCommunicationStatus.DeliveryUnconfirmed
                    : RfqSupplierCommunicationStatus.Failed;
            // Test sends do not change the draft's supplier status or SentAtUtc.
            if (!isTest)
            {
                draft.Status = rfqStatus;
                if (result.Succeeded) draft.SentAtUtc = result.AttemptedAtUtc;
            }
            if (result.Succeeded)
            {
                // Recording the key lets the duplicate check refuse an identical message later;
                // PreparedAtUtc is set only if it is still empty.
                draft.LastAcceptedMessageKey = key;
                draft.PreparedAtUtc ??= result.AttemptedAtUtc;
                // The archive is updated only for supplier sends with a generated workbook;
                // exception types other than IO and access errors still propagate.
                if (mode == RfqSendMode.Supplier && generated is not null)
                {
                    try
                    {
                        ProjectRfqArchive.CreateDefault().RecordSent(
                            batch, generated, result.AttemptedAtUtc,
                            result.ActualRecipient);
                    }
                    catch (Exception ex) when (
                        ex is IOException or UnauthorizedAccessException)
                    {
                        // Email send remains authoritative.
                        batch.Audit.Add(new QuotationAuditEntry
                        {
                            Action = "RFQ_ARCHIVE_STATUS_PENDING",
                            Details = ex.Message
                        });
                    }
                }
                if (history is not null)
                {
                    try
                    {
                        // History gets the actual recipient plus CC and BCC, with the account's
                        // display name for tests, an empty name for manual sends and the vendor
                        // name for supplier sends; save failures of the listed types go to the
                        // audit.
                        await history.RecordAcceptedAsync(
                            connection, result,
                            new[] { result.ActualRecipient }.Concat(cc).Concat(bcc),
                            isTest ? connection.DisplayName : isManual ? "" : vendorName)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (
                        ex is IOException or UnauthorizedAccessException or JsonException)
                    {
                        batch.Audit.Add(new QuotationAuditEntry
                        {
                            Action = "RECIPIENT_HISTORY_SAVE_FAILED",
                            Details = ex.Message
                        });
                    }
                }
            }
            // A communication record is added for every outcome; Revision is the highest revision
            // among the draft's RFQs, and CopyRecipients joins CC and BCC.
            batch.Communications.Add(new RfqCommunicationRecord
            {
                CorrelationId = correlationId, RfqBatchId = batch.Id,
                RfqId = draft.RfqId, DraftId = draft.Id, SupplierId = vendorId,
                SupplierName = vendorName, IntendedRecipient = intendedRecipient,
                ActualRecipient = result.ActualRecipient,
                CopyRecipients = string.Join("; ", cc.Concat(bcc)),
                SenderAccount = result.Sender, Subject = subject,
                RfqReference = batch.Reference,
                Revision = draftRfqs.Select(r => r.Revision).DefaultIfEmpty().Max(),
                AttachmentFileName = generated?.FileName ?? "",
                Provider = result.Provider,
                ProviderOperationId = result.ProviderOperationId,
                Status = rfqStatus, PreparedAtUtc = draft.PreparedAtUtc ?? result.AttemptedAtUtc,
                SentAtUtc = result.Succeeded ? result.AttemptedAtUtc : null,
                LastAttemptAtUtc = result.AttemptedAtUtc,
                AttemptCount = draft.SendAttempts, IsTestMode = isTest,
                IsResend = allowResend, SendMode = mode,
                SubmissionKey = key, FailureReason = result.FailureReason
            });
            // Only a successful supplier send moves the draft's RFQ records to Sent.
            if (result.Succeeded && mode == RfqSendMode.Supplier)
            {
                foreach (var rfqRecord in draftRfqs)
                    rfqRecord.Status = RfqStatus.Sent;
            }
            batch.Audit.Add(new QuotationAuditEntry
            {
                Action = result.Succeeded
                    ? "EMAIL_PROVIDER_ACCEPTED" : "EMAIL_SEND_FAILED",
                Details =
                    $"mode={mode}; recipient={result.ActualRecipient}; correlation={correlationId}; provider={result.Provider}; operation={result.ProviderOperationId}; error={result.FailureReason}"
            });
            // A tracked outbound mail is attached to the notification only when the provider
            // accepted the message.
            ApplicationNotificationEvents.Sent(new RfqSendEvent(
                state.ProjectId, draft.RfqId, batch.Reference, result.Succeeded, isTest)
            {
                AccountId = connection.AccountId,
                Outbound = result.Succeeded ? new TrackedRfqMail(
                    state.ProjectId, draft.RfqId, batch.Reference,
                    correlationId, string.Join("; ",
                        new[] { result.ActualRecipient }.Concat(cc).Concat(bcc)),
                    result.AttemptedAtUtc, "", "", subject, "") : null
            });
            return result;
        }
        finally
        {
            // Deletes each staged file and its per-attachment folder, then the staging folder. IO
            // and access errors are ignored, so cleanup never replaces the result or the original
            // exception.
            foreach (var f in durableAttachments)
            {
                try { File.Delete(f); Directory.Delete(Path.GetDirectoryName(f)!); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            try { Directory.Delete(stagingFolder); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Throws unless the attachment belongs to this draft and one of its RFQs, is present,
    /// non-empty and unchanged by hash, matches the current content fingerprint, opens as a
    /// complete workbook, and, when a source fingerprint was recorded, still matches the selected
    /// source items.
    /// </summary>
    private static void ValidateGeneratedAttachment(
        ProjectState state, RfqBatch batch,
        RfqEmailDraft draft, RfqAttachment attachment)
    {
        if (attachment.DraftId != draft.Id || !attachment.IsGeneratedRfq ||
            attachment.IsDeleted ||
            attachment.RfqId is null ||
            !(draft.RfqIds.Count > 0 ? draft.RfqIds : [draft.RfqId])
                .Contains(attachment.RfqId.Value))
            throw new InvalidOperationException(
                "The RFQ attachment belongs to another draft or RFQ. Generate the correct attachment.");
        if (!File.Exists(attachment.Path))
            throw new FileNotFoundException(
                "Review required: RFQ attachment is no longer available.", attachment.Path);
        if (new FileInfo(attachment.Path).Length == 0)
            throw new IOException("Review required: RFQ attachment is empty.");
        if (string.IsNullOrWhiteSpace(attachment.Sha256) ||
            FileHash(attachment.Path) != attachment.Sha256)
            throw new IOException(
                "Review required: RFQ attachment changed after generation. Generate it again before sending.");
        if (string.IsNullOrWhiteSpace(attachment.ContentFingerprint) ||
            ContentFingerprint(state, batch, draft) != attachment.ContentFingerprint)
            throw new InvalidOperationException(
                "Review required: RFQ items changed after attachment generation. Generate the RFQ attachment again before sending.");
        try
        {
            // An .xlsx file is a zip package, so it is treated as corrupt when either required
            // part is missing.
            using var archive = System.IO.Compression.ZipFile.OpenRead(
                attachment.Path);
            if (archive.GetEntry("[Content_Types].xml") is null ||
                archive.GetEntry("xl/workbook.xml") is null)
                throw new InvalidDataException("The RFQ workbook is corrupted. Generate the attachment again.");
            // Confirm every compressed part can be read even when only the
            // external container prefix changes; encrypted/corrupt parts fail
            // before the provider sees the message.
            foreach (var entry in archive.Entries.Where(
                e => e.Name.Length > 0))
            {
                using var stream = entry.Open();
                // Reading each entry to the end forces it to be fully decompressed, so a damaged
                // part throws here.
                stream.CopyTo(Stream.Null);
            }
        }
        catch (InvalidDataException ex)
        {
            throw new IOException(
                "The RFQ workbook is corrupted. Generate the attachment again.", ex);
        }
        var workbookSource = RfqWorkbookContent.SourceFingerprint(
            state, batch, draft);
        // An empty recorded source fingerprint skips this check.
        if (attachment.SourceFingerprint.Length > 0 &&
            workbookSource != attachment.SourceFingerprint)
            throw new InvalidOperationException(
                "Review required: Selected BOQ items changed after RFQ generation. Create the RFQ again before sending.");
    }

    /// <summary>
    /// Does nothing until the project's output identity is complete; otherwise it applies that
    /// identity to the draft using the first RFQ in this batch that the draft covers, and does
    /// nothing if none is found.
    /// </summary>
    private static void ApplyCurrentIdentity(
        ProjectState state, RfqBatch batch, RfqEmailDraft draft)
    {
        if (!state.OutputIdentity.IsComplete)
            return;
        var ids = (draft.RfqIds.Count > 0 ? draft.RfqIds : [draft.RfqId]).ToHashSet();
        var rfq = state.Rfqs.FirstOrDefault(record =>
            record.BatchId == batch.Id && ids.Contains(record.Id));
        if (rfq is not null)
            SelectedItemsRFQEmailComposer.ApplyIdentity(
                draft, rfq, state.OutputIdentity);
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns uppercase hex; stored hashes are compared by
    /// plain string equality, so they must be in this same form.
    /// </summary>
    private static string FileHash(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s));
    }
}
