/*
 * Merges a previously saved list of priced BoQ items with a freshly parsed import, so that
 * pricing, overrides and identities held by earlier items are reattached to the rows that come
 * back. ReconcileSourceRows keeps one output item per source row address and restores pricing from
 * the prior item that owned that address. Reconcile instead groups occurrences by scope package
 * plus canonical key and folds each owner group into one merged pricing line. Both paths drop
 * occurrences from replaced source files, or all replaceable ones when replaceAll is set, build
 * output items through CloneWithOccurrences, and validate discipline integrity around the work.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.PricingIntelligence;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Converts one scoped parser stream into deterministic, explainable pricing lines.
/// </summary>
public static partial class CanonicalItemConsolidator
{
    /// <summary>A manually added occurrence (it carries ManualAdditionId) belongs to no source file and survives re-import.</summary>
    private static bool IsPreservedOccurrence(SourceOccurrence source) => source.ManualAdditionId is not null;

    /// <summary>Combines independently imported occurrences without crossing discipline.</summary>
    public static List<BoqItem> ReconcileSourceRows(
        MepDiscipline destination,
        IReadOnlyList<BoqItem> previous,
        IReadOnlyList<BoqItem> incoming,
        IReadOnlySet<string>? replacedSourceFiles = null,
        bool replaceAll = false,
        Guid? activeSessionId = null,
        IReadOnlyList<BoqItem>? previousSourceOwners = null)
    {
        // The timing scope is disposed only when the method returns, after the return expression
        // is evaluated, so the measurement also covers the final ordering.
        using var stage = PipelineTiming.Measure("Canonical source row reconciliation");
        // Only the incoming list is checked here, and it is checked against the active session.
        // The previous list is not checked on entry, but the finished result is.
        DisciplineIntegrityGuard.ValidateCollection(incoming, destination, activeSessionId);
        // Previous items are expanded before any matching, so both the retention loop and the
        // owner map below work on the expanded rows.
        previous = UniquePackagePricing.ExpandForReimport(previous);
        // Maps each normalized file/sheet/row address to the first prior item that had an
        // occurrence there. When previousSourceOwners is supplied, that expanded list is used
        // instead of previous, so pricing can be restored from a different set of items than the
        // one being retained.
        var occurrenceOwners = (previousSourceOwners is null ? previous
                : UniquePackagePricing.ExpandForReimport(previousSourceOwners))
            .SelectMany(item => item.SourceOccurrences.Select(source =>
                (Address: SourceAddressKey(source), Item: item)))
            .GroupBy(source => source.Address, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Item, StringComparer.OrdinalIgnoreCase);
        var result = new List<BoqItem>();
        // Items with any manually added occurrence are carried over first, even when replaceAll is
        // set, because they belong to no source file.
        result.AddRange(previous.Where(i => i.SourceOccurrences.Any(IsPreservedOccurrence)));

        // Without replaceAll, the other prior items are kept whole, trimmed or dropped according
        // to replacedSourceFiles. With replaceAll, none of them survive and only the incoming rows
        // rebuild the list.
        if (!replaceAll)
        foreach (var item in previous)
        {
            // These items were already added above; skipping them here keeps them from appearing
            // twice.
            if (item.SourceOccurrences.Any(IsPreservedOccurrence))
                continue;

            // A null replacedSourceFiles retains every occurrence, so every item passes through
            // unchanged. Matching uses the set's own comparer.
            var occurrences = item.SourceOccurrences
                .Where(s => replacedSourceFiles is null || !replacedSourceFiles.Contains(s.SourceFile))
                .ToList();
            // Unchanged items are added as the same instance. A partly replaced item becomes a
            // clone whose quantity is the sum of its remaining occurrences, counted or not:
            // occurrences of 5, 3 and 2 with the 3's file replaced give 7. Items that lost every
            // occurrence are dropped.
            if (occurrences.Count == item.SourceOccurrences.Count)
                result.Add(item);
            else if (occurrences.Count > 0)
            {
                var retained = CloneWithOccurrences(item, occurrences);
                retained.Quantity = occurrences.Sum(s => s.Quantity);
                result.Add(retained);
            }
        }

        // Collects SourceKey values across the whole incoming list, so that one row imported twice
        // is rejected even when the copies sit on different items.
        var incomingSourceRows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in incoming)
        {
            // An empty occurrence list throws. Several occurrences are accepted and are split by
            // address below, one output row per address.
            if (item.SourceOccurrences.Count == 0)
                throw new InvalidDataException("Source-row import requires exactly one source occurrence per pricing item.");
            // Occurrences at the same address (case-insensitive, separators normalized) form one
            // group, and each group becomes one output row.
            var sourceGroups = item.SourceOccurrences.GroupBy(SourceAddressKey, StringComparer.OrdinalIgnoreCase).ToArray();
            // Provenance is partitioned only when the item splits into several rows; with a single
            // group, the whole MepProvenance goes to that row. The by-row lookup is built only
            // when some occurrence lacks a fingerprint, which is the only case that reads it.
            var provenanceBySource = sourceGroups.Length > 1
                ? item.MepProvenance.ToLookup(p => p.SourceFingerprint, StringComparer.Ordinal)
                : null;
            var provenanceByRow = sourceGroups.Length > 1 &&
                item.SourceOccurrences.Any(s => s.MepSourceFingerprint.Length == 0)
                ? item.MepProvenance.ToLookup(p => p.SourceRow)
                : null;
            foreach (var group in sourceGroups)
            {
                var values = group.ToArray();
                // At most one occurrence per address may be counted. Two counted occurrences at
                // one address throw; one counted plus one uncounted is accepted.
                if (values.Count(source => source.MepQuantityCounted) > 1)
                    throw new InvalidDataException("Duplicate source ownership in the import transaction: " + group.Key);
                // Takes the counted occurrence if there is one, otherwise the first. The stable
                // sort keeps input order among ties, and the other occurrences at the address are
                // discarded.
                var source = values.OrderByDescending(value => value.MepQuantityCounted).First();
                IEnumerable<PersistedMepSourceProvenance> rowProvenance = item.MepProvenance;
                // For split items, a fingerprinted row takes the provenance entries with its
                // fingerprint. A row without a fingerprint takes entries with its row number,
                // narrowed by sheet and relative path through ProvenanceMatches.
                if (provenanceBySource is not null)
                    rowProvenance = source.MepSourceFingerprint.Length > 0
                        ? provenanceBySource[source.MepSourceFingerprint]
                        : provenanceByRow![source.SourceRow].Where(value => ProvenanceMatches(value, source));
                // The clone holds only the chosen occurrence, plus the provenance selected for it
                // when the item was split.
                var represented = CloneWithOccurrences(item, [source], rowProvenance);
                // An uncounted row stays in the list with quantity zero, so it remains visible
                // without adding to totals.
                represented.Quantity = source.MepQuantityCounted ? source.Quantity : 0;
                represented.SourceFile = source.SourceFile;
                represented.SourceRelativePath = source.SourceRelativePath;
                represented.SourceSheet = source.SourceSheet;
                represented.SourceRow = source.SourceRow;
                represented.SourceSheetOrder = source.SourceSheetOrder;
                represented.ItemNumber = source.ItemNumber;
                // The description is replaced only when no working description is set and the row
                // carries original description text.
                if (represented.WorkingDescription is null && source.OriginalDescription.Length > 0)
                    represented.Description = source.ItemDescription;
                // The unit always comes from the source row, and the same value is written into
                // MepTechnicalAttributes. The clone built its own dictionary, so the incoming
                // item's attributes are untouched.
                represented.Unit = source.OriginalUnit;
                represented.MepTechnicalAttributes["Unit"] = represented.Unit;

                // Rows split from one item get a stable identity derived from their
                // source key; duplicate keys in one import are rejected.
                string key = SourceKey(source);
                // Only split rows get a derived Id: the first 16 bytes of the SHA-256 of the UTF-8
                // source key. The same key gives the same Guid on every import. A single-row item
                // keeps its incoming Id unless a single-occurrence owner replaces it below.
                if (sourceGroups.Length > 1)
                    represented.Id = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));
                // A duplicate key throws before the row reaches the result, so a failed import
                // never returns a half-built list.
                if (!incomingSourceRows.Add(key))
                    throw new InvalidDataException("Duplicate source row in the import transaction: " + key);
                // Owners are found by address rather than SourceKey. A row whose fingerprint
                // changed still finds its prior owner when file, sheet and row agree.
                if (occurrenceOwners.TryGetValue(SourceAddressKey(source), out var owner))
                {
                    // The exact restore is used when the owner has an occurrence at the same
                    // address with the same normalized description, the same trimmed unit
                    // (case-insensitive) and a compatible item name. An empty name on either side
                    // counts as compatible. Any other match falls back to the general
                    // RestorePricing path.
                    if (owner.SourceOccurrences.Any(previousSource =>
                        SourceAddressKey(previousSource) == SourceAddressKey(source) &&
                        TextNormalizer.Normalize(previousSource.OriginalDescription) ==
                        TextNormalizer.Normalize(source.OriginalDescription) &&
                        previousSource.OriginalUnit.Trim().Equals(
                            source.OriginalUnit.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        (previousSource.OriginalItemName.Length == 0 ||
                         source.OriginalItemName.Length == 0 ||
                         previousSource.OriginalItemName.Equals(
                             source.OriginalItemName, StringComparison.OrdinalIgnoreCase))))
                        BoqItemExtractor.RestoreExactSourcePricing(owner, represented);
                    else
                        BoqItemExtractor.RestorePricing([owner], [represented]);
                    // Package export and collapse flags follow the owner in both restore paths.
                    represented.ScopePackageIncludedInExport = owner.ScopePackageIncludedInExport;
                    represented.ScopePackageCollapsed = owner.ScopePackageCollapsed;
                    // Overrides, Id and combined group are inherited only from an owner with
                    // exactly one occurrence. An owner spanning several addresses is matched by
                    // several output rows, and giving all of them its Id would duplicate it.
                    if (owner.SourceOccurrences.Count == 1)
                    {
                        EngineeringOverrideService.RestoreSourceOverrides([owner], [represented]);
                        represented.Id = owner.Id;
                        represented.CombinedPricingGroupId = owner.CombinedPricingGroupId;
                    }
                }
                result.Add(represented);
            }
        }

        // The final check is made without the session id.
        DisciplineIntegrityGuard.ValidateCollection(result, destination);
        return OrderSourceRows(result);
    }

    /// <summary>
    /// Sorts by package presentation key (ordinal), then relative path (case-insensitive), then
    /// sheet (ordinal), then numeric row. The stable sort keeps input order for rows with equal
    /// keys.
    /// </summary>
    public static List<BoqItem> OrderSourceRows(IEnumerable<BoqItem> rows) => rows
        .OrderBy(i => BreakdownPackagePresentation.Resolve(i).Key, StringComparer.Ordinal)
        .ThenBy(i => i.SourceRelativePath, StringComparer.OrdinalIgnoreCase)
        .ThenBy(i => i.SourceSheet, StringComparer.Ordinal)
        .ThenBy(i => i.SourceRow)
        .ToList();

    /// <summary>
    /// Wraps Reconcile with discipline checks against the destination: previous and incoming on
    /// entry, incoming also against the active session, and the merged result on exit.
    /// </summary>
    public static List<BoqItem> ReconcileForDiscipline(
        MepDiscipline destination,
        IReadOnlyList<BoqItem> previous,
        IReadOnlyList<BoqItem> incoming,
        IReadOnlySet<string>? replacedSourceFiles = null,
        bool replaceAll = false,
        Guid? activeSessionId = null)
    {
        DisciplineIntegrityGuard.ValidateCollection(previous, destination);
        DisciplineIntegrityGuard.ValidateCollection(incoming, destination, activeSessionId);
        var result = Reconcile(previous, incoming, replacedSourceFiles, replaceAll);
        DisciplineIntegrityGuard.ValidateCollection(result, destination);
        return result;
    }

    /// <summary>
    /// Produces one merged line per owner key. Prior overrides are restored onto incoming items,
    /// identities and scope packages are recomputed in place on both inputs, occurrences are
    /// partitioned by prior owner, and each group is folded into a clone of its best prior owner.
    /// </summary>
    public static List<BoqItem> Reconcile(
        IReadOnlyList<BoqItem> previous,
        IReadOnlyList<BoqItem> incoming,
        IReadOnlySet<string>? replacedSourceFiles = null,
        bool replaceAll = false)
    {
        // Overrides are copied from prior items onto incoming ones before identities are
        // recomputed and grouping starts.
        EngineeringOverrideService.RestoreSourceOverrides(previous, incoming);
        PricingImportContext.RestoreOverrides(previous, incoming);
        // Only Mechanical and Electrical count here; other disciplines neither trigger the throw
        // nor choose a discipline to validate. Seeing both throws; seeing exactly one validates
        // both lists against it.
        var sourceDisciplines = previous.Concat(incoming).Select(item => item.Discipline)
            .Where(value => value is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            .Distinct().ToArray();
        if (sourceDisciplines.Length > 1)
            throw new DisciplineIntegrityException("Mechanical and Electrical items must be deduplicated in isolated sessions.");
        if (sourceDisciplines.Length == 1)
        {
            DisciplineIntegrityGuard.ValidateCollection(previous, sourceDisciplines[0]);
            DisciplineIntegrityGuard.ValidateCollection(incoming, sourceDisciplines[0]);
        }

        // Mutates the caller's items: each canonical identity is recomputed and its occurrences
        // are filled with defaults, so ScopeBucketKey and SourceKey below read upgraded values.
        foreach (var item in previous.Concat(incoming))
        {
            CanonicalMepItemEngine.ApplyIdentity(item);
            UpgradeOccurrences(item);
        }
        // One deterministic scope vocabulary is assigned before grouping so
        // package membership is part of the pricing identity.
        BreakdownScopeClassifier.Assign(previous, preserveExisting: false);
        BreakdownScopeClassifier.Assign(incoming, preserveExisting: false);
        // A bucket with more than one prior item already holds several distinct priced lines with
        // the same identity. Those buckets are kept apart by item Id instead of being merged into
        // one line.
        var existingByScope = previous.GroupBy(ScopeBucketKey)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var separateOwners = existingByScope.Where(entry => entry.Value.Length > 1)
            .ToDictionary(entry => entry.Key, entry => entry.Value);
        // If Ids repeat, the first prior item with that Id is used.
        var priorById = previous.GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        // For each multi-owner bucket, maps each SourceKey to the single prior item that owns it,
        // or to null when two different Ids share the key. Any incoming occurrence that hits a
        // null entry throws below.
        var rowOwnerByScope = separateOwners.ToDictionary(
            entry => entry.Key,
            entry => entry.Value.SelectMany(item => item.SourceOccurrences.Select(source =>
                (Source: SourceKey(source), Item: item)))
                .GroupBy(source => source.Source, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(source => source.Key, group =>
                    group.Select(value => value.Item.Id).Distinct().Count() == 1
                        ? group.First().Item : null, StringComparer.OrdinalIgnoreCase));
        // Example for bucket "P|K": with one prior item the key is "P|K". With two, a prior item X
        // gives "P|K|existing:X", and an item whose Id is not prior in this bucket gives
        // "P|K|new". An item without occurrences gets "P|K|manual:Id" and never merges.
        string OwnerKey(BoqItem item)
        {
            string scope = ScopeBucketKey(item);
            if (item.SourceOccurrences.Count == 0)
                return $"{scope}|manual:{item.Id}";
            if (!separateOwners.ContainsKey(scope)) return scope;
            // An incoming clone whose Id was set to a prior owner's Id during partitioning lands
            // on that owner's "existing" key here.
            if (!priorById.TryGetValue(item.Id, out var prior) ||
                ScopeBucketKey(prior) != scope)
                return scope + "|new";
            return $"{scope}|existing:{item.Id}";
        }
        // Within each owner key, a prior item with pricing signals is preferred as the owner. Ties
        // keep the first item, because the sort is stable.
        var sourceOwners = previous.GroupBy(OwnerKey)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(PricingWeight).First());

        var occurrences = new List<BoqItem>();
        // replaceAll discards every prior item here, including items that have no occurrences.
        if (!replaceAll)
        foreach (var item in previous)
        {
            // Items left with no occurrences after replacement are dropped, but items that never
            // had any are kept as empty clones.
            var retained = item.SourceOccurrences.Where(source =>
                replacedSourceFiles is null || !replacedSourceFiles.Contains(source.SourceFile)).ToList();
            if (retained.Count > 0 || item.SourceOccurrences.Count == 0)
                occurrences.Add(CloneWithOccurrences(item, retained));
        }

        foreach (var item in incoming)
        {
            // Incoming items in single-owner buckets, or with no occurrences, pass through whole;
            // grouping by OwnerKey merges them afterwards.
            if (!rowOwnerByScope.TryGetValue(ScopeBucketKey(item), out var owners) ||
                item.SourceOccurrences.Count == 0)
            {
                occurrences.Add(CloneWithOccurrences(item, item.SourceOccurrences));
                continue;
            }

            // The BOQ contains every workbook row; many rows legitimately share a
            // commercial reference. Partition incoming occurrences by the
            // exact prior owner, never by Description + Unit, then aggregate only
            // inside that owner.
            foreach (var ownerGroup in item.SourceOccurrences.GroupBy(source =>
                         owners.TryGetValue(SourceKey(source), out var prior)
                             ? prior is null
                                 ? throw new InvalidOperationException(
                                     "A source occurrence belongs to more than one existing item; review its ownership before reimport.")
                                 : prior.Id
                             : Guid.Empty))
            {
                // Each owner partition becomes its own clone. Occurrences owned by no prior item
                // fall under Guid.Empty and keep the incoming Id, which OwnerKey usually maps to
                // the bucket's "new" key.
                var represented = CloneWithOccurrences(item, ownerGroup);
                if (ownerGroup.Key != Guid.Empty)
                    represented.Id = ownerGroup.Key;
                occurrences.Add(represented);
            }
        }

        var merged = new List<BoqItem>();
        // Keys are compared ordinally, so groups match only when normalized scope, canonical key
        // and suffix are identical.
        foreach (var group in occurrences.GroupBy(OwnerKey, StringComparer.Ordinal))
        {
            // The best-priced prior owner of the group becomes the visible pricing
            // line; without one, the first item in the group does.
            var representative = sourceOwners.TryGetValue(group.Key, out var owner)
                ? owner : group.First();
            // Removes duplicate occurrences by SourceKey across the group, preferring a counted
            // copy, then sorts by path, sheet and row. A retained prior occurrence and the same
            // row re-imported collapse into one.
            var occs = group.SelectMany(item => item.SourceOccurrences)
                .GroupBy(SourceKey, StringComparer.OrdinalIgnoreCase).Select(sourceGroup =>
                    sourceGroup.OrderByDescending(source => source.MepQuantityCounted).First())
                .OrderBy(source => source.SourceRelativePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(source => source.SourceSheet, StringComparer.OrdinalIgnoreCase).ThenBy(source => source.SourceRow).ToList();
            // An empty group (manual lines) is emitted as an empty clone of its representative,
            // keeping its quantity and skipping every aggregation below.
            if (occs.Count == 0)
            {
                merged.Add(CloneWithOccurrences(representative, []));
                continue;
            }
            // The clone starts from the representative, so rates and other priced fields come from
            // the prior owner rather than from the incoming row.
            var value = CloneWithOccurrences(representative, occs);
            // Current descriptive text from a workbook is evidence for rows already
            // represented by durable source occurrences. Apply the row's fresh deterministic
            // classification identity over a stale persisted display value.
            var freshSource = group.LastOrDefault(item => item.HasValidatedMepIdentity);
            // Prior retained clones were added before incoming ones, and grouping keeps that
            // order. A validated incoming row therefore wins over a validated prior one.
            if (freshSource is not null) ApplyCurrentMepAuthority(value, freshSource);
            // The provenance is the union of the group's entries, with duplicates removed by the
            // type's own equality.
            value.MepProvenance = group.SelectMany(item => item.MepProvenance).Distinct().ToList();
            // Group, section and general description come from the item with the longest general
            // description. The description is chosen separately as the longest one in the group.
            var richest = group
                .OrderByDescending(item => item.GeneralDescription.Length)
                .ThenByDescending(item => item.Description.Length).First();
            value.GeneralDescription = richest.GeneralDescription;
            value.Group = richest.Group;
            value.Section = richest.Section;
            value.Description = group.OrderByDescending(item => item.Description.Length).First().Description;
            // SourceSheet becomes a comma-joined list of the distinct sheets, in occurrence order.
            value.SourceSheet = string.Join(", ", occs.Select(source => source.SourceSheet).Distinct(StringComparer.OrdinalIgnoreCase));
            // A prior owner's non-blank location survives through the clone. Otherwise the
            // location is rebuilt from the distinct non-empty occurrence locations joined with " /
            // ".
            if (!sourceOwners.TryGetValue(group.Key, out var locationOwner) || string.IsNullOrWhiteSpace(locationOwner.Location))
                value.Location = string.Join(" / ", occs.Select(EngineeringLocationBreakdown.SourceLocation)
                    .Where(location => location.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
            // The default quantity is the sum of counted occurrences only; uncounted rows
            // contribute nothing.
            value.Quantity = occs.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
            // A prior owner whose quantity differs from the sum of its own counted occurrences carries a
            // hand-edited quantity. That edit is kept and only counted quantities from newly added
            // sources are added on top, e.g. edited 12 with occurrences 4+4, plus a new counted
            // row of 3, gives 15. Dropping any prior source would leave the edit meaningless, so
            // that case throws instead of guessing.
            if (sourceOwners.TryGetValue(group.Key, out var oldItem) && oldItem.SourceOccurrences.Count > 0 && oldItem.Quantity != oldItem.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity))
            {
                // Prior and current membership are compared by SourceKey, case-insensitively,
                // matching the deduplication above.
                var previousSources = oldItem.SourceOccurrences.Select(SourceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var incomingSources = occs.Select(SourceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (!previousSources.IsSubsetOf(incomingSources))
                    throw new InvalidOperationException("Reimport removed sources from an item with an edited quantity. Review that quantity before replacing its source membership.");
                value.Quantity = oldItem.Quantity + occs.Where(source => source.MepQuantityCounted &&
                    !previousSources.Contains(SourceKey(source))).Sum(source => source.Quantity);
            }
            // The identity is recomputed after authority and text fields were overwritten, so the
            // canonical key reflects the final merged values.
            CanonicalMepItemEngine.ApplyIdentity(value);
            merged.Add(value);
        }
        // Sequencing decides the returned order. The discipline is checked on the ordered list
        // only when exactly one source discipline was found.
        var ordered = EngineeringSequencingEngine.Order(merged);
        if (sourceDisciplines.Length == 1)
            DisciplineIntegrityGuard.ValidateCollection(ordered, sourceDisciplines[0]);
        return ordered;
    }

    /// <summary>
    /// Counts every occurrence on every item, including uncounted ones.
    /// </summary>
    public static int SourceCount(IEnumerable<BoqItem> items) => items.Sum(i => i.SourceOccurrences.Count);

    /// <summary>
    /// Buckets an item by its normalized scope package and canonical identity.
    /// </summary>
    private static string ScopeBucketKey(BoqItem item) =>
        BreakdownScopeCatalog.Normalize(item.ScopePackageKey) + "|" + item.CanonicalKey;

    /// <summary>
    /// Applies the same identity and occurrence preparation that Reconcile runs first. Cancellation
    /// is checked before each item, so items handled before a cancellation stay upgraded.
    /// </summary>
    public static void PrepareExistingItems(
        IEnumerable<BoqItem> items,
        CancellationToken cancellationToken = default)
    {
        foreach (var item in items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CanonicalMepItemEngine.ApplyIdentity(item);
            UpgradeOccurrences(item);
        }
    }

    /// <summary>
    /// Fills blank fields on each occurrence from its parent item and writes back a modified copy.
    /// A null occurrence list becomes empty.
    /// </summary>
    private static void UpgradeOccurrences(BoqItem item)
    {
        item.SourceOccurrences ??= [];
        for (int i = 0; i < item.SourceOccurrences.Count; i++)
        {
            var source = item.SourceOccurrences[i];
            // An occurrence without its own batch inherits the item's batch.
            Guid batch = source.ImportBatchId == Guid.Empty ? item.ImportBatchId : source.ImportBatchId;
            string identity = source.SourceIdentity.Length > 0
                ? source.SourceIdentity
                : CanonicalMepItemEngine.SourceIdentity(source.SourceFile, source.SourceSheet, source.SourceRow);
            // The fingerprint is computed from occurrence values with item fallbacks; for example,
            // an occurrence with no description and a zero rate uses the item's description and
            // rate. It is derived before the description fallback below is written.
            string fingerprint = source.ContentFingerprint.Length > 0
                ? source.ContentFingerprint
                : CanonicalMepItemEngine.ContentFingerprint(
                    source.OriginalDescription.Length > 0 ? source.OriginalDescription : item.Description,
                    source.OriginalUnit.Length > 0 ? source.OriginalUnit : item.Unit,
                    source.Quantity,
                    source.OriginalUnitRate == 0 ? item.OriginalUnitRate : source.OriginalUnitRate,
                    source.OriginalAmount == 0 ? item.OriginalAmount : source.OriginalAmount,
                    source.SourceSection.Length > 0 ? source.SourceSection : item.Section);
            // When SourceEvidenceCaptured is set, an empty original description or unit stays
            // empty, recording that the row had none, instead of inheriting the item's value.
            item.SourceOccurrences[i] = source with
            {
                ImportBatchId = batch,
                SourceIdentity = identity,
                ContentFingerprint = fingerprint,
                OriginalDescription = source.SourceEvidenceCaptured || source.OriginalDescription.Length > 0
                    ? source.OriginalDescription : item.Description,
                OriginalUnit = source.SourceEvidenceCaptured || source.OriginalUnit.Length > 0
                    ? source.OriginalUnit : item.Unit,
                SourceSection = source.SourceSection.Length > 0 ? source.SourceSection : item.Section,
                SourceDiscipline = source.SourceDiscipline == MepDiscipline.Unknown ? item.Discipline : source.SourceDiscipline,
                SourceWorkStage = source.SourceWorkStage == WorkStage.Unclassified ? item.WorkStage : source.SourceWorkStage
            };
        }
    }

    /// <summary>
    /// Order of preference is the MEP fingerprint, then the stored source identity, then raw
    /// file|sheet|row. Callers compare these keys case-insensitively.
    /// </summary>
    internal static string SourceKey(SourceOccurrence source) => source.MepSourceFingerprint.Length > 0
        ? source.MepSourceFingerprint
        : source.SourceIdentity.Length > 0
            ? source.SourceIdentity
            : $"{source.SourceFile}|{source.SourceSheet}|{source.SourceRow}";
    /// <summary>
    /// The address uses SourceFile with backslashes turned into slashes, upper-cased. For example,
    /// file "a\b.xlsx", sheet "Boq", row 12 gives "A/B.XLSX|BOQ|12".
    /// </summary>
    private static string SourceAddressKey(SourceOccurrence source) => string.Join("|",
        source.SourceFile.Replace('\\', '/').ToUpperInvariant(),
        source.SourceSheet.ToUpperInvariant(),
        source.SourceRow.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// With a fingerprint, the match is exact and ordinal. Without one, row, sheet
    /// (case-insensitive) and relative path (separators normalized, case-insensitive) must all
    /// agree.
    /// </summary>
    private static bool ProvenanceMatches(PersistedMepSourceProvenance provenance, SourceOccurrence source) =>
        source.MepSourceFingerprint.Length > 0
            ? provenance.SourceFingerprint.Equals(source.MepSourceFingerprint, StringComparison.Ordinal)
            : provenance.SourceRow == source.SourceRow &&
            provenance.Sheet.Equals(source.SourceSheet, StringComparison.OrdinalIgnoreCase) &&
            provenance.RelativePath.Replace('\\', '/').Equals(
                source.SourceRelativePath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns 1 when any of the supply rate, the installation labour or the pricing source is set,
    /// otherwise 0; used only to rank candidate owners.
    /// </summary>
    private static int PricingWeight(BoqItem item) => item.MaterialSupplyRate != 0 || item.InstallationLabour != 0 || item.PricingSource.Length > 0 ? 1 : 0;

    /// <summary>
    /// Applies the current classifier result from a validated source even when it
    /// lands on a previously saved logical item, but preserves all priced/editable fields.
    /// </summary>
    private static void ApplyCurrentMepAuthority(BoqItem target, BoqItem source)
    {
        target.ImportSemantics = source.ImportSemantics;
        target.Discipline = source.Discipline;
        target.FinalResolvedDiscipline = source.FinalResolvedDiscipline;
        target.MepValidatedDiscipline = source.MepValidatedDiscipline;
        target.WorkStage = source.WorkStage;
        target.ScopePackageKey = source.ScopePackageKey;
        target.ScopePackageLabel = source.ScopePackageLabel;
        target.ScopePackageConfidence = source.ScopePackageConfidence;
        target.ScopePackageEvidence = source.ScopePackageEvidence;
        target.System = source.System;
        target.Family = source.Family;
        target.ItemType = source.ItemType;
        target.Material = source.Material;
        target.SizeOrCapacity = source.SizeOrCapacity;
        target.PressureOrRating = source.PressureOrRating;
        target.TechnicalQualifiers = source.TechnicalQualifiers;
        target.CanonicalKey = source.CanonicalKey;
        target.TechnicalFingerprint = source.TechnicalFingerprint;
        target.FamilyKey = source.FamilyKey;
        target.ClassificationSubdiscipline = source.ClassificationSubdiscipline;
        target.ClassificationFamily = source.ClassificationFamily;
        target.ClassificationConfidence = source.ClassificationConfidence;
        target.ClassificationReason = source.ClassificationReason;
        target.ClassifierVersion = source.ClassifierVersion;
        target.MepEngineVersion = source.MepEngineVersion;
        target.MepSystem = source.MepSystem;
        target.MepFamily = source.MepFamily;
        target.MepSubfamily = source.MepSubfamily;
        target.MepProductType = source.MepProductType;
        target.MepPrimaryObject = source.MepPrimaryObject;
        target.MepFamilyConfidence = source.MepFamilyConfidence;
        target.MepFamilyReason = source.MepFamilyReason;
        target.MepCanonicalIdentity = source.MepCanonicalIdentity;
        target.MepDisciplineReason = source.MepDisciplineReason;
        target.MepDisciplineConfidence = source.MepDisciplineConfidence;
        target.MepPrimaryObjectConfidence = source.MepPrimaryObjectConfidence;
        // The dictionary and lists are rebuilt, so later edits on the target do not reach the
        // source item.
        target.MepTechnicalAttributes = new Dictionary<string, string>(
            source.MepTechnicalAttributes, StringComparer.OrdinalIgnoreCase);
        target.MepIncludedAccessories = source.MepIncludedAccessories.ToList();
        target.MepRfqValidated = source.MepRfqValidated;
        target.MepRfqBlockingReasons = source.MepRfqBlockingReasons.ToList();
    }

    /// <summary>
    /// Builds a new item from source with the given occurrences. Dictionaries and several lists are
    /// rebuilt, other properties are assigned directly, and the provenance argument replaces source
    /// provenance when it is given.
    /// </summary>
    internal static BoqItem CloneWithOccurrences(BoqItem source, IEnumerable<SourceOccurrence> occurrences,
        IEnumerable<PersistedMepSourceProvenance>? provenance = null) => new()
    {
        Id = source.Id,
        ImportBatchId = source.ImportBatchId,
        ImportSessionId = source.ImportSessionId,
        ImportSemantics = source.ImportSemantics,
        BreakdownHierarchy = source.BreakdownHierarchy,
        ScopePackageKey = source.ScopePackageKey,
        ScopePackageLabel = source.ScopePackageLabel,
        LogicalPackageId = source.LogicalPackageId,
        LogicalPackageName = source.LogicalPackageName,
        IsUniquePackagePricingItem = source.IsUniquePackagePricingItem,
        CombinedPricingGroupId = source.CombinedPricingGroupId,
        SourceSheetOrder = source.SourceSheetOrder,
        ScopePackageConfidence = source.ScopePackageConfidence,
        ScopePackageEvidence = source.ScopePackageEvidence,
        ScopePackageIncludedInExport = source.ScopePackageIncludedInExport,
        ScopePackageCollapsed = source.ScopePackageCollapsed,
        EngineeringUnderstanding = source.EngineeringUnderstanding,
        UnderstandingReviewReason = source.UnderstandingReviewReason,
        Discipline = source.Discipline,
        FinalResolvedDiscipline = source.FinalResolvedDiscipline,
        WorkStage = source.WorkStage,
        SourceFile = source.SourceFile,
        SourceRelativePath = source.SourceRelativePath,
        SourceSheet = source.SourceSheet,
        SourceRow = source.SourceRow,
        ItemNumber = source.ItemNumber,
        Description = source.Description,
        NormalizedDescription = source.NormalizedDescription,
        Unit = source.Unit,
        Quantity = source.Quantity,
        OriginalUnitRate = source.OriginalUnitRate,
        OriginalAmount = source.OriginalAmount,
        Division = source.Division,
        Section = source.Section,
        Group = source.Group,
        GeneralDescription = source.GeneralDescription,
        Specification = source.Specification,
        Location = source.Location,
        BuildingType = source.BuildingType,
        IsManual = source.IsManual,
        DetectedPricingMethod = source.DetectedPricingMethod,
        PricingMethodConfidence = source.PricingMethodConfidence,
        PricingMethodEvidence = source.PricingMethodEvidence,
        KnowledgeItemId = source.KnowledgeItemId,
        KnowledgeScore = source.KnowledgeScore,
        KnowledgeConfidence = source.KnowledgeConfidence,
        KnowledgeStatus = source.KnowledgeStatus,
        KnowledgeReason = source.KnowledgeReason,
        KnowledgeAttributes = new Dictionary<string, string>(source.KnowledgeAttributes, StringComparer.OrdinalIgnoreCase),
        KnowledgeUpdatedAtUtc = source.KnowledgeUpdatedAtUtc,
        FamilyKey = source.FamilyKey,
        CanonicalKey = source.CanonicalKey,
        System = source.System,
        Family = source.Family,
        ItemType = source.ItemType,
        Application = source.Application,
        TechnicalQualifiers = source.TechnicalQualifiers,
        TechnicalFingerprint = source.TechnicalFingerprint,
        SizeOrCapacity = source.SizeOrCapacity,
        PressureOrRating = source.PressureOrRating,
        Material = source.Material,
        EmbeddedScopes = source.EmbeddedScopes.ToList(),
        RelatedEquipment = source.RelatedEquipment,
        Engineering = source.Engineering,
        EngineeringAnalysis = source.EngineeringAnalysis,
        ScopeAddOns = source.ScopeAddOns,
        CommercialTcConfiguration = source.CommercialTcConfiguration,
        EngineeringCompletenessReviews = source.EngineeringCompletenessReviews.ToList(),
        PricingContextOverrides = source.PricingContextOverrides.ToList(),
        PricingContextEvidence = source.PricingContextEvidence.ToList(),
        EngineeringOverrides = source.EngineeringOverrides.ToList(),
        EngineSuggestion = source.EngineSuggestion,
        EngineeringIdentityStamp = source.EngineeringIdentityStamp,
        ClassificationSubdiscipline = source.ClassificationSubdiscipline,
        ClassificationFamily = source.ClassificationFamily,
        ClassificationConfidence = source.ClassificationConfidence,
        ClassificationRuleScore = source.ClassificationRuleScore,
        ClassificationAiScore = source.ClassificationAiScore,
        ClassificationReason = source.ClassificationReason,
        ClassifierVersion = source.ClassifierVersion,
        SelectedForRfq = source.SelectedForRfq,
        Notes = source.Notes,
        Supplier = source.Supplier,
        PoNumber = source.PoNumber,
        SupplierManuallyApproved = source.SupplierManuallyApproved,
        ManualNumericInputs = new Dictionary<string, ManualNumericInput>(source.ManualNumericInputs),
        EnteredRate = source.EnteredRate,
        WorkingDescription = source.WorkingDescription,
        WorkingNotes = source.WorkingNotes,
        MaterialSupplyRate = source.MaterialSupplyRate,
        Accessories = source.Accessories,
        VatRate = source.VatRate,
        TransportationRate = source.TransportationRate,
        WastageRate = source.WastageRate,
        ToolsRate = source.ToolsRate,
        CivilWorks = source.CivilWorks,
        Excavation = source.Excavation,
        Backfilling = source.Backfilling,
        InstallationLabour = source.InstallationLabour,
        TestingRate = source.TestingRate,
        HseQaQcBimRate = source.HseQaQcBimRate,
        OverheadsRate = source.OverheadsRate,
        PricingSource = source.PricingSource,
        PricingConfidence = source.PricingConfidence,
        PriceSourceType = source.PriceSourceType,
        PriceSourceDocumentPath = source.PriceSourceDocumentPath,
        PriceSourcePage = source.PriceSourcePage,
        PriceSourceSheet = source.PriceSourceSheet,
        PriceSourceCell = source.PriceSourceCell,
        PriceSourceVendor = source.PriceSourceVendor,
        PriceSourceReference = source.PriceSourceReference,
        PlantAndEquipment = source.PlantAndEquipment,
        StorageHandlingRate = source.StorageHandlingRate,
        PlantEquipmentRate = source.PlantEquipmentRate,
        RiskContingencyRate = source.RiskContingencyRate,
        TargetProfitMarginRate = source.TargetProfitMarginRate,
        MepEngineVersion = source.MepEngineVersion,
        MepValidatedDiscipline = source.MepValidatedDiscipline,
        MepSystem = source.MepSystem,
        MepFamily = source.MepFamily,
        MepSubfamily = source.MepSubfamily,
        MepProductType = source.MepProductType,
        MepPrimaryObject = source.MepPrimaryObject,
        MepFamilyConfidence = source.MepFamilyConfidence,
        MepFamilyReason = source.MepFamilyReason,
        MepCanonicalIdentity = source.MepCanonicalIdentity,
        MepDisciplineReason = source.MepDisciplineReason,
        MepDisciplineConfidence = source.MepDisciplineConfidence,
        MepPrimaryObjectConfidence = source.MepPrimaryObjectConfidence,
        MepTechnicalAttributes = new Dictionary<string, string>(source.MepTechnicalAttributes, StringComparer.OrdinalIgnoreCase),
        MepIncludedAccessories = source.MepIncludedAccessories.ToList(),
        MepProvenance = (provenance ?? source.MepProvenance).ToList(),
        MepRfqValidated = source.MepRfqValidated,
        MepRfqBlockingReasons = source.MepRfqBlockingReasons.ToList(),
        SourceOccurrences = occurrences.ToList()
    };
}
