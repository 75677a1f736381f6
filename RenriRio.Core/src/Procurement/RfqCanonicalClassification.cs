/*
 * Pairs an item's canonical family, package and system with the values it originally carried, and
 * with the vendor routes available for recommending.
 */
using System;
using System.Collections.Generic;

namespace RenriRio.Core.Procurement;

public sealed record RfqCanonicalClassification(
    Guid SourceItemId,
    string OriginalFamily,
    string OriginalPackage,
    string OriginalSystem,
    string FamilyId,
    string FamilyName,
    string Subfamily,
    string Package,
    string System,
    string VendorCategory,
    RfqClassificationConfidence Confidence,
    RfqClassificationSource Source,
    string Reason,
    IReadOnlyList<RfqVendorFamilyRoute> VendorRoutes)
{
    /// <summary>
    /// An empty OriginalFamily never counts as a correction, whatever FamilyId holds.
    /// </summary>
    public bool CorrectsOriginal =>
        OriginalFamily.Length > 0
        && !RfqCanonicalClassificationEngine.IsCompatibleOriginal(OriginalFamily, FamilyId);

    public bool CanRecommend => VendorRoutes.Count > 0;
}
