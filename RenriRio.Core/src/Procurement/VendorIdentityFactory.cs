/*
 * Builds one identity record per vendor for a given product family. Website and logo come from the
 * vendor when verified, otherwise from the manufacturer when verified, otherwise they are left
 * empty. Only contacts that pass the business, email and family checks are kept, and each gap or
 * doubt is added to a combined quality state. Audit runs Create over every vendor that is not
 * deleted, counts identities per normalized market and family, and tallies how many identities
 * carry each quality flag.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

public static class VendorIdentityFactory
{
    public static VendorIdentityRecord Create(VendorRecord vendor, ManufacturerRecord? manufacturer, VendorContact? selectedContact, string familyId, DateTimeOffset? at = null)
    {
        var now = at ?? DateTimeOffset.UtcNow;
        // Both sources need official, current evidence and an absolute https URL; when neither
        // qualifies the empty result later sets MISSING_WEBSITE.
        var website = VerifiedWebsite(vendor, now) ? vendor.Website : manufacturer is not null && VerifiedWebsite(manufacturer, now) ? manufacturer.OfficialWebsite : "";
        (string Path, string SourceUrl, VendorVerificationStatus Status) logo = vendor.LogoVerificationStatus == VendorVerificationStatus.VERIFIED && ValidLogo(vendor.LogoPath, vendor.LogoSourceUrl)
            ? (vendor.LogoPath, vendor.LogoSourceUrl, vendor.LogoVerificationStatus)
            : manufacturer?.LogoVerificationStatus == VendorVerificationStatus.VERIFIED && ValidLogo(manufacturer.LogoPath, manufacturer.LogoSourceUrl)
                ? (manufacturer.LogoPath, manufacturer.LogoSourceUrl, manufacturer.LogoVerificationStatus)
                : ("", "", VendorVerificationStatus.UNVERIFIED);
        // Contacts with no family IDs qualify for any family. The best ContactPriority rank comes
        // first, then the newest verification.
        var candidates = vendor.Contacts.Where(c => IsPublicBusiness(c) && CountryAwareManufacturerVendorEngine.UsableEmail(c.Email) && (c.FamilyIds.Count == 0 || c.FamilyIds.Contains(familyId))).OrderBy(ContactPriority).ThenByDescending(c => c.Evidence.LastVerifiedAtUtc).ToArray();
        // A caller's choice is honoured only if it survived the filter (by default equality);
        // otherwise the best-ranked candidate is used.
        var selected = selectedContact is not null && candidates.Contains(selectedContact) ? selectedContact : candidates.FirstOrDefault();
        var contactStatus = selected is null ? VendorVerificationStatus.UNVERIFIED : VendorContactPolicy.Status(selected.Evidence, selected.RemovedByUser, now);
        // An unverified contact still supplies the email type and source URL, but its address is
        // withheld.
        var email = contactStatus == VendorVerificationStatus.VERIFIED ? selected!.Email : "";
        // Families are drawn from all contacts, not just candidates, merged with the
        // manufacturer's, deduplicated and sorted ordinally.
        var families = manufacturer?.FamilyIds.Concat(vendor.Contacts.SelectMany(c => c.FamilyIds)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray() ?? vendor.Contacts.SelectMany(c => c.FamilyIds).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        var quality = VendorDataQualityState.COMPLETE;
        if (logo.Path.Length == 0) quality |= VendorDataQualityState.MISSING_LOGO;
        // Separates "no usable contact at all" from "a candidate exists but is not verified".
        if (email.Length == 0) quality |= candidates.Length == 0 ? VendorDataQualityState.MISSING_EMAIL : VendorDataQualityState.UNVERIFIED_EMAIL;
        if (website.Length == 0) quality |= VendorDataQualityState.MISSING_WEBSITE;
        // A logo path that existed but failed verification gets UNVERIFIED_LOGO on top of
        // MISSING_LOGO.
        if ((vendor.LogoPath.Length > 0 || manufacturer?.LogoPath.Length > 0) && logo.Path.Length == 0) quality |= VendorDataQualityState.UNVERIFIED_LOGO;
        if (families.Any(f => !ValidFamily(f, vendor.Discipline))) quality |= VendorDataQualityState.INVALID_FAMILY_MAPPING;
        // Outdated evidence on either the vendor or the selected contact raises this flag.
        if (VendorContactPolicy.Status(vendor.Evidence, at: now) == VendorVerificationStatus.OUTDATED || selected is not null && contactStatus == VendorVerificationStatus.OUTDATED) quality |= VendorDataQualityState.OUTDATED_VERIFICATION;
        var vendorStatus = VendorContactPolicy.Status(vendor.Evidence, at: now);
        // The last-verified time comes from the selected contact, falling back to the vendor's
        // evidence.
        return new(vendor.Id, manufacturer?.Name ?? "", vendor.SupplierName, vendor.VendorType, vendor.Country, vendor.Region, vendor.City, families, website, logo.Path, email, selected is null ? "" : EmailType(selected), selected?.Evidence.SourceUrl ?? "", logo.SourceUrl, contactStatus, logo.Status, vendorStatus, selected?.Evidence.LastVerifiedAtUtc ?? vendor.Evidence.LastVerifiedAtUtc, quality);
    }

    public static VendorIdentityAuditReport Audit(IEnumerable<VendorRecord> vendors, VendorIntelligenceData data, DateTimeOffset? at = null)
    {
        var now = at ?? DateTimeOffset.UtcNow;
        // Each vendor maps to the manufacturer named by its first capability that has one; an ID
        // with no matching manufacturer yields null.
        var manufacturerByVendor = data.Capabilities.Where(c => c.ManufacturerId.HasValue).GroupBy(c => c.VendorId).ToDictionary(g => g.Key, g => data.Manufacturers.FirstOrDefault(m => m.Id == g.First().ManufacturerId));
        // The family is the vendor's first capability's family. When it is empty, only contacts
        // without a family list, or with one listing the empty string, qualify.
        var identities = vendors.Where(v => v.DeletedAtUtc is null).Select(v => Create(v, manufacturerByVendor.GetValueOrDefault(v.Id), null, data.Capabilities.FirstOrDefault(c => c.VendorId == v.Id)?.FamilyId ?? "", now)).ToArray();
        var coverage = data.Capabilities.GroupBy(c => (ProcurementMarkets.Normalize(c.Market), c.FamilyId)).Select(g =>
        {
            // A vendor counts once per cell even if it has several capabilities in that group.
            var rows = identities.Where(i => g.Select(c => c.VendorId).Contains(i.VendorId)).ToArray();
            return new VendorCoverageCell(g.Key.Item1, g.Key.Item2, rows.Count(i => i.VerificationStatus == VendorVerificationStatus.VERIFIED), rows.Count(i => i.PublicBusinessEmail.Length > 0), rows.Count(i => i.OfficialLogo.Length > 0), rows.Count(i => i.OfficialWebsite.Length > 0));
        }).OrderBy(c => c.Country).ThenBy(c => c.FamilyId, StringComparer.Ordinal).ToArray();
        // COMPLETE is matched exactly because every state is built up from COMPLETE, so
        // HasFlag(COMPLETE) would match all identities.
        var counts = Enum.GetValues<VendorDataQualityState>().ToDictionary(s => s, s => s == VendorDataQualityState.COMPLETE ? identities.Count(i => i.QualityState == s) : identities.Count(i => i.QualityState.HasFlag(s)));
        return new(identities, coverage, counts);
    }

    /// <summary>
    /// Lower is better. For example, department "Sales" with "rfq@…" gives "sales rfq", which hits
    /// "rfq" first and scores 0. Rank 6 is never returned.
    /// </summary>
    internal static int ContactPriority(VendorContact contact)
    {
        // Without an '@', the whole email is used as the local part.
        var c = (contact.Department + " " + contact.Email.Split('@')[0]).ToLowerInvariant();
        return c.Contains("rfq") ? 0 : c.Contains("tender") ? 1 : c.Contains("sales") || c.Contains("مبيعات") ? 2 : c.Contains("project") ? 3 : c.Contains("commercial") ? 4 : c.Contains("business") ? 5 : c.Contains("enquir") || c.Contains("contact") ? 7 : c.Contains("info") ? 8 : 9;
    }
    private static string EmailType(VendorContact contact) => ContactPriority(contact) switch { 0 => "RFQ", 1 => "Tender", 2 => "Sales", 3 => "Projects", 4 => "Commercial", 5 => "Business Development", 7 => "Business Enquiry", 8 => "General / Info", _ => "Public Business" };
    /// <summary>
    /// Freshness is checked against the current clock, not the `now` given to Create. Either a
    /// source URL or a source reference must be present.
    /// </summary>
    private static bool IsPublicBusiness(VendorContact contact) => !contact.DoNotContact && !contact.RemovedByUser && contact.IsActive && contact.ContactClassification == VendorContactClassification.BUSINESS_CONTACT && contact.Evidence.IsOfficialSource && contact.Evidence.IsCurrent(DateTimeOffset.UtcNow) && (!string.IsNullOrWhiteSpace(contact.Evidence.SourceUrl) || !string.IsNullOrWhiteSpace(contact.Evidence.SourceReference));
    private static bool VerifiedWebsite(VendorRecord vendor, DateTimeOffset now) => vendor.Evidence.IsOfficialSource && vendor.Evidence.IsCurrent(now) && ValidWeb(vendor.Website);
    private static bool VerifiedWebsite(ManufacturerRecord manufacturer, DateTimeOffset now) => manufacturer.Evidence.IsOfficialSource && manufacturer.Evidence.IsCurrent(now) && ValidWeb(manufacturer.OfficialWebsite);
    private static bool ValidWeb(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
    /// <summary>
    /// The path must be a pack URI or a fully qualified path ending in png, jpg, jpeg or webp, and
    /// the source must be an https URL.
    /// </summary>
    private static bool ValidLogo(string path, string source) => path.Length > 0 && ValidWeb(source) && (path.StartsWith("pack://application:,,,/", StringComparison.OrdinalIgnoreCase) || Path.IsPathFullyQualified(path)) && new[] { ".png", ".jpg", ".jpeg", ".webp" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A family prefixed "M-" needs Mechanical or Mixed, "E-" needs Electrical or Mixed; any other
    /// prefix is invalid.
    /// </summary>
    private static bool ValidFamily(string family, MepDiscipline discipline) => (family.StartsWith("M-", StringComparison.Ordinal) && discipline is MepDiscipline.Mechanical or MepDiscipline.Mixed) || (family.StartsWith("E-", StringComparison.Ordinal) && discipline is MepDiscipline.Electrical or MepDiscipline.Mixed);
}
