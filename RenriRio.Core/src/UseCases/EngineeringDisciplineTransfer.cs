/*
 * Moves selected BOQ rows between the Mechanical and Electrical breakdowns by writing engineer
 * overrides, not by editing the rows' own fields. Apply runs Validate first and snapshots each
 * selected item's override list. It then sets a Discipline override and, when the row's system
 * name is not on the destination's list, a review-required System override. Integrity checks
 * follow; if anything throws, all snapshots are restored before rethrowing. The returned
 * before/after snapshots let Restore undo or redo the transfer.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;

public static class EngineeringDisciplineTransfer
{
    public static IReadOnlyList<DisciplineTransferChange> Apply(IReadOnlyList<BoqItem> source, IReadOnlyList<BoqItem> destination, IReadOnlyList<BoqItem> selected, MepDiscipline from, string engineer)
    {
        Validate(source, destination, selected, from);
        // Validate admits only Mechanical or Electrical, so this always flips one to the other.
        MepDiscipline to = from == MepDiscipline.Mechanical ? MepDiscipline.Electrical : MepDiscipline.Mechanical;
        // Copies are taken before any write so that both the catch block and the returned changes
        // can put each item back exactly.
        var before = selected.Select(i => (Item: i, Snapshot: i.EngineeringOverrides.ToArray())).ToArray();
        try
        {
            foreach (BoqItem item in selected)
            {
                // Uses the System override if set, else the row's System, then uppercases it,
                // turns _ / & into spaces and collapses runs of whitespace; for example "Earthing
                // & Lightning_Protection" becomes "EARTHING LIGHTNING PROTECTION".
                string normalized = string.Join(" ", (EngineeringOverrideService.Value(item, EngineeringOverrideField.System) ?? item.System).ToUpperInvariant().Replace('_', ' ').Replace('/', ' ').Replace('&', ' ').Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                EngineeringOverrideService.Set(item, EngineeringOverrideField.Discipline, to.ToString(), "Engineer transferred the selected BOQ item to the opposite Breakdown", engineer);
                bool wrongStandardSystem = normalized is "POWER" or "SMATV" or "POWER DISTRIBUTION" or "LIGHTING" or "INTERCOM" or "EARTHING" or "SMALL POWER" or "LOW CURRENT" or "CONTAINMENT" or "ELV" or "BMS" or "ELV LOW CURRENT" or "DATA" or "CCTV" or "ACCESS CONTROL" or "PUBLIC ADDRESS" or "TELEPHONE" or "FIRE ALARM" or "LIGHTNING PROTECTION" or "EARTHING LIGHTNING PROTECTION" or "CABLE CONTAINMENT";
                bool wrongHvac = normalized is "HVAC" or "CHILLED WATER" or "FIRE FIGHTING" or "VENTILATION" or "DRAINAGE" or "PLUMBING" or "WATER SUPPLY" or "FIREFIGHTING" or "DOMESTIC WATER" or "PLUMBING WATER SUPPLY";
                // A row keeps its system only when the name is in the first list for an Electrical
                // destination or the second list for a Mechanical one; any other name is
                // relabelled for review.
                if (!(to == MepDiscipline.Electrical ? wrongStandardSystem : wrongHvac))
                    EngineeringOverrideService.Set(item, EngineeringOverrideField.System, "Unclassified / Review Required", "Destination system requires engineer review after discipline correction", engineer);
                DisciplineIntegrityGuard.ValidateDestination(item, to);
            }
            // Checks the destination as it will look with the moved rows added, and only after
            // every row has been rewritten.
            DisciplineIntegrityGuard.ValidateCollection(destination.Concat(selected), to);
            return before.Select(b => new DisciplineTransferChange(b.Item, b.Snapshot, b.Item.EngineeringOverrides.ToArray())).ToArray();
        }
        catch
        {
            // Every selected item is reset, including ones the loop had not reached, so a failure
            // leaves no partial transfer.
            foreach ((BoqItem item, EngineeringOverride[] snapshot) in before)
                EngineeringOverrideService.RestoreSnapshot(item, snapshot);
            throw;
        }
    }

    /// <summary>Rejects invalid workflow locations before any override snapshot or mutation is created.</summary>
    public static void Validate(IReadOnlyList<BoqItem> source, IReadOnlyList<BoqItem> destination, IReadOnlyList<BoqItem> selected, MepDiscipline from)
    {
        if (from is not (MepDiscipline.Mechanical or MepDiscipline.Electrical)) throw new ArgumentException("Select a Mechanical or Electrical Breakdown.");
        if (selected.Count == 0) throw new ArgumentException("Select one or more actual BOQ rows.");
        var owners = source.GroupBy(i => i.Id).ToDictionary(g => g.Key, g => g.ToArray());
        var destinationIds = destination.Select(i => i.Id).ToHashSet();
        var unique = new HashSet<Guid>();
        // A row passes only if its Id is non-empty and unique in the selection, it is a BOQ row of
        // the source discipline, the source holds exactly one row with that Id and it is this same
        // instance, and the destination has no row with that Id.
        if (selected.Any(i => !unique.Add(i.Id) || i.Id == Guid.Empty || i.QsViewportKind != QsViewportKind.Boq || i.Discipline != from || !owners.TryGetValue(i.Id, out BoqItem[]? matches) || matches.Length != 1 || !ReferenceEquals(matches[0], i) || destinationIds.Contains(i.Id)))
            throw new InvalidOperationException("Selection is stale, duplicated, or includes a non-BOQ header. Nothing was moved.");
        if (selected.Any(i => i.CombinedPricingGroupId is not null)) throw new InvalidOperationException("Uncombine shared pricing before transferring its items; the shared rate is preserved.");
    }

    /// <summary>
    /// With undo true each item gets its Before snapshot back; with false its After snapshot is
    /// reapplied to redo the transfer.
    /// </summary>
    public static void Restore(IReadOnlyList<DisciplineTransferChange> changes, bool undo)
    {
        foreach (var change in changes) EngineeringOverrideService.RestoreSnapshot(change.Item, undo ? change.Before : change.After);
    }
}
