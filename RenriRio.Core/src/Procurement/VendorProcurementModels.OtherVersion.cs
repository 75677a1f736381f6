// Kept out of the build (see the csproj's "duplicate of ... kept out" list). From VendorProcurementModels.cs:
// another version of VendorSourceKind (UNKNOWN, DATASHEET_WITH_VENDOR_CONTACT, USER_PROVIDED, ...).
// VendorEnrichmentWorkflow.cs declares the one the program uses (UNKNOWN_LEGACY, OFFICIAL_MANUFACTURER_WEBSITE, ...).
namespace RenriRio.Core.Procurement;

public enum VendorSourceKind
{
    UNKNOWN,
    OFFICIAL_VENDOR_WEBSITE,
    OFFICIAL_CONTACT_PAGE,
    DATASHEET_WITH_VENDOR_CONTACT,
    USER_PROVIDED,
    VERIFIED_BUSINESS_FACT,
}
