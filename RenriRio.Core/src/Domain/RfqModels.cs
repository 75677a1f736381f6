/*
 * RfqStatus defaults to Draft and SupplierQuotationStatus to Received.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Near-synonyms are separate values: Cancelled (16) and CancelledByUser (22), or UnderReview (6),
/// InReview (23) and PendingReview (24).
/// </summary>
public enum RfqStatus
{
    Draft, Ready, Exported, Sent, Pending, Received, UnderReview, Accepted, Rejected,
    Expired, Closed, Prepared, Acknowledged, ClarificationRequired, Compared, Selected,
    Cancelled, WaitingForQuotation, PartiallyReceived, QuotationReceived, Completed,
    Approved,
    CancelledByUser,
    InReview,
    PendingReview,
    Responded,
    ReviewRequired,
    SentToVendors,
    Void
}

public enum SupplierQuotationStatus { Received, UnderReview, Accepted, Rejected, Expired, Superseded }
