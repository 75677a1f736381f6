/*
 * Assigns a BOQ row its RFQ family from an injected DynamicFamilyCatalog, trying four sources in
 * order and returning at the first one that fits. Each result pairs the row's original family,
 * package and system with the chosen family. A canonical family also carries vendor routes made
 * from related catalog families. An id that contains COMPOSED or UNCLASSIFIED counts as
 * non-canonical and gets no routes. IsCompatibleOriginal is a standalone name comparison.
 */
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.Procurement;

/// <summary>
/// Gives each selected BOQ row its canonical RFQ family from the dynamic family catalog: an
/// engineer's override first, then the family the pricing context resolved, then the item's own
/// valid mapping, then the catalog's reading of the text. Composed and unclassified families are
/// a controlled fallback that needs review and routes to no vendor.
/// </summary>
public sealed class RfqCanonicalClassificationEngine
{
    private readonly DynamicFamilyCatalog catalog;

    public RfqCanonicalClassificationEngine(DynamicFamilyCatalog catalog) => this.catalog = catalog;

    /// <summary>
    /// Only canonical families are listed, named by their English name or else Family. A discipline
    /// string that does not parse becomes Unknown.
    /// </summary>
    public IReadOnlyList<(string Id, string Name, MepDiscipline Discipline)> AvailableFamilies =>
        catalog.Definitions.Where(static d => Canonical(d.Id))
            .Select(static d => (d.Id, d.Name.En.Length > 0 ? d.Name.En : d.Family, Enum.TryParse<MepDiscipline>(d.Discipline, out var discipline) ? discipline : MepDiscipline.Unknown))
            .OrderBy(static f => f.Id, StringComparer.Ordinal).ToArray();

    public RfqCanonicalClassification Classify(BoqItem row, string text, string unit, string? familyOverride, ResolvedItemPricingContext? context)
    {
        string originalFamily = row.Family, originalPackage = row.Division, originalSystem = row.System;
        // The supplier category is the first SupplierCategoryIds entry, falling back to Family.
        RfqCanonicalClassification Result(DynamicFamilyDefinition family, RfqClassificationConfidence confidence, RfqClassificationSource source, string reason) =>
            new(row.Id, originalFamily, originalPackage, originalSystem, family.Id, family.Name.En.Length > 0 ? family.Name.En : family.Family,
                family.Subfamily, family.Division, family.System, family.SupplierCategoryIds.FirstOrDefault() ?? family.Family,
                confidence, source, reason, Canonical(family.Id) ? Routes(family) : []);

        // An override only has to exist in the catalog. It is not checked for being canonical or
        // of the same trade, so a non-canonical override is returned at HIGH with no routes.
        if (!string.IsNullOrWhiteSpace(familyOverride) && catalog.ById(familyOverride) is { } chosen)
            return Result(chosen, RfqClassificationConfidence.HIGH, RfqClassificationSource.MANUAL_OVERRIDE, "Engineer-selected RFQ family.");
        // The context's family is used only when it is canonical and its discipline matches the
        // row's.
        if (context?.Semantic.Family is { Length: > 0 } resolvedId && catalog.ById(resolvedId) is { } resolved && Canonical(resolved.Id) && SameTrade(resolved, row))
        {
            var state = context.FamilyResolution?.State;
            // No resolution state, Confident or EngineerConfirmed gives HIGH, and any other state
            // gives MEDIUM.
            return Result(resolved, state is null or FamilyResolutionState.Confident or FamilyResolutionState.EngineerConfirmed ? RfqClassificationConfidence.HIGH : RfqClassificationConfidence.MEDIUM,
                RfqClassificationSource.CANONICAL_RULES, "Family resolved by the item's pricing context.");
        }
        if (originalFamily.Length > 0 && catalog.ById(originalFamily) is { } mapped && Canonical(mapped.Id) && SameTrade(mapped, row))
            return Result(mapped, RfqClassificationConfidence.MEDIUM, RfqClassificationSource.EXISTING_VALID_MAPPING, "Existing family mapping is a valid RFQ family.");
        // Reads the family from the description text. A non-canonical result becomes the
        // INSUFFICIENT controlled fallback with no vendor routes.
        var read = catalog.Resolve(text, row.Discipline, unit, originalSystem, originalFamily);
        return Canonical(read.Id)
            ? Result(read, RfqClassificationConfidence.MEDIUM, RfqClassificationSource.CANONICAL_RULES, "Family recognised from the item description.")
            : Result(read, RfqClassificationConfidence.INSUFFICIENT, RfqClassificationSource.CONTROLLED_FALLBACK,
                "No canonical RFQ family is supported by the item evidence; engineer review required before supplier routing.");
    }

