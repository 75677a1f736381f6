/*
 * Records where a vendor detail came from, how confident it is and when it was last verified. From
 * these it derives whether the detail counts as verified, still current, or aging.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

public sealed record VerificationEvidence
{
    public VendorSourceKind SourceKind { get; set; }
    public string SourceTitle { get; set; } = "";
    public decimal ConfidenceScore { get; set; }
    public bool IsOfficialSource { get; set; }
    public bool IsVendorProvided { get; set; }
    public string SourceType { get; set; } = "";
    public string SourceReference { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    /// <summary>
    /// Defaults to the moment the record is created.
    /// </summary>
    public DateTimeOffset CapturedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastVerifiedAtUtc { get; set; }
    public ContactVerification Status { get; set; }
    public bool IsVerified
        => Status is ContactVerification.VerifiedOfficial
            or ContactVerification.VerifiedProjectSource
            or ContactVerification.VerifiedPreviousQuotation
            or ContactVerification.UserConfirmed;
    /// <summary>
    /// Current means verified, not dated in the future, and at most 365 days old.
    /// </summary>
    public bool IsCurrent(DateTimeOffset now)
        => IsVerified && LastVerifiedAtUtc.HasValue && LastVerifiedAtUtc.Value <= now && now - LastVerifiedAtUtc.Value <= TimeSpan.FromDays(365);
    /// <summary>
    /// For example, verified 200 days ago gives "Aging", 400 days ago gives "Stale", and a future
    /// date also gives "Stale".
    /// </summary>
    public string Freshness(DateTimeOffset now)
        => !IsVerified ? "Unverified"
            : !IsCurrent(now) ? "Stale"
            : now - LastVerifiedAtUtc!.Value > TimeSpan.FromDays(180) ? "Aging"
            : "Current";
}
