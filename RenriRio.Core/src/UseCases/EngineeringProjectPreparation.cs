/*
 * Brings a loaded ProjectState up to the current engineering pipeline version before it is used.
 * Prepare first revalidates the quantity-survey workspace when its relevance policy tag is stale.
 * It then pins manual Mechanical and Electrical placements with discipline overrides and picks a
 * path from the stored pipeline version: repair only, validation only, or full repair,
 * reconciliation, consolidation and ordering. Reconciliation re-imports sourced, non-manual items
 * and swaps in a proposed item only where source ownership is one-to-one and every replaced item
 * shares one commercial signature.
 */
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class EngineeringProjectPreparation
{
    /// <summary>
    /// A state stamped with exactly this string takes the repair-only path in Prepare; its '|'
    /// separated tags are also searched individually when checking for the reconcile tag.
    /// </summary>
    private static string PreviousVersion => "4.2.1-source-context-safe|1.0.2-canonical-family|2.0.0-engineering|item-discipline-firewall-1.6-confirmed-trade|5.2.13-confirmed-trade-pricing|safe-breakdown-reconcile-v1";
    /// <summary>
    /// The appended tag is the same literal written to and compared against the workspace
    /// RelevancePolicyVersion, so both checks move together.
    /// </summary>
    public static string Version => PreviousVersion + "|priced-subject-relevance-9|arabic-recognition-1";

    /// <summary>
    /// Returns the repair report from whichever path ran; an already-current state yields a
    /// zero-count report.
    /// </summary>
    public static DisciplineStateRepairReport Prepare(ProjectState state, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The property pattern fails on a null QuantitySurvey, so workspaces are only touched when
        // present and carrying a different policy tag.
        if (state.QuantitySurvey is { RelevancePolicyVersion: not "priced-subject-relevance-9|arabic-recognition-1" } workspace)
        {
            var source = workspace.SourceState(state);
            // Manual items without a discipline override get one recording their current
            // discipline before the repair runs.
            foreach (var item in source.MechanicalItems.Concat(source.ElectricalItems)
                .Where(i => i.IsManual && !EngineeringOverrideService.HasDisciplineOverride(i)))
                EngineeringOverrideService.Set(item, EngineeringOverrideField.Discipline, item.Discipline.ToString(), "Retain explicit QS manual placement during policy revalidation", "Saved engineer decision");
            // Ordered (Id, Discipline) snapshot; SequenceEqual is order-sensitive, so any move,
            // reorder, addition or removal by the repair counts as a change.
            var before = source.MechanicalItems.Concat(source.ElectricalItems).Select(i => (i.Id, i.Discipline)).ToArray();
            DisciplineStateRepairService.RepairObviousLegacyContamination(source, cancellationToken);
            // The repaired source lists are written back into the workspace, including the
            // unclassified items as review items.
            workspace.MechanicalSources = source.MechanicalItems;
            workspace.ElectricalSources = source.ElectricalItems;
            workspace.ReviewItems = source.UnclassifiedItems;
            workspace.MepRelevanceReview = source.MepRelevanceReview;
            // Cached packages are a projection of source ownership. If the policy change moves any item
            // across the source boundary, rebuild the packages before the first QS access can observe a
            // stale Mechanical package after its last source has become excluded/electrical.
            if (!before.SequenceEqual(source.MechanicalItems.Concat(source.ElectricalItems).Select(i => (i.Id, i.Discipline))))
                workspace.Packages = QuantitySurveyProjection.Create(source).ToList();
            // Stamped last, so if cancellation throws during the repair the tag stays stale and
            // the workspace is revalidated on the next call.
            workspace.RelevancePolicyVersion = "priced-subject-relevance-9|arabic-recognition-1";
        }
        // Same pinning as for the workspace, limited to manual items currently placed as
        // Mechanical or Electrical.
        foreach (var item in state.MechanicalItems.Concat(state.ElectricalItems)
            .Where(i => i.IsManual && i.Discipline is MepDiscipline.Mechanical or MepDiscipline.Electrical)
            .Where(i => !EngineeringOverrideService.HasDisciplineOverride(i)))
            EngineeringOverrideService.Set(item, EngineeringOverrideField.Discipline, item.Discipline.ToString(), "Retain the original explicit manual placement during policy revalidation", "Saved engineer decision");
        // Repair-only path: the state is one step behind and every item already has a current
        // canonical identity.
        if (state.EngineeringPipelineVersion == PreviousVersion
            && state.MechanicalItems.Concat(state.ElectricalItems).All(CanonicalMepItemEngine.HasCurrentIdentity))
        {
            var report = DisciplineStateRepairService.RepairObviousLegacyContamination(state, cancellationToken);
            state.EngineeringPipelineVersion = Version;
            return report;
        }
        // Already current: only validates, with no repair, consolidation or reordering.
        if (state.EngineeringPipelineVersion == Version
            && state.MechanicalItems.Concat(state.ElectricalItems).All(CanonicalMepItemEngine.HasCurrentIdentity))
        {
            DisciplineIntegrityGuard.ValidateProjectState(state);
            return new(0, 0, 0, "4.2.1-source-context-safe");
        }

        // Full path for any other version, including null, or when any item lacks a current
        // identity.
        var report2 = DisciplineStateRepairService.RepairObviousLegacyContamination(state, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // A null version becomes empty, which has no tags, so reconciliation runs; the tag is
        // matched ordinally as a whole segment.
        if (!(state.EngineeringPipelineVersion ?? string.Empty).Split('|').Contains("safe-breakdown-reconcile-v1", StringComparer.Ordinal))
            ReconcileSafeUnpricedBreakdownRows(state, cancellationToken);
        DisciplineIntegrityGuard.ValidateProjectState(state, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Each discipline list is consolidated in place and then replaced by the sequencing
        // engine's ordered copy.
        CanonicalItemConsolidator.PrepareExistingItems(state.MechanicalItems, cancellationToken);
        state.MechanicalItems = EngineeringSequencingEngine.Order(state.MechanicalItems);
        cancellationToken.ThrowIfCancellationRequested();
        CanonicalItemConsolidator.PrepareExistingItems(state.ElectricalItems, cancellationToken);
        state.ElectricalItems = EngineeringSequencingEngine.Order(state.ElectricalItems);
        state.EngineeringPipelineVersion = Version;
        return report2;
    }

    private static void ReconcileSafeUnpricedBreakdownRows(ProjectState state, CancellationToken cancellationToken)
    {
        var all = state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        // Candidates are non-manual items with at least one occurrence, each naming a source file
        // or relative path.
        var candidates = all.Where(item => !item.IsManual
            && item.SourceOccurrences.Count > 0
            && item.SourceOccurrences.All(source => !string.IsNullOrWhiteSpace(source.SourceFile) || !string.IsNullOrWhiteSpace(source.SourceRelativePath)))
            .ToArray();
        if (candidates.Length == 0)
            return;
        // Falls back from the original project root to the root folder, the first item's file
        // directory, then the current directory.
        var sourceRoot = First(state.OriginalProjectRoot, state.RootFolder,
            all.Select(i => i.SourceFile).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) is { } file ? Path.GetDirectoryName(file) : null,
            Environment.CurrentDirectory);
        var bridge = new MepProductionImportBridge(null);
        var runId = Guid.NewGuid();
        var combined = new List<BoqItem>();
        // Each package key group is integrated separately, all under one run id, and the validated
        // items are pooled.
        foreach (var package in candidates.GroupBy(item => BreakdownPackagePresentation.Resolve(item).Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            combined.AddRange(bridge.Integrate(package, sourceRoot, runId, false).ValidatedItems);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Maps each non-empty source key to the distinct existing candidates citing it; keys
        // compare case-insensitively.
        var ownersBySource = candidates.SelectMany(item => item.SourceOccurrences.Select(source => (key: SourceKey(source), item)))
            .Where(value => value.key.Length > 0)
            .GroupBy(value => value.key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(value => value.item).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
        // Counts how many times each key is cited across all proposed items.
        var proposedUses = combined.SelectMany(item => item.SourceOccurrences)
            .GroupBy(SourceKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);
        var safe = new List<BoqItem>();
        var replaced = new HashSet<BoqItem>();
        foreach (var proposed in combined)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var owners = proposed.SourceOccurrences.SelectMany(source => ownersBySource.GetValueOrDefault(SourceKey(source)) ?? []).Distinct().ToArray();
            var targetSources = proposed.SourceOccurrences.Select(SourceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Accepted only if each cited key is used once by proposals and owned by one
            // candidate, and each owner cites nothing outside this proposal: proposal {A,B} with
            // owner X citing {A,B} passes, while X also citing C fails.
            var wholePackageOnly = targetSources.Count > 0
                && targetSources.All(key => proposedUses[key] == 1 && ownersBySource.GetValueOrDefault(key)?.Length == 1)
                && owners.All(owner => owner.SourceOccurrences.All(source => targetSources.Contains(SourceKey(source))));
            // Skips proposals with no existing owner, so nothing is swapped without an item to
            // replace.
            if (!wholePackageOnly || owners.Length == 0)
                continue;
            // One protected owner is enough to keep all owners unchanged.
            if (owners.Any(HasProtectedCommercialOwnership))
                continue;
            // Owners with, for example, two different supply rates give a count of 2 and are
            // skipped.
            var signature = owners.Select(CommercialSignature).Distinct(StringComparer.Ordinal).Count();
            if (signature != 1)
                continue;
            safe.Add(proposed);
            replaced.UnionWith(owners);
        }
        if (replaced.Count == 0)
            return;

        // Survivors plus accepted proposals are split again by Discipline; an item with any other
        // discipline ends up in neither list.
        var result = all.Where(item => !replaced.Contains(item)).Concat(safe).ToArray();
        var validated = new ProjectState
        {
            MechanicalItems = result.Where(item => item.Discipline == MepDiscipline.Mechanical).ToList(),
            ElectricalItems = result.Where(item => item.Discipline == MepDiscipline.Electrical).ToList()
        };
        // Validation runs on a temporary state, and the real lists are reassigned only after it
        // returns.
        DisciplineIntegrityGuard.ValidateProjectState(validated, cancellationToken);
        state.MechanicalItems = validated.MechanicalItems;
        state.ElectricalItems = validated.ElectricalItems;
    }

    private static bool HasProtectedCommercialOwnership(BoqItem item)
    {
        // Protected when quantity differs from the counted occurrences: Quantity 10 with counted
        // occurrences 4 and 4 gives 8, so the item is kept.
        var counted = item.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
        return item.IsManual || item.CombinedPricingGroupId is not null || item.SourceOccurrences.Count == 0
            || item.Quantity != counted || item.SelectedForRfq || item.EngineeringOverrides.Count > 0
            || item.ScopeAddOns?.Items.Any(scope => scope.IsManual || scope.Decision?.Locked == true) == true
            || item.PricingContextOverrides.Count > 0;
    }

    /// <summary>
    /// Joins pricing, supplier, note and price-source fields with '|'; equal strings mean equal
    /// commercial data.
    /// </summary>
    private static string CommercialSignature(BoqItem item) =>
        string.Join('|',
            item.MaterialSupplyRate, item.Accessories, item.VatRate, item.TransportationRate, item.WastageRate,
            item.ToolsRate, item.CivilWorks, item.Excavation, item.Backfilling, item.InstallationLabour,
            item.PlantAndEquipment, item.TestingRate, item.HseQaQcBimRate, item.OverheadsRate, item.StorageHandlingRate,
            item.PlantEquipmentRate, item.RiskContingencyRate, item.TargetProfitMarginRate, item.Supplier, item.PoNumber,
            item.Notes, item.WorkingDescription, item.WorkingNotes, item.PricingSource, item.PriceSourceType,
            item.PriceSourceDocumentPath, item.PriceSourcePage, item.PriceSourceSheet, item.PriceSourceCell,
            item.PriceSourceVendor, item.PriceSourceReference);

    /// <summary>
    /// Uses SourceIdentity when non-empty, otherwise full path, sheet and row; with no file the key
    /// is empty. GetFullPath resolves relative paths against the current directory.
    /// </summary>
    private static string SourceKey(SourceOccurrence source) => source.SourceIdentity.Length > 0 ? source.SourceIdentity
        : string.IsNullOrWhiteSpace(source.SourceFile) ? string.Empty : $"{Path.GetFullPath(source.SourceFile)}|{source.SourceSheet}|{source.SourceRow}";
    /// <summary>
    /// Returns the first non-blank value; LINQ First throws InvalidOperationException if every
    /// value is blank.
    /// </summary>
    private static string First(params string?[] values) => values.First(value => !string.IsNullOrWhiteSpace(value))!;
}
