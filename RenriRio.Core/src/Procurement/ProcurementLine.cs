/*
 * Holds one procurement line as an immutable positional record: the source BOQ item's discipline,
 * package, family, descriptions, size, unit and quantity, alongside its vendor eligibility flags,
 * review issues, original family, package and system values, and RFQ classification with vendor
 * routes.
 */
using System.Security.Cryptography;
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// Record equality compares Attributes and ReviewIssues by reference, so lines with equal contents
/// in those collections still compare unequal unless they share instances; a with-expression copy
/// shares them too.
/// </summary>
public sealed record ProcurementLine(
    Guid BoqItemId,
    MepDiscipline Discipline,
    string Package,
    string FamilyId,
    string FamilyName,
    string OriginalDescription,
    string NormalizedDescription,
    string SourceGeneralDescription,
    string CommercialBaseDescription,
    string Size,
    string Unit,
    decimal Quantity,
    string CompatibilityKey,
    SortedDictionary<string, string> Attributes,
    string SupplyScope,
    bool VendorRoutingEligible,
    bool VendorRecommendationEligible,
    string[] ReviewIssues,
    string OriginalFamily,
    string OriginalPackage,
    string OriginalSystem,
    string RfqCanonicalSubfamily,
    string RfqVendorCategory,
    RfqClassificationConfidence RfqConfidence,
    RfqClassificationSource RfqClassificationSource,
    string RfqClassificationReason,
    IReadOnlyList<RfqVendorFamilyRoute> VendorRoutes);
