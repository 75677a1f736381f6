/*
 * Defines the persisted RFQ data: batches, recipients, email drafts, attachments, archive records,
 * email templates and recipient history. A batch owns lists of RFQ ids, drafts, attachments,
 * archive records, communications and audit entries; drafts and archive records refer back through
 * RfqIds, DraftId and BatchId. Ids, strings and lists get defaults, so new instances start with
 * fresh GUIDs, empty text and empty lists instead of null. Members marked JsonIgnore are computed
 * on access and are left out of System.Text.Json output.
 */
using System.Text.Json.Serialization;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

public sealed class RfqBatch
{
    /// <summary>
    /// Gets a fresh GUID on construction; a value read from JSON replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Reference { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public Guid? ContextId { get; set; }
    public long SelectionRevision { get; set; }
    public string WorkspaceSelectionKey { get; set; } = "";
    public string SelectionContentFingerprint { get; set; } = "";
    public Guid ProjectId { get; set; }
    public bool IsCancelled { get; set; }
    /// <summary>
    /// Lists every BOQ item id the batch was built from, in addition to the per-draft source lists.
    /// </summary>
    public List<Guid> SourceItemIds { get; set; } = [];
    public string ProjectCountry { get; set; } = "";
    public string ProcurementMarket { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Language { get; set; } = "en";
    /// <summary>
    /// Defaults to true, so a new batch is included unless someone clears the flag.
    /// </summary>
    public bool IncludeInFullPackage { get; set; } = true;
    /// <summary>
    /// Stored as free text, not as a date type, so no format is enforced here.
    /// </summary>
    public string SubmissionDeadline { get; set; } = "";
    public string GeneralNotes { get; set; } = "";
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<Guid> RfqIds { get; set; } = [];
    public List<RfqEmailDraft> Emails { get; set; } = [];
    public List<RfqAttachment> Attachments { get; set; } = [];
    public List<RfqArchiveRecord> RfqArchive { get; set; } = [];
    public List<RfqCommunicationRecord> Communications { get; set; } = [];
    public List<QuotationAuditEntry> Audit { get; set; } = [];
}

public sealed class RfqRecipient
{
    public Guid VendorId { get; set; }
    public string VendorName { get; set; } = "";
    public string VendorType { get; set; } = "";
    public Guid? ContactId { get; set; }
    public string ContactName { get; set; } = "";
    public string Department { get; set; } = "";
    public string Email { get; set; } = "";
    public string SecondaryEmail { get; set; } = "";
    public string Telephone { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Country { get; set; } = "";
    public string Coverage { get; set; } = "";
    public Guid? ManufacturerId { get; set; }
    public string Manufacturer { get; set; } = "";
    public string FamilyId { get; set; } = "";
    /// <summary>
    /// Starts as an empty evidence object, so reading it never meets null on a new recipient.
    /// </summary>
    public VerificationEvidence Evidence { get; set; } = new();
    public bool DoNotContact { get; set; }
}

public sealed class RfqEmailDraft
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<Guid> RfqIds { get; set; } = [];
    public RfqRecipient Recipient { get; set; } = new();
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string Language { get; set; } = "en";
    public string BodyHtml { get; set; } = "";
    public string TemplateSubjectBaseline { get; set; } = "";
    public string TemplateBodyBaseline { get; set; } = "";
    public string TemplateHtmlBaseline { get; set; } = "";
    public string GeneratedSubjectBaseline { get; set; } = "";
    public string GeneratedSectionText { get; set; } = "";
    public string GeneratedSectionHtml { get; set; } = "";
    public string PendingGeneratedSectionHtml { get; set; } = "";
    public int GeneratedPresentationVersion { get; set; }
    public List<Guid> GeneratedSourceItemIds { get; set; } = [];
    public List<Guid> WorkspaceSourceItemIds { get; set; } = [];
    public bool GeneratedContentConflict { get; set; }
    public string LastAcceptedMessageKey { get; set; } = "";
    public string EngineerApprovedUnverifiedEmail { get; set; } = "";
    public bool HasGeneratedEngineering { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public RfqRecipientEntryMode RecipientMode { get; set; }
    public Guid RfqId { get; set; }
    /// <summary>
    /// Unlike Recipient, this has no initializer, so it stays null until it is assigned.
    /// </summary>
    public RfqRecipient DocumentRecipient { get; set; }
    public Guid? TemplateId { get; set; }
    public bool IsDeleted { get; set; }
    public bool ManuallyEdited { get; set; }
    public DateTimeOffset EditedAtUtc { get; set; }
    public bool Reviewed { get; set; }
    public bool Excluded { get; set; }
    public RfqSupplierCommunicationStatus Status { get; set; }
    public int SendAttempts { get; set; }
    public bool LastSendWasTest { get; set; }
    public string LastFailureReason { get; set; } = "";
    public DateTimeOffset? LastAttemptAtUtc { get; set; }
    public DateTimeOffset? PreparedAtUtc { get; set; }
    public DateTimeOffset? SentAtUtc { get; set; }
    public string Provider { get; set; } = "";
    public string ProviderOperationId { get; set; } = "";
    public string LastActualRecipient { get; set; } = "";
    /// <summary>
    /// Derived each time it is read: a recipient with an empty VendorId shows "Manual supplier
    /// email", and any other shows VendorName.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Recipient.VendorId == Guid.Empty ? "Manual supplier email" : Recipient.VendorName;
    public List<QuotationAuditEntry> Audit { get; set; } = [];
}

public sealed class RfqAttachment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string ContentFingerprint { get; set; } = "";
    public string SourceFingerprint { get; set; } = "";
    public Guid? ArchiveId { get; set; }
    public Guid? RfqId { get; set; }
    public Guid? DraftId { get; set; }
    public bool IsGeneratedRfq { get; set; }
    public bool IsDeleted { get; set; }
    [JsonIgnore]
    public long FileSizeBytes => SafeFileSize(Path);

