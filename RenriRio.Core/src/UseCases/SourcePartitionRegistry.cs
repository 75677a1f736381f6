/*
 * Groups the source occurrences of mechanical and electrical BOQ items into source partitions and
 * uses each partition's hidden flag to decide what reaches an export. Reconcile rebuilds
 * ProjectState.SourcePartitions from the occurrences, rewrites each occurrence's
 * SourcePartitionId, and carries the hidden flag and interpretation fields over from matching
 * earlier partitions. SetHidden and the Apply methods reconcile first and then act on the fresh
 * partition list. The Apply methods filter a snapshot's items through Eligible, which drops items
 * whose sources are all hidden and narrows partly hidden ones using ExportQuantity.
 * EnsureRfqExportEligible only checks a saved RFQ against the hidden set and changes nothing.
 */
using RenriRio.Core.Domain;
using System.IO;
using System.Globalization;

namespace RenriRio.Core.UseCases;

public static class SourcePartitionRegistry
{
    /// <summary>
    /// Reads partitions as last reconciled, so hidden ids can lag behind occurrences that changed
    /// since the last Reconcile.
    /// </summary>
    public static IReadOnlySet<string> HiddenIds(ProjectState state) => state.SourcePartitions.Where(partition => partition.IsHidden).Select(partition => partition.Id).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// An occurrence with a blank partition id falls back to its unsubdivided base identity, so it
    /// can still match a hidden id.
    /// </summary>
    public static bool ExportEligible(SourceOccurrence source, IReadOnlySet<string> hiddenIds) => !hiddenIds.Contains(string.IsNullOrWhiteSpace(source.SourcePartitionId) ? SourcePartition.Identity(source) : source.SourcePartitionId);
    public static decimal ExportQuantity(BoqItem item, IReadOnlySet<string> hiddenIds)
    {
        // Items with no source occurrences keep their quantity unchanged.
        if (item.SourceOccurrences.Count == 0) return item.Quantity;
        var eligible = item.SourceOccurrences.Where(source => ExportEligible(source, hiddenIds)).ToArray();
        if (eligible.Length == 0) return 0;
        // When every occurrence is eligible, the item's quantity is returned as is, even if it
        // differs from the source total.
        if (eligible.Length == item.SourceOccurrences.Count) return item.Quantity;
        var countedSourceTotal = item.SourceOccurrences.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
        // A partial split only works if the quantity still equals the sum of counted occurrences.
        // Example: counted sources 4 and 6 with quantity 10 and the 6 hidden gives 4, but quantity
        // 12 throws.
        if (item.Quantity != countedSourceTotal) throw new InvalidOperationException("A manually edited quantity spans hidden and active source partitions. Review its source allocation before export.");
        return eligible.Where(source => source.MepQuantityCounted).Sum(source => source.Quantity);
    }

    public static void EnsureRfqExportEligible(ProjectState state, RfqRecord rfq)
    {
        var hidden = HiddenIds(state);
        // With nothing hidden, every RFQ passes without a lookup.
        if (hidden.Count == 0) return;
        // ToDictionary throws if an item id appears twice across the two lists.
        var itemsById = state.MechanicalItems.Concat(state.ElectricalItems).ToDictionary(item => item.Id);
        foreach (var rfqItem in rfq.Items)
            foreach (var itemId in rfqItem.BoqItemIds)
            {
                if (!itemsById.TryGetValue(itemId, out var item))
                    throw new InvalidOperationException("This saved RFQ references an inactive or missing BOQ item. Create a revision from the active source scope before export.");
                // Items without occurrences cannot contain a hidden source.
                if (item.SourceOccurrences.Count == 0) continue;
                var lines = rfqItem.QuantityBreakdown.Where(line => line.BoqItemId == itemId).ToArray();
                // An item with no breakdown lines passes only if none of its occurrences is
                // hidden.
                if (lines.Length == 0 && item.SourceOccurrences.Any(source => !ExportEligible(source, hidden)))
                    throw new InvalidOperationException("This saved RFQ has no source breakdown for a hidden partition. Create a revision before export.");
                foreach (var line in lines)
                {
                    // A breakdown line is matched by file and sheet ignoring case and by exact
                    // row. A line that matches no current occurrence is treated as hidden.
                    var occurrence = item.SourceOccurrences.FirstOrDefault(occurrence => occurrence.SourceFile.Equals(line.SourceFile, StringComparison.OrdinalIgnoreCase)
                        && occurrence.SourceSheet.Equals(line.SourceSheet, StringComparison.OrdinalIgnoreCase)
                        && occurrence.SourceRow == line.SourceRow);
                    if (occurrence is null || !ExportEligible(occurrence, hidden))
                        throw new InvalidOperationException("This saved RFQ includes a hidden source partition. Create a revision from the active source scope before export.");
                }
            }
    }

