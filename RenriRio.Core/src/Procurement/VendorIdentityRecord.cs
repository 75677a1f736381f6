namespace RenriRio.Core.Procurement;

/// <summary>
/// The identity card of one supplier as an RFQ shows it: only verified website, logo and public
/// business e-mail are carried; QualityState flags what is missing or unverified.
/// </summary>
public sealed record VendorIdentityRecord(
    Guid VendorId,
    string ManufacturerName,
    string SupplierName,
    string VendorType,
    string Country,
    string Region,
    string City,
    IReadOnlyList<string> FamilyIds,
    string OfficialWebsite,
    string OfficialLogo,
    string PublicBusinessEmail,
    string EmailType,
    string EmailSourceUrl,
    string LogoSourceUrl,
    VendorVerificationStatus VerificationStatus,
    VendorVerificationStatus LogoVerificationStatus,
    VendorVerificationStatus VendorStatus,
    DateTimeOffset? LastVerifiedAtUtc,
    VendorDataQualityState QualityState)
{
    public string PublicEmailDisplay => PublicBusinessEmail.Length > 0 ? PublicBusinessEmail : "Public Email Not Verified";
    public string WebsiteDisplay => OfficialWebsite.Length > 0 ? OfficialWebsite : "Official Website Not Verified";
}

/// <summary>Verified vendors and their verified contact channels for one market and product family.</summary>
public sealed record VendorCoverageCell(
    string Country,
    string FamilyId,
    int VerifiedVendors,
    int PublicEmails,
    int OfficialLogos,
    int OfficialWebsites);

/// <summary>Identity cards of all active vendors, coverage per market and family, and how many cards carry each quality flag.</summary>
public sealed record VendorIdentityAuditReport(
    IReadOnlyList<VendorIdentityRecord> Identities,
    IReadOnlyList<VendorCoverageCell> Coverage,
    IReadOnlyDictionary<VendorDataQualityState, int> QualityCounts);
