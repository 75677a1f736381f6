/*
 * Pairs a vendor with its optional manufacturer and contact plus match flags, and derives each
 * display string from those fields on every read. Logo and identity fall back from vendor to
 * manufacturer to plain text, status lines come from VendorContactPolicy, and the email and
 * website come from a VendorIdentityRecord rebuilt per access from MatchedFamilyId.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.Procurement;

public sealed record VendorRecommendation(VendorRecord Vendor, ManufacturerRecord? Manufacturer, VendorContact? Contact,
    string Market, string FamilyId, bool CrossBorder, bool VerifiedFamily, bool Authorized, bool ProjectApproved, string[] Reasons, VerificationEvidence FamilyEvidence)
{
    public string Recipient => Contact?.Email ?? "";
    public VendorContactPresentation Display => VendorContactPresentation.Create(this);
    /// <summary>
    /// A verified vendor logo wins, then a verified manufacturer logo; an empty result makes
    /// LogoKey use initials.
    /// </summary>
    public string DisplayLogoPath => Vendor.LogoVerificationStatus == VendorVerificationStatus.VERIFIED ? Vendor.LogoPath : Manufacturer?.LogoVerificationStatus == VendorVerificationStatus.VERIFIED ? Manufacturer.LogoPath : "";
    /// <summary>
    /// Takes first letters of up to two words split on spaces or hyphens, so "North-Star Metals"
    /// gives "NS".
    /// </summary>
    public string CompanyInitials => string.Concat(Vendor.SupplierName.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries).Take(2).Select(s => s[0])).ToUpperInvariant();
    public string LogoKey => DisplayLogoPath.Length > 0 ? DisplayLogoPath : "initials:" + CompanyInitials;
    /// <summary>
    /// A null Manufacturer yields "SupplierName · VendorType".
    /// </summary>
    public string Identity => Manufacturer?.Name == Vendor.SupplierName ? Vendor.VendorType : (Manufacturer?.Name ?? Vendor.SupplierName) + " · " + Vendor.VendorType;
    public string RfqFamilyName { get; init; } = FamilyId;
    /// <summary>
    /// With City and Region empty, "JP ·  " trims to "JP".
    /// </summary>
    public string Coverage => $"{Vendor.Country} · {Vendor.City} {Vendor.Region}".TrimEnd(' ', '·');
    public string RecommendedFor => "Recommended for: " + RfqFamilyName;
    public string Verification => $"{VendorContactPolicy.DisplayStatus(FamilyEvidence)} · {FamilyEvidence.SourceType} · {FamilyEvidence.LastVerifiedAtUtc:yyyy-MM-dd}";
    public string ContactState => Vendor.DoNotContact ? "Contact disabled" : (Contact is null ? "NO VERIFIED SALES CONTACT" : VendorContactPolicy.DisplayStatus(Contact.Evidence));
    public string MatchedFamilyId { get; init; } = FamilyId;
    public RfqVendorFallbackLevel FallbackLevel { get; init; } = RfqVendorFallbackLevel.EXACT_FAMILY;
    public VendorIdentityRecord VendorIdentity => VendorIdentityFactory.Create(Vendor, Manufacturer, Contact, MatchedFamilyId);
    public string PublicEmailDisplay => VendorIdentity.PublicEmailDisplay;
    public string OfficialWebsiteDisplay => VendorIdentity.WebsiteDisplay;
    public string RelevantFamilyDisplay => FamilyId;
    public string Reason => string.Join(" · ", Reasons);
}
