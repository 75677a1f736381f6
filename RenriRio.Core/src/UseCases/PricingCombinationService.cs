/*
 * Combines compatible BOQ rows from a project's mechanical and electrical lists into priced
 * groups, and keeps snapshots so each group can be undone or redone. Bulk combining has two steps.
 * PrepareHierarchy plans groups by trade, description, unit and technical context and records list
 * positions. ApplyBulk builds new lists and swaps them in only after every check passes. The
 * directed path flattens already combined inputs, replaces the selected rows with one result row,
 * and stores presentation data from before and after. The plain Combine path leaves the member
 * rows in place and stamps a shared group id and rate on each, while Uncombine and Reapply choose
 * their path by whether a group has bulk positions, input snapshots or neither.
 */
using System.Text.Json;
using RenriRio.Core.Domain;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace RenriRio.Core.UseCases;

/// <summary>Creates tender-level priced packages without deleting source BOQ lines.</summary>
public static class PricingCombinationService
{
    /// <summary>Plans complete trade hierarchies in a worker; the caller commits atomically on the state thread.</summary>
    public static IReadOnlyList<PricingCombination> PrepareHierarchy(RenriRio.Core.Domain.ProjectState project, IReadOnlyList<RenriRio.Core.Domain.BoqItem> selected, CancellationToken token)
    {
        // Each id is removed when its row is met in either list. Ids still left after both passes
        // therefore trigger the selection error at the end.
        var selectedIds = selected.Select(item => item.Id).ToHashSet();
        var plans = new List<PricingCombination>();
        // This set is shared across both disciplines and all planned groups, so a (file, sheet,
        // row) triple may be claimed by only one member of the whole plan.
        var occupiedSourceKeys = new HashSet<(string, string, int)>();

        // Positions are indexes within the list being scanned, and they become the group's
        // BulkPositions.
        foreach (var active in new[] { project.MechanicalItems, project.ElectricalItems })
        {
            var grouped = new Dictionary<(RenriRio.Core.Domain.MepDiscipline Trade, string Description, string Unit), List<(RenriRio.Core.Domain.BoqItem Item, int Position)>>();
            for (var position = 0; position < active.Count; position++)
            {
                token.ThrowIfCancellationRequested();
                var item = active[position];
                // Remove runs first, so every selected row is consumed even when a later test
                // rejects it. A row is skipped when it is already grouped, trade-only, negative or
                // unresolved in quantity, has no sources, carries formula text or manual numeric
                // inputs, or has a non-manual source without a positive row or any file path.
                if (!selectedIds.Remove(item.Id) || item.CombinedPricingGroupId is not null || item.IsTradeOnlyItem || item.HasUnresolvedSourceQuantity || item.Quantity < 0 || item.SourceOccurrences.Count == 0 || item.SourceOccurrences.Any(source => source.QuantityUnresolved || source.OriginalQuantityFormula.Length > 0 || source.OriginalRateFormula.Length > 0 || (source.ManualAdditionId is null && (source.SourceRow <= 0 || string.IsNullOrWhiteSpace(source.SourceFile + source.SourceRelativePath)))) || item.ManualNumericInputs.Count > 0)
                    continue;
                var unit = PricingCombinationCompatibility.Unit(item);
                var description = PricingCombinationCompatibility.Description(item);
                if (unit.Length == 0 || description.Length == 0)
                    continue;
                // This is the first-level key: only rows that share trade, comparable description
                // and unit can meet in one bucket.
                var key = (item.Discipline, description, unit);
                if (!grouped.TryGetValue(key, out var bucket))
                    grouped[key] = bucket = [];
                bucket.Add((item, position));
            }

            foreach (var bucket in grouped.Values.Where(items => items.Count > 1))
            {
                token.ThrowIfCancellationRequested();
                // Rows are split further by engineering key, pricing key and full technical
                // context. GroupBy keeps the scan order, so members stay in ascending position and
                // the first member is the earliest row.
                foreach (var family in bucket.GroupBy(row => (PricingCombinationCompatibility.Engineering(row.Item), PricingCombinationCompatibility.Pricing(row.Item), TechnicalContext(row.Item))))
                {
                var members = family.ToArray();
                // A bucket of three rows may split into families of two and one, and the lone row
                // stays uncombined.
                if (members.Length < 2)
                    continue;
                var memberSnapshots = new PricingCombinationMember[members.Length];
                for (var index = 0; index < members.Length; index++)
                {
                    token.ThrowIfCancellationRequested();
                    var item = members[index].Item;
                    foreach (var source in item.SourceOccurrences.Where(s => s.MepQuantityCounted && s.ManualAdditionId is null))
                    {
                        // A fully qualified SourceFile is used as it is, and so is a file with no
                        // relative path; otherwise the relative path is used. Example: 'a.xlsx'
                        // with relative path 'boq/a.xlsx' gives the key file 'BOQ\A.XLSX'.
                        var file = Path.IsPathFullyQualified(source.SourceFile) || source.SourceRelativePath.Length == 0 ? source.SourceFile : source.SourceRelativePath;
                        // Only counted, non-manual occurrences are checked. Slashes and case are
                        // normalised so that two spellings of one path collide.
                        if (!occupiedSourceKeys.Add((file.Replace('/', '\\').ToUpperInvariant(), source.SourceSheet.ToUpperInvariant(), source.SourceRow)))
                            throw LineageError("Two selected items claim the same BOQ row. Review source ownership before combining.", "يوجد بندان لنفس صف المقايسة. راجع ملكية المصدر قبل الدمج.");
                    }
                    // Each snapshot keeps the member's id, entered rate and a copy. ApplyBulk
                    // later reads quantity and lineage from these copies and restores from them.
                    memberSnapshots[index] = new(item.Id, item.EnteredRate, BulkCopy(item));
                }
                // Positions are stored in member order, so BulkPositions[i] belongs to Members[i].
                plans.Add(new PricingCombination(Guid.NewGuid(), members[0].Item.Discipline, members[0].Item.Unit, memberSnapshots, DateTimeOffset.UtcNow) { BulkPositions = [.. members.Select(row => row.Position)] });
                }
            }
        }
        // This is raised only after planning. Nothing in the project has been changed at that
        // point.
        if (selectedIds.Count != 0)
            throw LineageError("The selection changed. Select the current items again.", "تغير التحديد. اختر البنود الحالية مجددًا.");
        return plans;
    }

