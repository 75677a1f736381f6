/*
 * Enumerates cost source types, data statuses and VAT statuses. The first two start at 1, so 0 is
 * unnamed.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// PriceList aliases MaterialPriceList (2) and TechnicalWorkbook aliases TenderStudy (9). The
/// explicit 27 and 31 after them are needed, since otherwise Project and TenderingStudy would equal
/// PaymentOrder (3) and Boq (10). The values 19, 26 and 30 are unused.
/// </summary>
public enum CostSourceType
{
    PreviousProject = 1,
    MaterialPriceList,
    PaymentOrder,
    PreviousTenderBreakdown,
    Quotation,
    SupplierOffer,
    Invoice,
    PurchaseOrder,
    TenderStudy,
    Boq,
    Specification,
    TechnicalSubmittal,
    ProductCatalogue,
    Other,
    AiExtraction,
    BoqSchedule,
    ContractScheduleOfRates,
    Custom,
    HistoricalProject = 20,
    PaymentCertificateMeasurement,
    PaymentReceipt,
    Pdf,
    PreviousTender,
    PreviousTenderDocument,
    PriceList = MaterialPriceList,
    Project = 27,
    ProjectActualCost,
    TechnicalTender,
    TechnicalWorkbook = TenderStudy,
    TenderingStudy = 31,
    Untyped
}

public enum CostDataStatus { Imported = 1, NeedsReview, Verified, Rejected, Archived, Accepted, DoNotUse, VerifiedByEngineer }
public enum CostVatStatus { NotStated, Included, Excluded, OtherRate }