    public static void Reconcile(ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Keyed by id so the hidden flag and interpretation text can be carried across;
        // ToDictionary throws if two existing partitions share an id.
        var previous = state.SourcePartitions.ToDictionary(partition => partition.Id, StringComparer.Ordinal);
        // For each base identity, this collects the sorted distinct positive section start rows.
        // Example: starts 40, 12, 12 give [12, 40].
        var boundaries = state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(item => item.SourceOccurrences)
            .GroupBy(source => SourcePartition.Identity(source))
            .ToDictionary(group => group.Key, group => group.Select(source => source.SourceSectionStartRow).Where(row => row > 0).Distinct().OrderBy(row => row).ToArray(), StringComparer.Ordinal);
        var priorByNewId = new Dictionary<string, SourcePartition>(StringComparer.Ordinal);
        var groups = new Dictionary<string, List<SourceOccurrence>>(StringComparer.Ordinal);
        foreach (var item in state.MechanicalItems.Concat(state.ElectricalItems))
            for (var index = 0; index < item.SourceOccurrences.Count; index++)
            {
                var source = item.SourceOccurrences[index];
                var originalBase = SourcePartition.Identity(source);
                var boundary = boundaries[originalBase];
                // A base identity with two or more section starts is split. An occurrence gets the
                // 1-based position of its start, so 40 in [12, 40] gives 2. One start, or a start
                // of 0, gives 0, which means no subdivision.
                var subdivision = boundary.Length > 1 && source.SourceSectionStartRow > 0 ? Array.IndexOf(boundary, source.SourceSectionStartRow) + 1 : 0;
                var newId = SourcePartition.Identity(source, subdivision);
                // When an occurrence moves to a new id, the partition it belonged to becomes that
                // id's fallback prior. TryAdd keeps the first such prior.
                if (source.SourcePartitionId != newId && previous.TryGetValue(source.SourcePartitionId, out var prior)) priorByNewId.TryAdd(newId, prior);
                // The occurrence is replaced in the item's list with a copy that carries the new
                // id.
                if (source.SourcePartitionId != newId) item.SourceOccurrences[index] = source = source with { SourcePartitionId = newId };
                if (!groups.TryGetValue(newId, out var bucket)) groups[newId] = bucket = new();
                bucket.Add(source);
            }
        // The prior is looked up by exact id first and then through the subdivision mapping. A
        // group with neither starts as a new, visible partition.
        var next = groups.Select(group => new
        {
            group,
            source = group.Value[0],
            prior = previous.TryGetValue(group.Key, out var exact) ? exact : priorByNewId.TryGetValue(group.Key, out var subdivided) ? subdivided : null
        })
        .OrderBy(value => value.source.SourceRelativePath, StringComparer.OrdinalIgnoreCase)
        .ThenBy(value => value.source.SourceSheet, StringComparer.OrdinalIgnoreCase)
        .ThenBy(value => value.source.SourceSection, StringComparer.OrdinalIgnoreCase)
        .Select(value =>
        {
            // The title uses the section, else the sheet, else the file name from the relative
            // path or the source file. These come from the group's first occurrence.
            var title = !string.IsNullOrWhiteSpace(value.source.SourceSection) ? value.source.SourceSection
                : !string.IsNullOrWhiteSpace(value.source.SourceSheet) ? value.source.SourceSheet
                : Path.GetFileName(value.source.SourceRelativePath.Length > 0 ? value.source.SourceRelativePath : value.source.SourceFile);
            // Interpretation fields and IsHidden come only from the prior. Boundary rows are 0
            // when no occurrence has a positive value. OccurrenceCount counts distinct file, sheet
            // and row triples.
            return new SourcePartition
            {
                Id = value.group.Key,
                RelativePath = value.source.SourceRelativePath,
                SourceFile = value.source.SourceFile,
                Worksheet = value.source.SourceSheet,
                Section = value.source.SourceSection,
                Title = title,
                HeadingHierarchy = value.group.Value.SelectMany(source => source.OriginalHierarchy ?? []).Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal).Take(12).ToList(),
                MergedCellContext = value.group.Value.Select(source => source.OriginalMergedCellContext).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? "",
                InheritedDescriptionContext = value.group.Value.Select(source => source.InheritedDescriptionContext).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? "",
                Interpretation = value.prior?.Interpretation ?? "",
                Evidence = value.prior?.Evidence ?? "",
                SemanticTitle = value.prior?.SemanticTitle ?? "",
                SemanticFingerprint = value.prior?.SemanticFingerprint ?? "",
                FirstRow = value.group.Value.Min(source => source.SourceRow),
                LastRow = value.group.Value.Max(source => source.SourceRow),
                BoundaryStartRow = value.group.Value.Where(source => source.SourceSectionStartRow > 0).Select(source => source.SourceSectionStartRow).DefaultIfEmpty().Min(),
                BoundaryEndRow = value.group.Value.Where(source => source.SourceSectionEndRow > 0).Select(source => source.SourceSectionEndRow).DefaultIfEmpty().Max(),
                OccurrenceCount = value.group.Value.Select(source => (source.SourceFile, source.SourceSheet, source.SourceRow)).Distinct().Count(),
                IsHidden = value.prior?.IsHidden == true
            };
        }).ToList();
        // Titles shared by several partitions, ignoring case, are prefixed with the path or file
        // name and suffixed with the first row, such as "Pumps" becoming "… · Pumps · row 15".
        foreach (var identical in next.GroupBy(partition => partition.Title, StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
            foreach (var partition in identical)
                partition.Title = (partition.RelativePath.Length > 0 ? partition.RelativePath : Path.GetFileName(partition.SourceFile)) + " · " + partition.Title + " · row " + partition.FirstRow.ToString(CultureInfo.InvariantCulture);
        // The list is replaced wholesale, so a partition with no remaining occurrences disappears
        // together with its hidden flag.
        state.SourcePartitions = next;
    }

    public static void SetHidden(ProjectState state, string partitionId, bool hidden)
    {
        // Reconciling first makes partitionId refer to the current ids; an unknown id throws
        // KeyNotFoundException.
        Reconcile(state);
        (state.SourcePartitions.SingleOrDefault(partition => partition.Id == partitionId) ?? throw new KeyNotFoundException("Source partition was not found.")).IsHidden = hidden;
    }

    public static void ApplyExportEligibility(ProjectState snapshot)
    {
        Reconcile(snapshot);
        // Reconcile runs first, so the hidden set matches the ids just written onto the
        // occurrences.
        var hidden = HiddenIds(snapshot).ToHashSet(StringComparer.Ordinal);
        if (hidden.Count > 0)
        {
            snapshot.MechanicalItems = Eligible(snapshot.MechanicalItems, hidden);
            snapshot.ElectricalItems = Eligible(snapshot.ElectricalItems, hidden);
        }
        // Folder visibility is applied even when no partition is hidden.
        SourceFolderVisibility.ApplyToExportSnapshot(snapshot);
    }

    public static void ApplyGroupEligibility(ProjectState snapshot, IReadOnlySet<string> groupPartitionIds)
    {
        Reconcile(snapshot);
        ApplyReconciledGroupEligibility(snapshot, groupPartitionIds);
    }

    /// <summary>
    /// Expects a snapshot that is already reconciled. A partition is excluded if it is hidden or
    /// not in the group.
    /// </summary>
    public static void ApplyReconciledGroupEligibility(ProjectState snapshot, IReadOnlySet<string> groupPartitionIds)
    {
        var ineligible = snapshot.SourcePartitions.Where(partition => partition.IsHidden || !groupPartitionIds.Contains(partition.Id)).Select(partition => partition.Id).ToHashSet(StringComparer.Ordinal);
        // This check runs before any filtering, so an item without occurrences rejects the whole
        // snapshot.
        if (snapshot.MechanicalItems.Concat(snapshot.ElectricalItems).Any(item => item.SourceOccurrences.Count == 0))
            throw new InvalidOperationException("An unassigned manual pricing item requires an explicit source group before multi-scope export.");
        snapshot.MechanicalItems = Eligible(snapshot.MechanicalItems, ineligible);
        snapshot.ElectricalItems = Eligible(snapshot.ElectricalItems, ineligible);
        SourceFolderVisibility.ApplyToExportSnapshot(snapshot);
        foreach (var item in snapshot.MechanicalItems.Concat(snapshot.ElectricalItems))
        {
            var packages = item.SourceOccurrences.Select(source => (Id: source.SourceLogicalPackageId, Name: source.SourceLogicalPackageName)).Distinct().ToArray();
            // An item whose remaining occurrences share exactly one package with a non-empty id
            // takes that package's id and name.
            if (packages.Length == 1 && packages[0].Id.Length > 0) { item.LogicalPackageId = packages[0].Id; item.LogicalPackageName = packages[0].Name; }
        }
        // Only the group's partitions remain, and BreakdownTree is cleared for the narrowed
        // snapshot.
        snapshot.SourcePartitions = snapshot.SourcePartitions.Where(partition => groupPartitionIds.Contains(partition.Id)).ToList();
        snapshot.BreakdownTree = null;
    }

    /// <summary>
    /// Builds a new list but changes the kept items in place. Items with no occurrences are kept,
    /// and items with no eligible occurrences are dropped.
    /// </summary>
    private static List<BoqItem> Eligible(List<BoqItem> items, HashSet<string> hidden)
    {
        var result = new List<BoqItem>(items.Count);
        foreach (var item in items)
        {
            if (item.SourceOccurrences.Count == 0) { result.Add(item); continue; }
            var eligible = item.SourceOccurrences.Where(source => ExportEligible(source, hidden)).ToList();
            if (eligible.Count == 0) continue;
            if (eligible.Count < item.SourceOccurrences.Count)
            {
                // The quantity must be computed before SourceOccurrences is narrowed, because
                // ExportQuantity compares eligible occurrences against the full list. It can throw
                // for an edited quantity.
                var total = ExportQuantity(item, hidden);
                item.SourceOccurrences = eligible;
                item.Quantity = total;
            }
            result.Add(item);
        }
        return result;
    }
}
