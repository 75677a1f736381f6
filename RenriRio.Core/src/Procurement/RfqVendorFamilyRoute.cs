/*
 * Pairs a family id with its vendor fallback level and a reason.
 */
namespace RenriRio.Core.Procurement;

public sealed record RfqVendorFamilyRoute(
    string FamilyId,
    RfqVendorFallbackLevel Level,
    string Reason
);
