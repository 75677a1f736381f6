using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>Quotation Center membership of one line.</summary>
public sealed class QuotationCenterMembership
{
    /// <summary>The selected row identity.</summary>
    public Guid CanonicalItemId { get; set; }
    /// <summary>Deterministic deduplication identity.</summary>
    public string CanonicalKey { get; set; } = string.Empty;
    /// <summary>
    /// Discipline is kept per membership because restoring lines transfers them one discipline at a
    /// time.
    /// </summary>
    public MepDiscipline Discipline { get; set; }
    /// <summary>Added-at timestamp retained as audit evidence.</summary>
    public DateTimeOffset AddedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Rejected selected line, without any supplier/vendor relationship.</summary>
public sealed record QuotationCenterHandoffRejection(Guid CanonicalItemId, string Description,
    MepDiscipline Discipline, string FamilyConfidence, bool RfqCompatible, string Reason);

/// <summary>Aggregate handoff result with its rejected rows.</summary>
public sealed record QuotationCenterHandoffResult(int CheckedCount, int ResolvedCanonicalCount, int TransferredCount,
    int RejectedCount, int QuotationCenterCountAfterMerge, IReadOnlyList<QuotationCenterHandoffRejection> Rejections);

/// <summary>Resolved Quotation Center lines and rejected rows.</summary>
public sealed record QuotationCenterResolution(IReadOnlyList<BoqItem> Items, IReadOnlyList<QuotationCenterHandoffRejection> Rejections);
