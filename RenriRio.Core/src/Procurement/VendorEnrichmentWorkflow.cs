/*
 * Enums for vendor data enrichment: data quality problems as combinable bit flags, contact
 * classification, the kind of source vendor data came from, and its verification status.
 */
namespace RenriRio.Core.Procurement;

/// <summary>
/// A state combines issues with bitwise OR; for example, MISSING_LOGO | MISSING_EMAIL is 3, and
/// COMPLETE (0) means no bit is set.
/// </summary>
[Flags]
public enum VendorDataQualityState
{
    COMPLETE = 0,
    MISSING_LOGO = 1 << 0,
    MISSING_EMAIL = 1 << 1,
    MISSING_WEBSITE = 1 << 2,
    UNVERIFIED_EMAIL = 1 << 3,
    UNVERIFIED_LOGO = 1 << 4,
    INVALID_FAMILY_MAPPING = 1 << 5,
    OUTDATED_VERIFICATION = 1 << 6,
}

public enum VendorContactClassification
{
    UNKNOWN_CONTACT,
    BUSINESS_CONTACT,
    NAMED_CORPORATE_CONTACT,
    PERSONAL_CONTACT,
    /// <summary>
    /// Unknown takes 7, one more than this explicit 6.
    /// </summary>
    UNKNOWN_CLASSIFICATION = 6,
    Unknown,
}

public enum VendorSourceKind
{
    UNKNOWN_LEGACY,
    OFFICIAL_VENDOR_WEBSITE,
    OFFICIAL_MANUFACTURER_WEBSITE,
    AUTHORIZED_DISTRIBUTOR_PAGE,
    OFFICIAL_CONTACT_PAGE,
    OFFICIAL_PDF,
    OFFICIAL_CATALOG,
    VENDOR_PROVIDED,
    ENGINEER_MANUAL_ENTRY,
    PUBLIC_BUSINESS_DIRECTORY,
    UNVERIFIED_PUBLIC_SOURCE,
    EngineeringEvidence,
    ExplicitPublicWebBusinessEmail,
    OfficialBusinessRegistry,
    OfficialWebsite,
    Unknown,
}

public enum VendorVerificationStatus
{
    UNVERIFIED,
    VERIFIED,
    LIKELY_VERIFIED,
    OUTDATED,
    REMOVED,
    NeedsReview,
    OfficialEvidence,
}
