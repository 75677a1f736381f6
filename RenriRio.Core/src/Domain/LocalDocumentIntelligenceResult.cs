/*
 * Immutable record holding one result for a document region: document type, item role, VAT
 * treatment, confidence, model version and explanation.
 */
namespace RenriRio.Core.Domain;

public sealed record LocalDocumentIntelligenceResult(
    LocalDocumentRegionKind RegionKind,
    CommercialDocumentType DocumentType,
    string? ProductFamily,
    CostItemRole ItemRole,
    string? RelatedTo,
    CostVatStatus VatStatus,
    decimal? VatRate,
    decimal Confidence,
    bool ResolvedAmbiguity,
    string ModelVersion,
    string Explanation);