    /// <summary>
    /// Falls back to a JSON round-trip clone when DetachedItemCopy.Capture throws
    /// NotSupportedException. Other exceptions propagate.
    /// </summary>
    private static BoqItem BulkCopy(BoqItem item)
    {
        try { return DetachedItemCopy.Capture(item); }
        catch (NotSupportedException) { return Clone(item); }
    }

    /// <summary>
    /// Builds an equality key. Two rows fall into one family only when their descriptions and their
    /// sets of source contexts compare equal after ComparableText.
    /// </summary>
    private static string TechnicalContext(BoqItem item)
    {
        static string TextOrEmpty(string field) => ComparableText(field);
        // Fields and hierarchy levels are joined with distinct ASCII control separators, so
        // adjacent fields cannot run together. Distinct plus ordinal Order make the key
        // independent of the order and repetition of occurrences.
        var context = item.SourceOccurrences.Select(source => string.Join('\u001E',
            TextOrEmpty(source.OriginalDescription),
            TextOrEmpty(source.OriginalUnit),
            TextOrEmpty(source.InheritedDescriptionContext),
            TextOrEmpty(source.OriginalMergedCellContext),
            string.Join('\u001D', (source.OriginalHierarchy ?? []).Select(TextOrEmpty)))).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        return ComparableText(item.Description) + "\u001F" + string.Join('\u001C', context);
    }

