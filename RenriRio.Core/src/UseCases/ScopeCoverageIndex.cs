/*
 * Indexes BOQ items once, at construction, under each scope rule whose pattern matches near the
 * start of the item text, keyed by rule and location. It also counts items per system, location,
 * family flag and measure variant. Find then looks up other items under the parent's rule and
 * location, filters out dropped ones, and sorts each into covered or add-on lists with evidence.
 * After construction the index is only read.
 */
using RenriRio.Core.Domain;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

public sealed class ScopeCoverageIndex
{
    /// <summary>
    /// Matches equipment-style tags such as "AHU-01" or "FCU/B12-A" in item text.
    /// </summary>
    private static readonly Regex Tags = ScopeAddOnRuleCatalog.Rx(@"\b[A-Z]{2,8}[-/][A-Z]?\d{1,5}(?:[-/][A-Z0-9]{1,6})?\b");
    /// <summary>
    /// English and Arabic phrases that claim to cover a whole system or network.
    /// </summary>
    private static readonly Regex Universal = ScopeAddOnRuleCatalog.Rx(@"all (?:pipes|pipework|ducts|cables|lighting points)|entire (?:network|system)|جميع المواسير|كافه المواسير|كامل الشبكه");
    private sealed record Entry(BoqItem Item, ScopeItemFamily Family, string Text, IReadOnlySet<string> Tags);
    /// <summary>
    /// Keyed by rule key plus trimmed location; one item can appear under several rule keys.
    /// </summary>
    private readonly Dictionary<string, List<Entry>> _byComponentLocation = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts how many items share a system, location, single family flag and measure variant; Find
    /// uses this to spot ambiguous matches.
    /// </summary>
    private readonly Dictionary<string, int> _familyCounts = new(StringComparer.OrdinalIgnoreCase);