    [JsonIgnore]
    public string DisplayLabel => $"{FileName} · {FormatSize(FileSizeBytes)}";

    private static long SafeFileSize(string path)
    {
        // The catch-all keeps DisplayLabel from throwing when the path is invalid or cannot be
        // reached.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0L; }
        catch { return 0L; }
    }
    /// <summary>
    /// Sizes under 1 MiB show as KB with at most one decimal (1536 gives "1.5 KB", 0 gives "0 KB");
    /// larger sizes show as MB with one decimal (2621440 gives "2.5 MB"). The decimal separator
    /// follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024L * 1024L ? $"{Math.Max(0L, bytes) / 1024.0:0.#} KB" : $"{bytes / 1024.0 / 1024.0:0.0} MB";
}

public sealed class RfqArchiveRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid BatchId { get; set; }
    public Guid DraftId { get; set; }
    public List<Guid> RfqIds { get; set; } = [];
    public List<Guid> SourceItemIds { get; set; } = [];
    public string Recipient { get; set; } = "";
    public string Cc { get; set; } = "";
    public string Bcc { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string ContentFingerprint { get; set; } = "";
    public int Revision { get; set; }
    public DateTimeOffset AttachedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? SentAtUtc { get; set; }
    public string ActualSentRecipient { get; set; } = "";
    /// <summary>
    /// A new record starts as Attached, with SynchronizationStatus "Pending package export" and
    /// AttachedAtUtc set to the time it was created.
    /// </summary>
    public RfqArchiveStatus Status { get; set; } = RfqArchiveStatus.Attached;
    public string SynchronizationStatus { get; set; } = "Pending package export";
    public string ExportScopeName { get; set; } = "";
    public string ExportReference { get; set; } = "";
    public string ExportRelativePath { get; set; } = "";
    public string ExportOrganizationVersion { get; set; } = "";
}

public sealed class RfqEmailTemplate
{
    public bool IsDeleted { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Language { get; set; } = "en";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Keys are compared ignoring case, so "EN" and "en" refer to the same variant.
    /// </summary>
    public Dictionary<string, RfqEmailTemplateContent> Variants { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// BodyHtml is optional and defaults to empty when only a subject and a plain body are given.
/// </summary>
public sealed record RfqEmailTemplateContent(string Subject, string Body, string BodyHtml = "");

public sealed class RfqRecipientHistoryEntry
{
    public string Email { get; set; } = "";
    public Guid? VendorId { get; set; }
    public string DisplayName { get; set; } = "";
    public DateTimeOffset LastUsedAtUtc { get; set; }
    public int UseCount { get; set; }
    /// <summary>
    /// Hides an entry with a flag rather than deleting it, so its use count and last-used time are
    /// kept.
    /// </summary>
    public bool Removed { get; set; }
}