    /// <summary>Applies or withdraws completed bulk pricing groups on the active rows only after an identity verification.</summary>
    public static void ApplyBulk(RenriRio.Core.Domain.ProjectState project, IReadOnlyList<PricingCombination> groups, bool combine, CancellationToken token = default)
    {
        if (groups.Count == 0) return;
        // Starts as a copy of the current history and is edited per group. Once all checks pass,
        // its values become the new PricingCombinations.
        var groupByIdForValidation = project.PricingCombinations.ToDictionary(g => g.Id);
        foreach (var group in groups)
        {
            // Each group needs at least two members and one position per member. Combine also
            // needs an id not yet in history, which rejects the same group twice in one call, and
            // withdraw needs an id that is present. Any failure throws before a list is built.
            if (!(group.BulkPositions?.Length == group.Members.Count && group.Members.Count >= 2 && (combine ? groupByIdForValidation.TryAdd(group.Id, group) : groupByIdForValidation.Remove(group.Id))))
                throw new InvalidOperationException("Combined pricing history changed.");
        }

        // Builds a new list and never edits current. A throw therefore leaves the project
        // unchanged, because assignment happens only after both lists are built.
        List<BoqItem> PrepareList(List<BoqItem> current, RenriRio.Core.Domain.MepDiscipline trade)
        {
            var disciplineGroups = groups.Where(g => g.Discipline == trade).ToArray();
            if (disciplineGroups.Length == 0) return current;
            var byId = current.ToDictionary(i => i.Id);
            var replacements = new Dictionary<Guid, BoqItem>();
            var removed = new HashSet<Guid>();
            var reinserted = new List<(int Position, BoqItem Item)>();
            foreach (var group in disciplineGroups)
            {
                token.ThrowIfCancellationRequested();
                var originalId = group.Members[0].ItemId;
                if (combine)
                {
                    // Each member must still be present and ungrouped. removed.Add also stops one
                    // row from entering two groups in the same call.
                    if (group.Members.Any(m => !(byId.TryGetValue(m.ItemId, out var source) && source.CombinedPricingGroupId is null && removed.Add(m.ItemId))))
                        throw new InvalidOperationException("A source item changed before Combine.");
                    // The result copies the first member's live row, so it keeps that row's id and
                    // rate and takes its place.
                    var result = BulkCopy(byId[originalId]);
                    result.CombinedPricingGroupId = group.Id;
                    result.IsUniquePackagePricingItem = true;
                    result.SelectedForRfq = false;
                    // Quantity comes from the planning snapshots, not from the live rows. Example:
                    // snapshots of 3 and 5 give 8.
                    result.Quantity = group.Members.Sum(m => m.OriginalItem.Quantity);
                    // A missing SourceBoqItemId is filled with the member id only when that member
                    // had exactly one occurrence. A missing package id or name is taken from the
                    // member's resolved package.
                    result.SourceOccurrences = group.Members.SelectMany(m => m.OriginalItem.SourceOccurrences.Select(s => s with { SourceBoqItemId = s.SourceBoqItemId == Guid.Empty && m.OriginalItem.SourceOccurrences.Count == 1 ? m.ItemId : s.SourceBoqItemId, SourceLogicalPackageId = s.SourceLogicalPackageId.Length > 0 ? s.SourceLogicalPackageId : BreakdownPackagePresentation.Resolve(m.OriginalItem).Key, SourceLogicalPackageName = s.SourceLogicalPackageName.Length > 0 ? s.SourceLogicalPackageName : BreakdownPackagePresentation.Resolve(m.OriginalItem).Title })).ToList();
                    result.MepProvenance = group.Members.SelectMany(m => m.OriginalItem.MepProvenance).ToList();
                    replacements.Add(originalId, result);
                    continue;
                }
                // The active row under the first member's id must carry this group id. That row is
                // dropped and the snapshots take its place.
                if (!(byId.TryGetValue(originalId, out var active) && active.CombinedPricingGroupId == group.Id && removed.Add(originalId)))
                    throw new InvalidOperationException("The combined result is no longer active.");
                for (var index = 0; index < group.Members.Count; index++)
                {
                    var member = group.Members[index];
                    // Index 0 shares the id of the combined row being removed, so only later
                    // members are checked.
                    if (index > 0 && byId.ContainsKey(member.ItemId))
                        throw new InvalidOperationException("Restoring a source would duplicate an active item.");
                    reinserted.Add((group.BulkPositions[index], BulkCopy(member.OriginalItem)));
                }
            }
            // Removed rows disappear, except each group's first-member row, which is swapped for
            // its result in the same place.
            var survivors = current.Where(i => !removed.Contains(i.Id) || replacements.ContainsKey(i.Id)).Select(ms => replacements.GetValueOrDefault(ms.Id) ?? ms);
            if (combine) return survivors.ToList();
            // Merges survivors and restored rows by their original positions. Example: [X, M1, Y,
            // M2] was combined to [X, R, Y]; withdrawing gives survivors [X, Y] and positions 1
            // and 3, which produce [X, M1, Y, M2].
            var restored = new List<BoqItem>(current.Count - removed.Count + reinserted.Count);
            using var enumerator = survivors.GetEnumerator();
            foreach (var row in reinserted.OrderBy(x => x.Position))
            {
                // Survivors are copied until the target index is reached. If they run out first,
                // the restored row is appended at the end.
                while (restored.Count < row.Position && enumerator.MoveNext())
                    restored.Add(enumerator.Current);
                restored.Add(row.Item);
            }
            while (enumerator.MoveNext()) restored.Add(enumerator.Current);
            return restored;
        }

        // A discipline with no groups returns its current list instance unchanged.
        var revertedMechanical = PrepareList(project.MechanicalItems, RenriRio.Core.Domain.MepDiscipline.Mechanical);
        var revertedElectrical = PrepareList(project.ElectricalItems, RenriRio.Core.Domain.MepDiscipline.Electrical);
        var remainingGroups = groupByIdForValidation.Values.ToList();
        token.ThrowIfCancellationRequested();
        project.MechanicalItems = revertedMechanical;
        project.ElectricalItems = revertedElectrical;
        // All three collections are replaced together, after the last cancellation check.
        project.PricingCombinations = remainingGroups;
        project.BreakdownTree = null;
    }

