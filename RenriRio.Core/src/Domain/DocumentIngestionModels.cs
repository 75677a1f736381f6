/*
 * Enumerates ingestion purposes, price list document types and region kinds. The first two start
 * at 1, so their default 0 is unnamed, while regions default to Unknown.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// MaterialPriceList (1), PriceImport (16) and PricingExtraction (17) are separate values.
/// </summary>
public enum DocumentIngestionPurpose
{
    MaterialPriceList = 1,
    MechanicalBoq,
    ElectricalBoq,
    ImportedProjectBoq,
    Breakdown,
    PreviousTenderBreakdown,
    ProjectExportClassification,
    ProjectFileOrganization,
    CommercialCostSource,
    CommercialPriceBatch,
    GraphicClassificationExport,
    GraphicClassificationVerification,
    GraphicFindingCommentMirror,
    OfferPriceList,
    OrganizationDocumentInterpretation,
    PriceImport,
    PricingExtraction,
    QuotationEvidence
}

public enum PriceListDocumentType { DigitalPdf = 1, ScannedPdf, HybridPdf, Image }

public enum LocalDocumentRegionKind
{
    Unknown,
    DocumentTitle,
    CommercialNote,
    SectionHeader,
    ProductCardHeader,
    TableHeader,
    ItemRow,
    Footer
}
