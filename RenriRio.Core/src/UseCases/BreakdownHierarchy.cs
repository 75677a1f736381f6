/*
 * Groups bill-of-quantities items of one discipline into numbered tender family groups. Resolve
 * builds or reuses a cached hierarchy assignment for each item; GroupKey turns the item and that
 * assignment into a composite key; Project merges items that share a key, orders the groups and
 * numbers them. Resolve runs the scope classifier on each item, and Project can write sequence
 * fields onto items, so both change the items they are given. StableSourceOrder supplies the
 * tie-breaking position string used throughout.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class BreakdownHierarchy
{
    public const string Version = "hierarchy-scope-3";
    public static string Key(string text) => EngineeringItemUnderstanding.Normalize(text);
    public static string General(BoqItem item) => BreakdownGeneralDescriptionResolver.ResolveForItem(item);
    /// <summary>
    /// Joins material, rating and specification with " · ", skipping blank parts and those that
    /// normalize to "unknown", "generic" or "n a". Parts that normalize the same are kept once,
    /// first one winning, so "PN16" and "pn16" would appear only once.
    /// </summary>
    public static string Specification(BoqItem item) => string.Join(
        " · ",
        new[] { item.Material, item.PressureOrRating, item.Specification }
            .Where(s => !string.IsNullOrWhiteSpace(s) && Key(s!) is not ("unknown" or "generic" or "n a"))
            .DistinctBy(Key));
    /// <summary>
    /// Hashes a JSON array of literal tags and every field that feeds the hierarchy, giving a
    /// fingerprint. If any of those fields or the manual override changes, the fingerprint changes
    /// and Resolve stops reusing the stored assignment.
    /// </summary>
    public static string EvidenceKey(BoqItem item)
        => EngineeringItemUnderstanding.Hash(JsonSerializer.Serialize(new object[]
        {
            "hierarchy-package-4",
            "breakdown-presentation-3",
            BreakdownPresentationResolver.EvidenceFingerprint(item),
            BreakdownPackagePresentation.Resolve(item).Key,
            item.LogicalPackageName,
            item.Discipline,
            item.ScopePackageKey,
            item.ScopePackageLabel,
            item.CanonicalKey,
            item.Description,
            item.GeneralDescription,
            item.Group,
            item.Section,
            item.System,
            item.Engineering?.System,
            item.Engineering?.Subsystem,
            item.Unit,
            Specification(item),
            item.WorkStage,
            EngineeringOverrideService.Value(item, EngineeringOverrideField.Hierarchy)
        }));
    public static BreakdownHierarchyAssignment Resolve(BoqItem item)
    {
        // Classification runs first because it rewrites scope fields that EvidenceKey and the new
        // assignment read.
        BreakdownScopeClassifier.Assign(item, preserveExisting: false);
        var evidence = EvidenceKey(item);
        var manual = EngineeringOverrideService.Value(item, EngineeringOverrideField.Hierarchy);
        // A stored assignment is reused only when there is no manual override and both fingerprint
        // and discipline still match. Only its family title is refreshed from the item's working
        // title.
        if (manual is null && item.BreakdownHierarchy is { } existing && existing.Fingerprint == evidence && existing.Discipline == item.Discipline)
        {
            var currentFamily = item.WorkingFamilyTitle;
            return currentFamily is not null && currentFamily != existing.Family
                ? existing with { Family = currentFamily }
                : existing;
        }
        var organization = TenderDepartmentOrganization.For(item);
        var family = BreakdownPresentationResolver.FamilyTitle(item);
        // System falls back from organization system to department to the discipline name. The
        // enum name is never blank, so First always finds a value here.
        var department = First(organization.System, organization.Department, item.Discipline.ToString());
        // A fresh plan sets all four numeric slots to 1000 and records "Manual" when an override
        // supplied the system.
        return new(evidence, item.Discipline, item.ScopePackageDisplay, manual ?? department, family, Specification(item), 1000, 1000, 1000, 1000, manual is null ? "ScopeAware" : "Manual");
    }

    private static string First(params string[] values) => values.First(s => !string.IsNullOrWhiteSpace(s));
    public static string GroupKey(BoqItem item)
        => GroupKey(item, Resolve(item));
    /// <summary>
    /// Items whose discipline, presentation key, normalized package, system, family, variant,
    /// general description, specification, unit key and work stage all match get the same JSON
    /// string, and Project merges them into one group.
    /// </summary>
    private static string GroupKey(BoqItem item, BreakdownHierarchyAssignment breakdownHierarchyAssignment)
        => JsonSerializer.Serialize(new object[]
        {
            item.Discipline,
            BreakdownPackagePresentation.Resolve(item).Key,
            Key(breakdownHierarchyAssignment.Package),
            Key(breakdownHierarchyAssignment.System),
            Key(breakdownHierarchyAssignment.Family),
            Key(breakdownHierarchyAssignment.Variant),
            Key(General(item)),
            Key(Specification(item)),
            EngineeringItemUnderstanding.UnitKey(item.Unit),
            item.WorkStage
        });

    public static IReadOnlyList<TenderFamilyGroup> Project(
        IEnumerable<BoqItem> source,
        MepDiscipline discipline,
        bool assignDisplayFields)
    {
        // Keeps only items whose authoritative discipline matches and pairs each with its
        // source-order string for later tie-breaking.
        var indexedItems = source.Where(i => DisciplineIntegrityGuard.AuthoritativeDiscipline(i) == discipline)
            .Select(item => new IndexedHierarchyItem(item, StableSourceOrder(item)))
            .ToArray();
        var items = indexedItems.Select(value => value.Item).ToArray();
        DisciplineIntegrityGuard.ValidateCollection(items, discipline);
        // Ids must be unique, otherwise an item could land in two groups and the coverage check
        // below would not hold.
        if (items.GroupBy(static i => i.Id).Any(static g => g.Count() > 1))
            throw new InvalidDataException("Duplicate canonical item in hierarchy input.");
        // Each group takes the plan of its first item and the earliest source order among its
        // members.
        var planned = indexedItems
            .Select(row => new { Row = row, Plan = Resolve(row.Item) })
            .GroupBy(value => GroupKey(value.Row.Item, value.Plan))
            .Select(g => new
            {
                Key = g.Key,
                Items = g.Select(value => value.Row).ToArray(),
                Plan = g.First().Plan,
                SourceOrder = g.Min(static x => x.Row.SourceOrder)
            })
            .ToArray();
        // Each package, system and family level is ranked by the smallest order value and the
        // earliest source order of its groups. This keeps the groups of one level together ahead
        // of the next.
        var packageOrder = planned.GroupBy(static g => Key(g.Plan.Package))
            .ToDictionary(static g => g.Key, static g => (g.Min(static x => x.Plan.PackageOrder), g.Min(static x => x.SourceOrder)));
        var systemOrder = planned.GroupBy(static g => SystemKey(g.Plan))
            .ToDictionary(static g => g.Key, static g => (g.Min(static x => x.Plan.SystemOrder), g.Min(static x => x.SourceOrder)));
        var familyOrder = planned.GroupBy(static g => FamilyKey(g.Plan))
            .ToDictionary(static g => g.Key, static g => (g.Min(static x => x.Plan.FamilyOrder), g.Min(static x => x.SourceOrder)));
        // Sort precedence runs package, then system within package, then family, then the group's
        // own variant order and source order.
        var ordered = planned.OrderBy(g => packageOrder[Key(g.Plan.Package)].Item1)
            .ThenBy(g => packageOrder[Key(g.Plan.Package)].Item2)
            .ThenBy(g => systemOrder[SystemKey(g.Plan)].Item1)
            .ThenBy(g => systemOrder[SystemKey(g.Plan)].Item2)
            .ThenBy(g => familyOrder[FamilyKey(g.Plan)].Item1)
            .ThenBy(g => familyOrder[FamilyKey(g.Plan)].Item2)
            .ThenBy(static g => g.Plan.VariantOrder)
            .ThenBy(static g => g.SourceOrder);
        var groups = new List<TenderFamilyGroup>();
        var lineage = 0;
        var packageLineage = 0;
        string? currentPackage = null;
        foreach (var plan in ordered)
        {
            // Numbering follows the combined package-and-system key. For example, the groups of a
            // first system become 1.1 and 1.2, and the first group of the next system becomes 2.1.
            var packageKey = SystemKey(plan.Plan);
            if (currentPackage != packageKey)
            {
                currentPackage = packageKey;
                packageLineage++;
                lineage = 0;
            }
            var sorted = SortItems(plan.Items);
            var number = $"{packageLineage}.{++lineage}";
            // The flag sits in the loop condition, so items are only stamped with sequences such
            // as "1.2.3" and with their group key when display fields are requested.
            for (var index = 0; assignDisplayFields && index < sorted.Count; index++)
            {
                sorted[index].TenderSequence = number + "." + (index + 1).ToString();
                sorted[index].TenderFamilyGroupKey = plan.Key;
            }
            groups.Add(new(plan.Plan.System, plan.Key, number, plan.Plan.Family, BreakdownGeneralDescriptionResolver.Resolve(General(sorted[0]), sorted, false), sorted)
            {
                Package = plan.Plan.Package, Variant = plan.Plan.Variant, IsPlanned = true
            });
        }
        // Every filtered item must appear in some group, otherwise the projection is rejected.
        if (groups.SelectMany(g => g.Items).Select(i => i.Id).Distinct().Count() != items.Length) throw new InvalidDataException("Hierarchy coverage failed.");
        return groups;
    }

    private static IReadOnlyList<BoqItem> SortItems(IReadOnlyList<IndexedHierarchyItem> items)
    {
        var decorated = items.Select(value =>
            (Item: value.Item, SourceOrder: value.SourceOrder, Size: NaturalSize(value.Item))).ToArray();
        // Size ordering applies only when every item parsed a length or volume size and all share
        // one unit. For example, 100mm, 25mm and 50mm sort to 25, 50, 100, while a mix of mm and
        // inch falls back to source order.
        if (decorated.All(static value => value.Size is not null
            && value.Size.Value.Unit is "mm" or "cm" or "m" or "inch" or "l"))
        {
            var units = decorated.Select(static value => value.Size!.Value.Unit).Distinct(StringComparer.Ordinal).Count();
            if (units == 1) return decorated
                .OrderBy(static value => value.Size!.Value.Primary)
                .ThenBy(static value => value.Size!.Value.Secondary)
                .ThenBy(static value => value.SourceOrder)
                .Select(static value => value.Item).ToArray();
        }
        return items.OrderBy(static item => item.SourceOrder)
            .Select(static item => item.Item).ToArray();
    }

    /// <summary>
    /// Reads the first number from the size text, an optional unit, and an optional "x" second
    /// dimension, which defaults to 0. So "50mm" sorts before "50mm x 20".
    /// </summary>
    private static NaturalSizeKey? NaturalSize(BoqItem item)
    {
        var text = item.SizeOrCapacity?.Trim() ?? string.Empty;
        if (text.Length == 0) return null;
        // "mm" appears before "m" in the alternation so "25mm" yields mm. Exceeding the 100 ms
        // timeout throws RegexMatchTimeoutException instead of returning null.
        var match = Regex.Match(
            text,
            @"(?<!\d)(?<n>\d+(?:[.,]\d+)?)\s*(?<u>mm|cm|m|inches|inch|in|litres|liters|litre|liter|ltr|l|kw|kva|a|v|bar)?(?:\s*x\s*(?<n2>\d+(?:[.,]\d+)?))?",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
            TimeSpan.FromMilliseconds(100));
        // Commas become dots, so "1,5" parses as 1.5.
        if (!match.Success || !decimal.TryParse(match.Groups["n"].Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n))
            return null;
        decimal n2 = 0;
        if (match.Groups["n2"].Success && !decimal.TryParse(match.Groups["n2"].Value.Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out n2))
            return null;
        // Inch and litre spellings collapse to "inch" and "l" so they count as one unit in
        // SortItems.
        var unit = Key(match.Groups["u"].Value) switch { "inches" or "inch" or "in" => "inch", "litres" or "liters" or "litre" or "liter" or "ltr" => "l", var value => value };
        return new(n, n2, unit);
    }

    /// <summary>
    /// The earliest occurrence with a positive row wins, compared case-insensitively. Sheet order
    /// and row are zero-padded to ten digits, so row 9 ("0000000009") sorts before row 10. Items
    /// with no such occurrence fall back to their own fields ending in the Id.
    /// </summary>
    private static string StableSourceOrder(BoqItem item)
        => item.SourceOccurrences.Where(static value => value.SourceRow > 0)
            .Select(value => string.Join("\u001F",
                string.IsNullOrWhiteSpace(value.SourceRelativePath) ? value.SourceFile : value.SourceRelativePath,
                value.SourceSheetOrder.ToString("D10", System.Globalization.CultureInfo.InvariantCulture), value.SourceSheet,
                value.SourceRow.ToString("D10", System.Globalization.CultureInfo.InvariantCulture), value.ItemNumber))
            .Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault()
        ?? string.Join("\u001F", item.SourceRelativePath, item.SourceSheet,
            item.SourceRow.ToString("D10", System.Globalization.CultureInfo.InvariantCulture),
            item.ItemNumber, item.MepCanonicalIdentity, item.Id.ToString("D"));

    private readonly record struct IndexedHierarchyItem(BoqItem Item, string SourceOrder);
    private readonly record struct NaturalSizeKey(decimal Primary, decimal Secondary, string Unit);
    /// <summary>
    /// Keys nest: a family key contains its system key, which contains the package. A family name
    /// under two systems therefore stays two families.
    /// </summary>
    internal static string FamilyKey(BreakdownHierarchyAssignment h) => SystemKey(h) + "|" + Key(h.Family);
    internal static string SystemKey(BreakdownHierarchyAssignment h) => Key(h.Package) + "|" + Key(h.System);
}