    /// <summary>Applies a user-directed dominant/subordinate Combine with a caller-validated approved rate and one undo boundary.</summary>
    public static PricingCombination CombineDirected(RenriRio.Core.Domain.ProjectState project, IReadOnlyList<Guid> ids, Guid targetId, decimal? replacement, string engineer)
    {
        var all = project.MechanicalItems.Concat(project.ElectricalItems).ToDictionary(i => i.Id);
        // Ids are looked up across both disciplines, and a missing id throws before anything
        // changes.
        var source = ids.Distinct().Select(id => !all.TryGetValue(id, out var item) ? throw new InvalidOperationException("Selected item no longer exists.") : item).ToArray();
        PricingCombinationCompatibility.Validate(source, true);
        var target = source.Single(i => i.Id == targetId);
        // A null replacement keeps the target's rate, and zero is accepted.
        if (replacement < 0) throw new ArgumentException("The approved rate must be non-negative.");
        // PrepareDirected reads history to flatten combined inputs but does not change the
        // project.
        var prepared = PrepareDirected(project, source);
        // The result is a JSON copy of the target, so it keeps the target's id.
        var result = JsonSerializer.Deserialize<BoqItem>(JsonSerializer.Serialize(target))!;
        // Quantity is summed from the current selected rows. Example: rows of 2, 4 and 6 give 12.
        result.Quantity = source.Sum(i => i.Quantity);
        result.CombinedPricingGroupId = prepared.Id;
        result.SelectedForRfq = false;
        // Sources come from the flattened snapshots, so a selected group contributes the sources
        // of its original rows.
        result.SourceOccurrences = prepared.Members.SelectMany(m => m.OriginalItem.SourceOccurrences).ToList();
        result.MepProvenance = source.SelectMany(i => i.MepProvenance).ToList();
        result.EnteredRate = new TenderRateOverride(replacement ?? target.FinalUnitRate, engineer, prepared.CreatedAtUtc, replacement is null ? "User-directed Combine: selected target rate and analysis" : "User-directed Combine: explicitly approved replacement rate");
        // Families are derived from the target discipline's list as it stands before the members
        // are replaced.
        var before = BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(project, target.Discipline, target.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical ? project.MechanicalItems : project.ElectricalItems, false), project);
        // Saved families of the other discipline are kept, and this discipline's families are
        // rebuilt below.
        var families = (project.BreakdownPresentation?.Families ?? new()).Where(f => f.Discipline != target.Discipline).ToList();
        foreach (var family in before)
        {
            // A saved family with the same key and discipline supplies the TransferOriginId values
            // for the family and its contexts.
            var prior = project.BreakdownPresentation?.Families.FirstOrDefault(saved => saved.Id == family.Key && saved.Discipline == target.Discipline);
            var packageSection = family.Items.FirstOrDefault() is { } member ? BreakdownPackagePresentation.Resolve(member) : null;
            // A family without contexts is treated as its own single context.
            families.Add(new BreakdownVisualFamily(family.Key, target.Discipline, packageSection?.Key ?? family.PresentationPackageId, packageSection?.Title ?? family.Package, family.Title, family.Description, family.System,
                (family.Contexts.Count > 0 ? family.Contexts : [family]).Select(c => new BreakdownVisualContext(c.Key, c.Description, c.Items.Select(i => i.Id).ToList(), prior?.Contexts.FirstOrDefault(context => context.Id == c.Key)?.TransferOriginId)).ToList(), prior?.TransferOriginId));
        }
        // Both presentations are stored on the group, so Uncombine can restore the earlier one.
        prepared = prepared with { DirectedResult = result, PresentationBefore = project.BreakdownPresentation, PresentationAfter = new(families) };
        ApplyPrepared(project, source, prepared, engineer);
        return prepared;
    }

    /// <summary>Creates a logical group while retaining every source occurrence on each BOQ member.</summary>
    public static PricingCombination Combine(RenriRio.Core.Domain.ProjectState project, IReadOnlyList<RenriRio.Core.Domain.BoqItem> selected, string engineer)
    {
        var items = selected.DistinctBy(i => i.Id).ToArray();
        var group = Prepare(items);
        ApplyPrepared(project, items, group, engineer);
        return group;
    }

    /// <summary>Removes an active or complete historical group once and restores its exact source snapshots.</summary>
    public static bool Uncombine(RenriRio.Core.Domain.ProjectState project, Guid groupId)
    {
        var group = project.PricingCombinations.FirstOrDefault(g => g.Id == groupId);
        if (group is null) return false;
        // Groups with positions came from the bulk path and are withdrawn through ApplyBulk.
        if (group.BulkPositions is not null)
        {
            ApplyBulk(project, [group], combine: false);
            return true;
        }
        // A group with no active row has been absorbed by a later combination and cannot be undone
        // directly.
        if (!project.MechanicalItems.Concat(project.ElectricalItems).Any(i => i.CombinedPricingGroupId == groupId))
            throw LineageError("This group is historical; undo its latest combination first.", "هذه مجموعة تاريخية؛ تراجع عن عملية الدمج الأحدث أولاً.");
        // For directed groups, the result row is replaced by copies of the input rows, inserted
        // where the result stood.
        if (group.InputSnapshots is { } snapshot)
        {
            var active = group.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical ? project.MechanicalItems : project.ElectricalItems;
            // This is the first grouped row, so no removed row precedes it and the index stays
            // valid after RemoveAll.
            var position = active.FindIndex(i => i.CombinedPricingGroupId == groupId);
            if (position < 0) throw LineageError("This group is historical; undo its latest combination first.", "هذه مجموعة تاريخية؛ تراجع عن عملية الدمج الأحدث أولاً.");
            var restored = snapshot.Select(Clone).ToArray();
            var remaining = active.Where(i => i.CombinedPricingGroupId != groupId).Select(i => i.Id).ToHashSet();
            // Restoration is refused when a snapshot id is still an active row outside this group.
            if (restored.Any(i => remaining.Contains(i.Id))) throw LineageError("Restoring this group would duplicate an active item.", "استعادة هذه المجموعة ستكرر بندًا نشطًا.");
            active.RemoveAll(i => i.CombinedPricingGroupId == groupId);
            active.InsertRange(position, restored);
            project.BreakdownPresentation = group.PresentationBefore;
            project.BreakdownTree = null;
            project.PricingCombinations.Remove(group);
            return true;
        }
        var items = project.MechanicalItems.Concat(project.ElectricalItems).ToDictionary(i => i.Id);
        // Snapshots are restored when some member has left the lists and every member has a
        // snapshot. Restored rows are appended to the end of their discipline's list.
        if (group.Members.Any(member => !items.ContainsKey(member.ItemId)) && group.Members.All(member => member.OriginalItem is not null))
        {
            project.MechanicalItems.RemoveAll(item => item.CombinedPricingGroupId == groupId);
            project.ElectricalItems.RemoveAll(item => item.CombinedPricingGroupId == groupId);
            foreach (var member in group.Members)
            {
                var restored = JsonSerializer.Deserialize<BoqItem>(JsonSerializer.Serialize(member.OriginalItem))!;
                (restored.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical ? project.MechanicalItems : project.ElectricalItems).Add(restored);
            }
            project.BreakdownTree = null;
        }
        else
        {
            // Otherwise the members are still in place: their group id is cleared and the previous
            // rate is put back, and missing members are skipped.
            foreach (var member in group.Members)
                if (items.TryGetValue(member.ItemId, out var item))
                {
                    item.CombinedPricingGroupId = null;
                    item.EnteredRate = member.PreviousRate;
                }
        }
        if (group.DirectedResult is not null) project.BreakdownPresentation = group.PresentationBefore;
        project.PricingCombinations.Remove(group);
        return true;
    }

    /// <summary>Creates many pricing groups by trade and unit, preserving the central combine/undo history boundary.</summary>
    public static IReadOnlyList<PricingCombination> CombineHierarchy(RenriRio.Core.Domain.ProjectState project, IReadOnlyList<RenriRio.Core.Domain.BoqItem> selected, string engineer)
    {
        // Plans synchronously without cancellation, then commits through the bulk path.
        var plans = PrepareHierarchy(project, selected, CancellationToken.None);
        ApplyBulk(project, plans, combine: true);
        return plans;
    }

    /// <summary>Recreates the exact selected source snapshot after an explicit Redo without changing item identity.</summary>
    public static void Reapply(RenriRio.Core.Domain.ProjectState project, PricingCombination group, string engineer)
    {
        if (group.BulkPositions is not null)
        {
            ApplyBulk(project, [group], combine: true);
            return;
        }
        // Redo does nothing when the group is already recorded and still has active rows. A
        // recorded group with no active rows throws instead.
        if (project.PricingCombinations.Any(value => value.Id == group.Id))
        {
            if (project.MechanicalItems.Concat(project.ElectricalItems).Any(i => i.CombinedPricingGroupId == group.Id))
                return;
            throw LineageError("This historical group is already contained in a later combination.", "هذه المجموعة التاريخية مضمنة بالفعل في دمج أحدث.");
        }
        var byId = project.MechanicalItems.Concat(project.ElectricalItems).ToDictionary(item => item.Id);
        // Directed groups are redone from their input rows and others from their member ids. Each
        // of these rows must still exist.
        var ids = group.InputSnapshots?.Select(i => i.Id) ?? group.Members.Select(m => m.ItemId);
        var items = ids.Select(id => byId.GetValueOrDefault(id) ?? throw new InvalidOperationException("A combined BOQ member is no longer available for Redo.")).ToArray();
        PricingCombinationCompatibility.Validate(items, group.DirectedResult is not null);
        // The stored group is reused, so its id and creation time stay as they were at the first
        // combine.
        ApplyPrepared(project, items, group, engineer);
    }

    /// <summary>
    /// Validates, then snapshots each item by a JSON round trip. Discipline and unit come from the
    /// first item.
    /// </summary>
    private static PricingCombination Prepare(IReadOnlyList<RenriRio.Core.Domain.BoqItem> items, bool directed = false)
    {
        PricingCombinationCompatibility.Validate(items, directed);
        var now = DateTimeOffset.UtcNow;
        var groupId = Guid.NewGuid();
        var members = items.Select(item =>
        {
            var clone = JsonSerializer.Deserialize<BoqItem>(JsonSerializer.Serialize(item))!;
            // Empty source ids are filled with the item's own id and empty package ids with its
            // resolved package key, so each snapshot names its origin.
            clone.SourceOccurrences = clone.SourceOccurrences.Select(source => source with { SourceBoqItemId = source.SourceBoqItemId == Guid.Empty ? item.Id : source.SourceBoqItemId, SourceLogicalPackageId = source.SourceLogicalPackageId.Length == 0 ? BreakdownPackagePresentation.Resolve(item).Key : source.SourceLogicalPackageId }).ToList();
            return new PricingCombinationMember(item.Id, item.EnteredRate, clone);
        }).ToArray();
        return new PricingCombination(groupId, items[0].Discipline, items[0].Unit, members, now);
    }

    private static BoqItem Clone(BoqItem item) => JsonSerializer.Deserialize<BoqItem>(JsonSerializer.Serialize(item))!;
    private static PricingCombinationException LineageError(string english, string arabic) => new(english, arabic);

    private static PricingCombination PrepareDirected(RenriRio.Core.Domain.ProjectState project, IReadOnlyList<BoqItem> items)
    {
        // Prepare yields one member per selected row. The loop then replaces members that are
        // combined rows with their historical group's members.
        var group = Prepare(items, directed: true);
        var existing = project.PricingCombinations.ToDictionary(g => g.Id);
        var members = new List<PricingCombinationMember>();
        var selected = items.Select(i => i.Id).ToHashSet();
        var originals = new HashSet<Guid>();
        var occurrences = new HashSet<Guid>();
        var sourceKeys = new HashSet<(string File, string Sheet, int Row)>();
        foreach (var input in group.Members)
        {
            IEnumerable<PricingCombinationMember> children = [input];
            if (input.OriginalItem.CombinedPricingGroupId is { } groupId)
            {
                if (!existing.TryGetValue(groupId, out var historical)) throw LineageError("The selected group's source history is missing.", "سجل مصادر المجموعة المحددة مفقود.");
                // A selected group must be taken whole, so any of its active rows left outside the
                // selection throws.
                if (project.MechanicalItems.Concat(project.ElectricalItems).Any(i => i.CombinedPricingGroupId == groupId && !selected.Contains(i.Id)))
                    throw LineageError("Select all active rows of this legacy pricing group to combine it safely.", "حدد جميع الصفوف النشطة لهذه المجموعة القديمة لدمجها بأمان.");
                // When an earlier input has already expanded the same group, this one is skipped
                // so that the group's members are added once.
                if (group.Members.TakeWhile(m => m.ItemId != input.ItemId).Any(m => m.OriginalItem.CombinedPricingGroupId == groupId)) continue;
                children = historical.Members;
            }
            foreach (var member in children)
            {
                // Member snapshots must themselves be uncombined, so flattening goes only one
                // level deep.
                if (member.OriginalItem is null || member.OriginalItem.CombinedPricingGroupId is not null) throw LineageError("Invalid or circular group source history; no items were changed.", "سجل مصادر المجموعة غير صالح أو دائري؛ لم تتغير البنود.");
                if (!originals.Add(member.ItemId)) throw LineageError("Selected groups overlap the same original item.", "المجموعات المحددة تتشارك بند مصدر أصليًا واحدًا.");
                var clone = Clone(member.OriginalItem);
                foreach (var source in clone.SourceOccurrences)
                {
                    // Occurrence ids and (file, sheet, row) triples must be unique across all
                    // flattened members. Files are compared case-insensitively and sheets exactly.
                    if (source.SourceBoqItemId != Guid.Empty && !occurrences.Add(source.SourceBoqItemId)) throw LineageError("Duplicate source identity in the selected groups.", "هوية مصدر مكررة في المجموعات المحددة.");
                    if (source.SourceFile.Length > 0 && source.SourceRow > 0 && !sourceKeys.Add((source.SourceFile.ToUpperInvariant(), source.SourceSheet, source.SourceRow))) throw LineageError("Duplicate BOQ source row in the selected groups.", "صف مقايسة أصلي مكرر في المجموعات المحددة.");
                }
                members.Add(member with { OriginalItem = clone });
            }
        }
        // InputSnapshots keep the rows as they were selected, for Uncombine and Reapply.
        // InputGroupIds lists the distinct groups that were absorbed.
        return group with { Members = members, InputSnapshots = items.Select(Clone).ToArray(), InputGroupIds = items.Where(i => i.CombinedPricingGroupId is not null).Select(i => i.CombinedPricingGroupId!.Value).Distinct().ToArray() };
    }

    private static void ApplyPrepared(RenriRio.Core.Domain.ProjectState project, IReadOnlyList<RenriRio.Core.Domain.BoqItem> items, PricingCombination group, string engineer)
    {
        PricingCombinationCompatibility.Validate(items, group.DirectedResult is not null);
        // A group id already in history throws, so a redo cannot record it twice.
        if (project.PricingCombinations.Any(value => value.Id == group.Id)) throw new InvalidOperationException("This combined pricing group already exists.");
        if (group.DirectedResult is { } directed)
        {
            // The approved directed row is already a self-contained snapshot: its source lineage, total quantity,
            // presentation and user-directed rate (including explicit rate 0) were materialised before the pure
            // preparation step.
            var result = JsonSerializer.Deserialize<BoqItem>(JsonSerializer.Serialize(directed))!;
            var list = group.Discipline == RenriRio.Core.Domain.MepDiscipline.Mechanical ? project.MechanicalItems : project.ElectricalItems;
            // Position is counted in the list without members. Example: in [A, M1, B, T, M2] with
            // target T, two non-members precede T, so the result goes to index 2 of [A, B].
            var position = list.FindIndex(i => i.Id == result.Id);
            var memberIds = items.Select(i => i.Id).ToHashSet();
            position = list.Take(position).Count(i => !memberIds.Contains(i.Id));
            list.RemoveAll(i => memberIds.Contains(i.Id));
            list.Insert(position, result);
            project.BreakdownPresentation = group.PresentationAfter;
            project.BreakdownTree = null;
            project.PricingCombinations.Add(group);
            return;
        }
        // The shared rate is the first member snapshot's final rate, falling back to the first
        // live item.
        var rate = group.Members.FirstOrDefault()?.OriginalItem?.FinalUnitRate ?? items[0].FinalUnitRate;
        foreach (var item in items)
        {
            // Members are edited in place and stay in their lists. Only source ids, group id and
            // rate change.
            item.SourceOccurrences = item.SourceOccurrences.Select(source => source.SourceBoqItemId == Guid.Empty ? source with { SourceBoqItemId = item.Id } : source).ToList();
            item.CombinedPricingGroupId = group.Id;
            item.EnteredRate = new TenderRateOverride(rate, engineer, group.CreatedAtUtc, "Explicit combined BOQ pricing rate");
        }
        project.PricingCombinations.Add(group);
    }

    private static void Validate(IReadOnlyList<RenriRio.Core.Domain.BoqItem> items)
    {
        PricingCombinationCompatibility.Validate(items, directed: false);
    }

    /// <summary>Keeps every current member of a group using the central rate field after one row changes.</summary>
    public static void PropagateRate(RenriRio.Core.Domain.ProjectState project, RenriRio.Core.Domain.BoqItem source)
    {
        if (source.CombinedPricingGroupId is not { } groupId) return;
        var rate = source.FinalUnitRate;
        var now = DateTimeOffset.UtcNow;
        // Every other row of the group in either list receives the source's final rate. The
        // engineer falls back to the current user name when the source has no override.
        foreach (var member in project.MechanicalItems.Concat(project.ElectricalItems).Where(i => i.CombinedPricingGroupId == groupId && i.Id != source.Id))
            member.EnteredRate = new TenderRateOverride(rate, source.EnteredRate?.Engineer ?? Environment.UserName, now, "Shared combined BOQ pricing rate");
    }

    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    internal static string ComparableText(string value) => PricingCombinationCompatibility.Text(value);
}
