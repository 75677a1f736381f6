/*
 * Defines export document categories and maps each category to a package folder index, with any
 * category lacking an explicit arm defaulting to folder 3.
 */
namespace RenriRio.Infrastructure.Export;

/// <summary>
/// A member added here without its own arm in PackageFolder lands in folder 3.
/// </summary>
public enum ExportDocumentCategory { Drawing, Specification, Vendor, Rfq, PriceList, Quotation,
    WorkbookSource, PricedWorkbook, GeneratedBreakdown, QuotationSource, ProcurementEvidence, QuantitySurveyWorkbook, SupportDocument, BackgroundDrawing }

/// <summary>
/// Example: Drawing and SupportDocument share folder 2, while Vendor, Rfq and Quotation take the
/// default 3.
/// </summary>
public static class ExportDocumentCategoryFolders
{
    /// <summary>The package folder (an index into ExportPackageLayout.Folders) a document of this category is placed in.</summary>
    public static int PackageFolder(this ExportDocumentCategory category) => category switch
    {
        ExportDocumentCategory.WorkbookSource => 0,
        ExportDocumentCategory.GeneratedBreakdown => 1,
        ExportDocumentCategory.Drawing or ExportDocumentCategory.Specification or ExportDocumentCategory.BackgroundDrawing or ExportDocumentCategory.SupportDocument => 2,
        ExportDocumentCategory.QuantitySurveyWorkbook => 4,
        ExportDocumentCategory.PricedWorkbook => 5,
        _ => 3,
    };
}
