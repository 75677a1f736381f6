/*
 * Immutable record describing a commercial document's type, parties, dates, currency and VAT
 * terms, with a commit flag, a confidence score and a review message.
 */
namespace RenriRio.Core.Domain;

public sealed record CommercialDocumentProfile(
    CommercialDocumentType DocumentType,
    string DisplayName,
    string? Supplier,
    string? Manufacturer,
    string? Brand,
    int? Year,
    DateTimeOffset? IssueDate,
    DateTimeOffset? EffectiveDate,
    DateTimeOffset? ExpiryDate,
    string? Revision,
    string? Currency,
    CostVatStatus VatStatus,
    decimal? VatPercentage,
    bool CanCommit,
    decimal Confidence,
    string ReviewMessage);
