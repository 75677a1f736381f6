/*
 * Enumerates commercial document types, scopes and statuses, each starting at Unknown, so an unset
 * value reads as Unknown.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Unknown (0) and UnknownCommercialDocument (25) are separate values, as are Quotation (4) and
/// SupplierQuotation (22), so code testing for an unknown type must check both.
/// </summary>
public enum CommercialDocumentType
{
    Unknown,
    PriceList,
    ManufacturerPriceList,
    SupplierPriceList,
    Quotation,
    CommercialOffer,
    Catalogue,
    TechnicalCatalogue,
    DataSheet,
    DiscountSheet,
    ProductGuide,
    PurchaseOrder,
    Invoice,
    PaymentOrder,
    PreviousTender,
    PreviousProject,
    TenderStudy,
    Boq,
    Specification,
    TechnicalSubmittal,
    Other,
    SpecificationPricingRequest,
    SupplierQuotation,
    TechnicalRequirement,
    TechnicalSpecification,
    UnknownCommercialDocument
}

/// <summary>
/// SupplyAndInstall (3) and CompleteScope (7) are distinct values.
/// </summary>
public enum CommercialScope
{
    Unknown,
    SupplyOnly,
    InstallationOnly,
    SupplyAndInstall,
    LabourOnly,
    TestingOnly,
    TestingAndCommissioning,
    CompleteScope,
    MaterialOnly,
    DirectInstallation
}

public enum CommercialStatus
{
    Unknown,
    BaseScope,
    Optional,
    Alternative,
    Provisional,
    ByOthers,
    Excluded,
    ClientSupply,
    ContractorSupply,
    EquivalentOrAlternate,
    ForInformationOnly,
    InternalOnly,
    OwnerSupplied,
    Rejected,
    RemovedAddOn,
    Scrapped,
    WrongTrade
}