    public ScopeCoverageIndex(IEnumerable<BoqItem> items, CancellationToken cancellationToken = default)
    {
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var family = ScopeAddOnRuleCatalog.FamilyFor(item);
            // Each single flag in the item's family is counted separately; the None and All values
            // are skipped.
            foreach (var value in Enum.GetValues<ScopeItemFamily>().Where(value => value is not ScopeItemFamily.None and not ScopeItemFamily.All && family.HasFlag(value)))
            {
                var key = FamilyKey(item, value);
                _familyCounts[key] = _familyCounts.GetValueOrDefault(key) + 1;
            }
            var text = ScopeAddOnRuleCatalog.PrimaryText(item);
            var entry = new Entry(item, family, text, ItemTags(item));
            foreach (var rule in ScopeAddOnRuleCatalog.Rules)
            {
                var match = rule.Pattern.Match(text);
                // A rule is indexed only when its match starts within the first 91 characters and
                // is not testing or commissioning wording on a supply-type item.
                if (!match.Success || match.Index > 90 || IsProcurementVerb(rule.Key, text, family, item.WorkStage)) continue;
                var key = Key(rule.Key, item.Location);
                if (!_byComponentLocation.TryGetValue(key, out var list)) _byComponentLocation[key] = list = [];
                list.Add(entry);
            }
        }
    }

    /// <summary>
    /// Testing or commissioning wording outside the TestingCommissioning stage is treated as
    /// procurement when the item is an FCU, AHU, pump, pipe or panel, or when its text starts with
    /// "supply".
    /// </summary>
    private static bool IsProcurementVerb(string key, string text, ScopeItemFamily family, WorkStage stage) =>
        key is "testing" or "commissioning" && stage != WorkStage.TestingCommissioning &&
        ((family & (ScopeItemFamily.Fcu | ScopeItemFamily.Ahu | ScopeItemFamily.Pump | ScopeItemFamily.Pipe | ScopeItemFamily.Panel)) != 0 ||
         text.StartsWith("supply", StringComparison.OrdinalIgnoreCase));

    private static string Key(string component, string location) => component + "|" + location.Trim();
    private static string FamilyKey(BoqItem item, ScopeItemFamily family) => $"{item.System}|{item.Location}|{family}|{VariantKey(item)}";
    /// <summary>
    /// Items with no measures get an empty variant, so all such items share one variant.
    /// </summary>
    private static string VariantKey(BoqItem item) => string.Join(';', (item.Engineering?.Measures ?? []).Select(measure => $"{measure.Kind}:{measure.Value.ToString(CultureInfo.InvariantCulture)}:{measure.Unit}"));

    private static IReadOnlySet<string> ItemTags(BoqItem item) =>
        Tags.Matches(item.Description + " " + item.RelatedEquipment).Select(match => match.Value.ToUpperInvariant()).ToHashSet();

    public ScopeCoverageResult Find(BoqItem parent, ScopeComponentRule rule)
    {
        // No item was indexed for this rule and location, so the result has empty covered, add-on
        // and evidence arrays.
        if (!_byComponentLocation.TryGetValue(Key(rule.Key, parent.Location), out var candidates))
            return new([], [], []);
        var parentTags = ItemTags(parent);
        var parentFamily = ScopeAddOnRuleCatalog.FamilyFor(parent);
        // Excludes the parent itself and items whose commercial status is scrapped, removed,
        // rejected or excluded. Taking 129 lets the code detect more than 128 candidates.
        var entries = candidates.Where(entry => entry.Item.Id != parent.Id &&
            entry.Item.Engineering?.CommercialStatus is not (CommercialStatus.Scrapped or CommercialStatus.RemovedAddOn or CommercialStatus.Rejected or CommercialStatus.Excluded))
            .Take(129).ToArray();
        var covered = new List<BoqItem>(); var parent_add_on = new List<BoqItem>();
        var parentLocations = parent.SourceOccurrences.Select(EngineeringLocationBreakdown.SourceLocation).Where(value => value.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries.Take(128))
        {
            var shared = parentTags.Count > 0 && parentTags.Overlaps(entry.Tags);
            var sharedFamily = entry.Family & parentFamily;
            var sameSystem = entry.Item.System.Equals(parent.System, StringComparison.OrdinalIgnoreCase);
            var forTarget = entry.Text.Contains("for ", StringComparison.OrdinalIgnoreCase) || entry.Text.Contains("لـ", StringComparison.Ordinal);
            // Entries are already bucketed by the parent's location, so this only adds a non-empty
            // location and a matching system.
            var sameLocation = parent.Location.Length > 0 && sameSystem;
            // True when the entry shares a family flag, has identical measures, and the parent's
            // group for that flag holds at most two items.
            var matchingVariant = Enum.GetValues<ScopeItemFamily>().Any(value => value is not (ScopeItemFamily.None or ScopeItemFamily.All) && sharedFamily.HasFlag(value) && VariantKey(entry.Item) == VariantKey(parent) && _familyCounts.GetValueOrDefault(FamilyKey(parent, value)) <= 2);
            var universal = sameLocation && Universal.IsMatch(entry.Text);
            // A qualifying entry covers the parent when the parent has fewer than two source
            // locations or all of them appear in the entry's. Otherwise it becomes an add-on.
            // Non-qualifying entries in the same system, or sharing a family with "for" wording,
            // also become add-ons.
            if (shared || universal || (sameSystem && forTarget && matchingVariant) || (sameLocation && matchingVariant))
            {
                if (parentLocations.Count < 2 || parentLocations.IsSubsetOf(entry.Item.SourceOccurrences.Select(EngineeringLocationBreakdown.SourceLocation).Where(value => value.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase))) covered.Add(entry.Item);
                else parent_add_on.Add(entry.Item);
            }
            else if ((sameSystem && (sharedFamily != ScopeItemFamily.None || rule.Key is "conduit" or "wiring" or "cable" or "programming")) || (sharedFamily != ScopeItemFamily.None && forTarget))
                parent_add_on.Add(entry.Item);
        }
        // With more than 128 candidates no item is reported as covering; all covered items move to
        // the add-on list.
        if (entries.Length > 128) { parent_add_on.AddRange(covered); covered.Clear(); }
        // Covered items get confidence 0.9 and add-ons 0.5. A missing source file is labelled "BOQ
        // item".
        var evidence = covered.Concat(parent_add_on).Select(item => new ScopeEvidence(ScopeEvidenceSourceType.OtherBoqItem, new(item.SourceFile.Length > 0 ? item.SourceFile : "BOQ item", item.CanonicalKey, $"{item.SourceSheet}!row {item.SourceRow}; item {item.Id}", item.Description, EngineeringEvidenceLevel.DerivedProject, covered.Contains(item) ? .9 : .5), $"{item.Description} | {item.Discipline} | {item.WorkStage} | {item.Location}", 4)).ToArray();
        return new(covered.Select(item => item.Id).ToArray(), parent_add_on.Select(item => item.Id).ToArray(), evidence);
    }
}