    /// <summary>
    /// An original family is compatible when, without its M-/E- prefix, case, punctuation and a
    /// plural "s", it names the canonical family or one begins with the other.
    /// </summary>
    public static bool IsCompatibleOriginal(string originalFamily, string familyId)
    {
        string Key(string value)
        {
            // Drops a two-character M- or E- prefix in either case before compacting. For example,
            // "E-x" becomes "x".
            var key = TextNormalizer.CompactKey(value.Length > 2 && value[1] == '-' && value[0] is 'M' or 'E' or 'm' or 'e' ? value[2..] : value);
            // Removes one trailing lowercase s, but only from keys longer than three characters.
            return key.EndsWith('s') && key.Length > 3 ? key[..^1] : key;
        }
        string original = Key(originalFamily), canonical = Key(familyId);
        // An empty key on either side is never compatible. A prefix match in either direction
        // counts, so the keys "pump" and "pumpset" are compatible.
        return original.Length > 0 && canonical.Length > 0
            && (original == canonical || original.StartsWith(canonical, StringComparison.Ordinal) || canonical.StartsWith(original, StringComparison.Ordinal));
    }

    /// <summary>
    /// The exact family first, then catalog families of the same trade that share its subfamily,
    /// parent family, system or package, each at its fallback level.
    /// </summary>
    private IReadOnlyList<RfqVendorFamilyRoute> Routes(DynamicFamilyDefinition family)
    {
        var routes = new List<RfqVendorFamilyRoute> { new(family.Id, RfqVendorFallbackLevel.EXACT_FAMILY, "Exact RFQ canonical family") };
        // The candidates are the other canonical families whose discipline string equals this
        // family's.
        foreach (var other in catalog.Definitions.Where(d => d.Id != family.Id && d.Discipline == family.Discipline && Canonical(d.Id)))
        {
            bool same(string a, string b) => a.Length > 0 && a.Equals(b, StringComparison.OrdinalIgnoreCase);
            // The first match sets the level: family and subfamily, then family alone, then
            // system, then division. Empty values never match because same requires a non-empty
            // first value.
            RfqVendorFallbackLevel? level = same(other.Family, family.Family) && same(other.Subfamily, family.Subfamily) ? RfqVendorFallbackLevel.SUBFAMILY
                : same(other.Family, family.Family) ? RfqVendorFallbackLevel.PARENT_CATEGORY
                : same(other.System, family.System) ? RfqVendorFallbackLevel.SYSTEM_SPECIALIST
                : same(other.Division, family.Division) ? RfqVendorFallbackLevel.PACKAGE_SUPPLIER
                : null;
            // The reason reads, for example, "parent category of X".
            if (level is { } found) routes.Add(new(other.Id, found, found.ToString().Replace('_', ' ').ToLowerInvariant() + " of " + family.Id));
        }
        // Routes are ordered by the Level enum's order, then by family id in ordinal order.
        return routes.OrderBy(static r => r.Level).ThenBy(static r => r.FamilyId, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// A case-sensitive substring test, so lowercase "composed" still counts as canonical.
    /// </summary>
    private static bool Canonical(string id) => !id.Contains("COMPOSED", StringComparison.Ordinal) && !id.Contains("UNCLASSIFIED", StringComparison.Ordinal);

    /// <summary>
    /// Compares the family's discipline string with the row's enum name.
    /// </summary>
    private static bool SameTrade(DynamicFamilyDefinition family, BoqItem row) => family.Discipline == row.Discipline.ToString();
}
