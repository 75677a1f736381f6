/*
 * Holds the data for a request-for-quotation workflow. An RfqRecord groups RfqItemRecord lines
 * taken from BOQ items, and it logs supplier exports and audit entries. A SupplierQuotationRecord
 * carries a supplier's priced lines, each tied to an RFQ item by RfqItemId. A
 * QuotationRateApplication records a chosen rate written back to a BOQ item. Properties marked
 * JsonIgnore are computed on every read from the stored fields, so they are left out of serialized
 * JSON and cannot drift from the data they summarise.
 */
using RenriRio.Core.Procurement;
using System.Text.Json.Serialization;

namespace RenriRio.Core.Domain;

public sealed class RfqItemRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// A list rather than a single id, so one RFQ line can stand for more than one BOQ item.
    /// </summary>
    public List<Guid> BoqItemIds { get; set; } = new();
    public string TechnicalIdentity { get; set; } = string.Empty;
    public string ItemNumber { get; set; } = string.Empty;
    public MepDiscipline Discipline { get; set; }
    public WorkStage WorkStage { get; set; }
    public string OriginalDescription { get; set; } = string.Empty;
    public string ExportDescription { get; set; } = string.Empty;
    public string SizeOrCapacity { get; set; } = string.Empty;
    public string PressureOrRating { get; set; } = string.Empty;
    public string Material { get; set; } = string.Empty;
    public string Specification { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public string Unit { get; set; } = string.Empty;
    public string TechnicalNotes { get; set; } = string.Empty;
    public string SupplierNotes { get; set; } = string.Empty;
    public string ManufacturerPreference { get; set; } = string.Empty;
    public string BrandPreference { get; set; } = string.Empty;
    /// <summary>
    /// New items start as base scope until their status is changed.
    /// </summary>
    public CommercialStatus CommercialStatus { get; set; } = CommercialStatus.BaseScope;
    public string RfqSizeOverride { get; set; } = string.Empty;
    public decimal? RfqQuantityOverride { get; set; }
    public string RfqDescriptionOverride { get; set; } = string.Empty;
    public List<string> ReviewIssues { get; set; } = new();
    public List<RfqQuantityBreakdownLine> QuantityBreakdown { get; set; } = new();

    [JsonIgnore]
    public bool IsBaseTenderScope => CommercialStatus is not (CommercialStatus.Excluded or CommercialStatus.ByOthers or CommercialStatus.InternalOnly or CommercialStatus.WrongTrade);

    [JsonIgnore]
    public bool RequiresReview => ReviewIssues.Count > 0;

    [JsonIgnore]
    public decimal EffectiveRfqQuantity => RfqQuantityOverride ?? Quantity;

    [JsonIgnore]
    public string EffectiveRfqSize => string.IsNullOrWhiteSpace(RfqSizeOverride) ? SizeOrCapacity : RfqSizeOverride;

    [JsonIgnore]
    public string EffectiveRfqDescription => string.IsNullOrWhiteSpace(RfqDescriptionOverride) ? ExportDescription : RfqDescriptionOverride;
}

