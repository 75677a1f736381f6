/*
 * Builds an editable, unsaved view of which source occurrences of one folder's items reach the
 * output. The constructor flattens each member item's source occurrences into contributions, each
 * carrying an address and a classification. It then groups those contributions into folder,
 * workbook and sheet nodes with counts and aggregated classifications. The Excluded ids and the
 * Filters are the only mutable state: Selection, ParentDisabled, Preview and Summary read them,
 * and Commit writes them back to the project state.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// One in-memory, unsaved configuration session for one folder's output visibility.
/// It owns the folder, workbook and sheet selections and the classification filters,
/// and is committed by the caller.
/// </summary>
public sealed class SourceVisibilitySession
{
    /// <summary>
    /// One entry per item and source occurrence pair. Items with no occurrences contribute nothing
    /// here.
    /// </summary>
    private readonly Contribution[] contributions;
    /// <summary>
    /// Items without occurrences have no key, which is why Preview falls back to an empty array.
    /// </summary>
    private readonly Dictionary<Guid, Contribution[]> byItem;
    /// <summary>
    /// Contributions keyed by node id, for nodes of all three levels in one dictionary.
    /// </summary>
    private readonly Dictionary<string, Contribution[]> byNode;
    private readonly Dictionary<Guid, BoqItem> items;
    private readonly HashSet<string> hidden;

    public string FolderId { get; }
    /// <summary>
    /// A fresh set built from the saved list, so toggles made here leave the project state
    /// untouched until Commit.
    /// </summary>
    public HashSet<string> Excluded { get; }
    public BreakdownSourceFilters Filters { get; set; }
    public IReadOnlyList<SourceVisibilityNode> Nodes { get; }
    public IReadOnlyList<string> Systems { get; }
    public int UnresolvedSources { get; }

    public SourceVisibilitySession(ProjectState state, string folderId)
    {
        FolderId = folderId;
        // A folder with no saved exclusions starts with every node enabled.
        Excluded = state.BreakdownSourceExclusions.GetValueOrDefault(
            folderId, new List<string>()).ToHashSet(StringComparer.Ordinal);
        Filters = state.BreakdownSourceFilters.GetValueOrDefault(folderId)
            ?? new BreakdownSourceFilters();
        // Hidden ids feed the export eligibility and export quantity checks in Preview.
        hidden = SourcePartitionRegistry.HiddenIds(state)
            .ToHashSet(StringComparer.Ordinal);
        items = SourceFolderVisibility.Members(state, folderId)
            .ToDictionary(i => i.Id);
        contributions = items.Values.SelectMany(i => i.SourceOccurrences.Select(s =>
            new Contribution(i, s, SourceFolderVisibility.Address(state, s),
                SourceFolderVisibility.Classification(i, s)))).ToArray();
        byItem = contributions.GroupBy(c => c.Item.Id)
            .ToDictionary(g => g.Key, g => g.ToArray());
        byNode = new Dictionary<string, Contribution[]>(StringComparer.Ordinal);
        var nodes = new List<SourceVisibilityNode>();
        // Levels are visited in enum order. A contribution whose address has no id for a level is
        // left out of that level's nodes.
        foreach (var level in Enum.GetValues<SourceVisibilityLevel>())
            foreach (var group in contributions
                .Where(c => Id(c.Address, level) is not null)
                .GroupBy(c => Id(c.Address, level)!))
            {
                var members = group.ToArray();
                // The parent id, display name, path and workbook name are taken from the first
                // member of the group.
                var a = members[0].Address;
                byNode[group.Key] = members;
                var folder = SourceFolderVisibility.Locate(state, members[0].Source);
                // The parent id is the workbook id for a sheet, the folder id for a workbook and
                // null for a folder. The counts are distinct workbooks, sheets and items among the
                // members.
                nodes.Add(new SourceVisibilityNode(
                    group.Key,
                    level is SourceVisibilityLevel.Sheet ? a.WorkbookId
                        : level is SourceVisibilityLevel.Workbook ? a.FolderId : null,
                    level,
                    level is SourceVisibilityLevel.Folder ? folder!.Name
                        : level is SourceVisibilityLevel.Workbook ? a.Workbook! : a.Sheet!,
                    level is SourceVisibilityLevel.Folder ? folder?.RelativePath ?? "" : a.Path,
                    a.Workbook,
                    members.Select(c => c.Address.WorkbookId).OfType<string>().Distinct().Count(),
                    members.Select(c => c.Address.SheetId).OfType<string>().Distinct().Count(),
                    members.Select(c => c.Item.Id).Distinct().Count(),
                    new SourceVisibilityClassification(
                        Aggregate(members.Select(c => c.Classification.Discipline), MepDiscipline.Mixed),
                        Aggregate(members.Select(c => c.Classification.Stage), WorkStage.Mixed),
                        Aggregate(members.Select(c => c.Classification.System), "Mixed"),
                        Aggregate(members.Select(c => c.Classification.Scope), "MIXED"))));
            }
        // Sorted by location, then by name, both ignoring case.
        Nodes = nodes.OrderBy(n => n.Location, StringComparer.OrdinalIgnoreCase)
            .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        Systems = contributions.Select(c => c.Classification.System).Distinct(
            StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Counts contributions missing a workbook or sheet id, plus items with no occurrences at
        // all. For example, one half-resolved occurrence and one item without sources give 2.
        UnresolvedSources = contributions.Count(c =>
            c.Address.WorkbookId is null || c.Address.SheetId is null)
            + items.Values.Count(i => i.SourceOccurrences.Count == 0);
    }

    /// <summary>
    /// Take(2) stops after a second distinct value. [A, A] gives A, [A, B] gives the mixed value,
    /// and an empty sequence also gives the mixed value.
    /// </summary>
    private static T Aggregate<T>(IEnumerable<T> values, T mixed)
    {
        var distinct = values.Distinct().Take(2).ToArray();
        return distinct is [var one] ? one : mixed;
    }
    private static string? Id(SourceVisibilityAddress a, SourceVisibilityLevel level) =>
        level switch { SourceVisibilityLevel.Folder => a.FolderId,
            SourceVisibilityLevel.Workbook => a.WorkbookId, _ => a.SheetId };

    public bool IsEnabled(string id) =>
        !Excluded.Contains(id);
    public void SetEnabled(string id, bool enabled)
    {
        if (enabled) Excluded.Remove(id); else Excluded.Add(id);
    }
    /// <summary>
    /// Returns false when the node itself is excluded. Otherwise it returns true when every member
    /// address is enabled, false when none is, and null when only some are; for example, 1 of 3
    /// enabled gives null.
    /// </summary>
    public bool? Selection(SourceVisibilityNode node)
    {
        if (Excluded.Contains(node.Id)) return false;
        var members = byNode[node.Id];
        var enabled = members.Count(c =>
            SourceFolderVisibility.Enabled(c.Address, Excluded));
        return enabled == members.Length ? true : enabled == 0 ? false : null;
    }
    /// <summary>
    /// True when any member lies under an excluded folder (for workbook and sheet nodes) or under
    /// an excluded workbook (for sheet nodes only).
    /// </summary>
    public bool ParentDisabled(SourceVisibilityNode node) => byNode[node.Id].Any(c =>
        (node.Level is not SourceVisibilityLevel.Folder
            && c.Address.FolderId is { } f && Excluded.Contains(f))
        || (node.Level is SourceVisibilityLevel.Sheet
            && c.Address.WorkbookId is { } w && Excluded.Contains(w)));

    /// <summary>
    /// Preview uses the same export eligibility and export quantity as the export
    /// pipeline. When the export quantity cannot be computed, or the assigned MEP
    /// quantities do not account for it, the row is shown whole with an untracked
    /// quantity.
    /// </summary>
    public SourceFolderEffect Preview(BoqItem item)
    {
        var members = byItem.GetValueOrDefault(item.Id, Array.Empty<Contribution>())
            .Where(c => SourcePartitionRegistry.ExportEligible(c.Source, hidden)).ToArray();
        decimal quantity;
        // When the export quantity throws, the item's own quantity is shown with all its
        // occurrences.
        try { quantity = SourcePartitionRegistry.ExportQuantity(item, hidden); }
        catch (InvalidOperationException)
        { return new SourceFolderEffect(item.Quantity, true, true, item.SourceOccurrences); }
        // An item that has sources, none of them export-eligible, is hidden with zero quantity.
        if (item.SourceOccurrences.Count > 0 && members.Length == 0)
            return new SourceFolderEffect(0m, false, false, Array.Empty<SourceOccurrence>());
        // The split is trusted only if the MEP-counted sources are all resolved and sum exactly to
        // the export quantity. For example, export 10 against 4 + 5 shows the row whole.
        var assigned = members.Where(c => c.Source.MepQuantityCounted).ToArray();
        if (assigned.Length == 0
            || assigned.Any(c => c.Source.QuantityUnresolved)
            || assigned.Sum(c => c.Source.Quantity) != quantity)
            return new SourceFolderEffect(
                quantity, true, true,
                members.Select(c => c.Source).ToArray());
        // Exclusion and filters apply only after the quantity check has passed.
        var visible = members.Where(c =>
            SourceFolderVisibility.Enabled(c.Address, Excluded)
            && SourceFolderVisibility.Matches(c.Classification, Filters)).ToArray();
        // For example, counted sources of 4 and 6 on two sheets, with the second sheet excluded,
        // give 4. The row stays visible only while some counted source remains.
        return new SourceFolderEffect(
            visible.Where(c => c.Source.MepQuantityCounted)
                .Sum(c => c.Source.Quantity),
            visible.Any(c => c.Source.MepQuantityCounted),
            assigned.Any(c => c.Address.WorkbookId is null || c.Address.SheetId is null),
            visible.Select(c => c.Source).ToArray());
    }

    public SourceVisibilitySummary Summary()
    {
        // Every item is previewed once. A level's node counts as selected when its selection is
        // true or partial.
        var preview = items.Values.Select(i => (Item: i, Effect: Preview(i))).ToArray();
        int Selected(SourceVisibilityLevel level) => Nodes.Count(n =>
            n.Level == level && Selection(n) is not false);
        return new SourceVisibilitySummary(
            preview.Count(e => e.Effect.IsVisible),
            preview.Count(e => !e.Effect.IsVisible),
            preview.Count(e => e.Effect.IsVisible && e.Effect.Quantity != e.Item.Quantity),
            preview.Count(e => e.Effect.HasUntrackedQuantity),
            Selected(SourceVisibilityLevel.Folder),
            Selected(SourceVisibilityLevel.Workbook),
            Selected(SourceVisibilityLevel.Sheet));
    }

    /// <summary>
    /// Hands the exclusions and filters to ApplySelection, the only step that changes the project
    /// state.
    /// </summary>
    public void Commit(ProjectState state) =>
        SourceFolderVisibility.ApplySelection(state, FolderId, Excluded, Filters);

    /// <summary>
    /// Pairs an item with one of its source occurrences, that occurrence's resolved address and its
    /// classification.
    /// </summary>
    private sealed record Contribution(
        BoqItem Item, SourceOccurrence Source, SourceVisibilityAddress Address,
        SourceVisibilityClassification Classification);
}
