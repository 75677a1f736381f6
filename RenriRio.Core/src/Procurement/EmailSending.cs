/*
 * Holds the data for sending supplier emails: the connected sender account and its state, a
 * request to send one draft from an RFQ batch, the outcome of one attempt, and a mutable stored
 * record of the communication. The three records are immutable and compare by value. The class has
 * settable properties, and its defaults are set when it is constructed. The result and the stored
 * record share the fields ActualRecipient, ProviderOperationId and FailureReason.
 */
namespace RenriRio.Core.Procurement;

public sealed record EmailAccountConnection(
    EmailProviderKind Provider,
    EmailConnectionStatus Status,
    string AccountId,
    string EmailAddress,
    string DisplayName,
    bool IsDefaultSender,
    DateTimeOffset? ConnectedAtUtc,
    string BlockingReason = "");

/// <summary>
/// Cc and Bcc default to null rather than to empty lists, so readers must handle null. BodyHtml and
/// ExpectedAccountId default to empty strings.
/// </summary>
public sealed record EmailSendRequest(
    Guid RfqBatchId,
    Guid DraftId,
    string Recipient,
    string IntendedRecipient,
    string Subject,
    string Body,
    IReadOnlyList<string> Attachments,
    bool IsTestMode,
    bool EngineerConfirmed,
    string CorrelationId,
    IReadOnlyList<string>? Cc = null,
    IReadOnlyList<string>? Bcc = null,
    string BodyHtml = "",
    string ExpectedAccountId = "");

/// <summary>
/// When only the required arguments are given, FailureReason is empty and DeliveryUncertain is
/// false.
/// </summary>
public sealed record EmailSendResult(
    bool Succeeded,
    string Provider,
    string Sender,
    string ActualRecipient,
    string ProviderOperationId,
    DateTimeOffset AttemptedAtUtc,
    string FailureReason = "",
    bool DeliveryUncertain = false);

public sealed class RfqCommunicationRecord
{
    /// <summary>
    /// Each new instance gets a fresh Guid. An object initializer that sets Id replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RfqBatchId { get; set; }
    public Guid RfqId { get; set; }
    public Guid DraftId { get; set; }
    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string IntendedRecipient { get; set; } = "";
    public string ActualRecipient { get; set; } = "";
    public string CopyRecipients { get; set; } = "";
    public string SenderAccount { get; set; } = "";
    public string Subject { get; set; } = "";
    public string RfqReference { get; set; } = "";
    public string AttachmentFileName { get; set; } = "";
    public string Provider { get; set; } = "";
    public string ProviderOperationId { get; set; } = "";
    public int Revision { get; set; }
    public RfqSupplierCommunicationStatus Status { get; set; }
    /// <summary>
    /// Defaults to the UTC time at construction, not the time of sending. SentAtUtc stays null
    /// until it is set.
    /// </summary>
    public DateTimeOffset PreparedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? SentAtUtc { get; set; }
    public DateTimeOffset? LastAttemptAtUtc { get; set; }
    public int AttemptCount { get; set; }
    public string SubmissionKey { get; set; } = "";
    public string CorrelationId { get; set; } = "";
    public string FailureReason { get; set; } = "";
    public RfqSendMode SendMode { get; set; }
    public bool IsTestMode { get; set; }
    public bool IsResend { get; set; }
    public string ReplyStatus { get; set; } = "";
    public string Notes { get; set; } = "";
}