public sealed class RfqExportRecord
{
    public Guid VendorId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Set when the record is constructed, so a deserialized record keeps its stored value, while a
    /// new one gets the creation time.
    /// </summary>
    public DateTimeOffset ExportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class RfqRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Reference { get; set; } = string.Empty;
    public string Project { get; set; } = string.Empty;
    public string Company { get; set; } = string.Empty;
    /// <summary>
    /// Null when the RFQ was not created as part of a batch.
    /// </summary>
    public Guid? BatchId { get; set; }
    public RfqRecipient? Recipient { get; set; }
    public Guid ProjectId { get; set; }
    public MepDiscipline Discipline { get; set; }
    public WorkStage WorkStage { get; set; }
    public string Package { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;
    public string RequestedScope { get; set; } = "";
    public string ProcurementFamily { get; set; } = string.Empty;
    public string ProcurementFamilyId { get; set; } = string.Empty;
    public string ProcurementScopeKey { get; set; } = string.Empty;
    public string GeneralDescription { get; set; } = string.Empty;
    public string GroupNameOverride { get; set; } = string.Empty;
    public string[] ProcurementRequirements { get; set; } = Array.Empty<string>();
    public bool GroupingManuallyAdjusted { get; set; }
    public List<Guid> VendorIds { get; set; } = new();
    public DateTimeOffset? DueDate { get; set; }
    public RfqStatus Status { get; set; }
    public int Revision { get; set; }
    /// <summary>
    /// Nullable, so a first RFQ can have no parent, while Revision holds the revision count
    /// separately.
    /// </summary>
    public Guid? ParentRfqId { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Defaults to the ISO code for the Egyptian pound. SupplierQuotationRecord uses the same
    /// default.
    /// </summary>
    public string Currency { get; set; } = "EGP";
    public string CreatedBy { get; set; } = string.Empty;
    public List<RfqItemRecord> Items { get; set; } = new();
    public List<RfqExportRecord> Exports { get; set; } = new();
    public List<QuotationAuditEntry> AuditTrail { get; set; } = new();

    [JsonIgnore]
    public int NumberOfItems => Items.Count;

    [JsonIgnore]
    public decimal TotalRequestedQuantity => Items.Sum(item => item.Quantity);

    [JsonIgnore]
    public bool RequiresReview => Items.Any(item => item.RequiresReview);
}

public sealed class SupplierQuotationAdjustment
{
    public decimal Amount { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class SupplierQuotationLine
{
    public Guid RfqItemId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal OriginalUnitRate { get; set; }
    public decimal OriginalTotalPrice { get; set; }
    public string BrandModel { get; set; } = string.Empty;
    public List<SupplierQuotationAdjustment> Adjustments { get; set; } = new();
    public decimal NormalizedUnitRate { get; set; }
    public string DeliveryPeriod { get; set; } = string.Empty;
    public string Remarks { get; set; } = string.Empty;
    public string TechnicalDeviation { get; set; } = string.Empty;
    public string CommercialDeviation { get; set; } = string.Empty;
    public bool IsSelected { get; set; }

    [JsonIgnore]
    public decimal AdjustmentTotal => Adjustments.Sum(item => item.Amount);
    [JsonIgnore]
    public decimal EffectiveNormalizedRate => (NormalizedUnitRate > 0 ? NormalizedUnitRate : OriginalUnitRate) + AdjustmentTotal;
}

public sealed class SupplierQuotationRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? BatchId { get; set; }
    public Guid RfqId { get; set; }
    public string RfqReference { get; set; } = string.Empty;
    public string SupplierName { get; set; } = string.Empty;
    public Guid? VendorId { get; set; }
    public string QuotationReference { get; set; } = string.Empty;
    public string OriginalFilePath { get; set; } = string.Empty;
    public int Revision { get; set; }
    public SupplierQuotationStatus Status { get; set; }
    public DateTimeOffset? QuotationDate { get; set; }
    public DateTimeOffset? PriceDate { get; set; }
    public string Currency { get; set; } = "EGP";
    public decimal VatRate { get; set; }
    public decimal Discount { get; set; }
    public string DeliveryBasis { get; set; } = string.Empty;
    public string PaymentTerms { get; set; } = string.Empty;
    public string Validity { get; set; } = string.Empty;
    public List<SupplierQuotationLine> Lines { get; set; } = new();
    public DateTimeOffset ImportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<QuotationAuditEntry> AuditTrail { get; set; } = new();

    [JsonIgnore]
    public decimal OriginalTotal => Lines.Sum(line => line.OriginalTotalPrice > 0 ? line.OriginalTotalPrice : line.Quantity * line.OriginalUnitRate);
    [JsonIgnore]
    public decimal NormalizedTotal => Lines.Sum(line => line.Quantity * line.EffectiveNormalizedRate);
}

public sealed class QuotationRateApplication
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid BoqItemId { get; set; }
    public Guid RfqId { get; set; }
    public Guid QuotationId { get; set; }
    public Guid RfqItemId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string QuotationFile { get; set; } = string.Empty;
    public string QuotationReference { get; set; } = string.Empty;
    public string RfqReference { get; set; } = string.Empty;
    public DateTimeOffset? QuotationDate { get; set; }
    public DateTimeOffset? PriceDate { get; set; }
    public string OriginalCurrency { get; set; } = string.Empty;
    /// <summary>
    /// The three rates are kept separately, so the quoted, normalized and finally selected values
    /// can each be shown.
    /// </summary>
    public decimal OriginalRate { get; set; }
    public decimal NormalizedRate { get; set; }
    public decimal SelectedRate { get; set; }
    public string Project { get; set; } = string.Empty;
    public string ItemDescription { get; set; } = string.Empty;
    public string AppliedBy { get; set; } = string.Empty;
    public DateTimeOffset AppliedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class QuotationAuditEntry
{
    public DateTimeOffset TimestampUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The timestamp is set when the entry is constructed.
    /// </summary>
    public string Action { get; set; } = string.Empty;
    public string User { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
}

public sealed class VendorExportFilter
{
    public MepDiscipline? Discipline { get; set; }
    public string Package { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public bool? IsActive { get; set; }
}

public sealed record ScopeEvidence(
    ScopeEvidenceSourceType Type,
    EngineeringEvidenceReference Reference,
    string Clause,
    int Priority);

public sealed record ScopeEngineerDecision(
    ScopeAddOnStatus? Status,
    bool Accepted,
    string Description,
    decimal? Quantity,
    string Unit,
    string Reason,
    string SourceNote,
    bool Locked,
    bool ConfirmedAdditionalScope,
    string Engineer,
    DateTimeOffset AtUtc);
