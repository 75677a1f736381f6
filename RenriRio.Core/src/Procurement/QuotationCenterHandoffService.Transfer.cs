/*
 * Adds checked BOQ items to the Quotation Center membership list in project procurement state,
 * reconciles that list against current Mechanical and Electrical items, and records audit entries.
 * Transfer validates the requested ids against one discipline's collection and inserts or updates
 * a membership for each accepted item. It then calls Resolve, which rebuilds the effective item
 * set across both disciplines and repairs stale ids and keys. Both entry points first run
 * MigrateLegacyFlags, which turns legacy per-item SelectedForRfq flags into memberships once and
 * stamps the schema version. Remove deletes memberships by canonical id without migration or
 * auditing.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Procurement;

/// <summary>
/// Transfers checked canonical BOQ items into the Quotation Center and
/// resolves the persisted Quotation Center membership.
/// </summary>
public sealed class QuotationCenterHandoffService
{
    public QuotationCenterHandoffResult Transfer(ProjectState state, MepDiscipline discipline, IEnumerable<Guid> checkedCanonicalIds)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Only Mechanical and Electrical are accepted, so each request targets exactly one of the
        // two item collections.
        if (discipline is not (MepDiscipline.Mechanical or MepDiscipline.Electrical))
            throw new InvalidOperationException("Quotation Center handoff requires a Mechanical or Electrical discipline.");

        MigrateLegacyFlags(state);
        // Empty GUIDs are dropped and repeats collapsed, so CheckedCount counts distinct real ids:
        // [a, a, Empty, b] gives 2.
        var requestedIds = checkedCanonicalIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        var collection = discipline == MepDiscipline.Mechanical ? state.MechanicalItems : state.ElectricalItems;
        // Grouping keeps the first item for each id, so duplicate ids in the collection cannot
        // make ToDictionary throw.
        var canonicalById = collection
            .GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var resolved = new List<BoqItem>();
        var rejections = new List<QuotationCenterHandoffRejection>();

        foreach (var id in requestedIds)
        {
            if (!canonicalById.TryGetValue(id, out var item))
            {
                rejections.Add(new QuotationCenterHandoffRejection(
                    id, string.Empty, discipline, string.Empty, false,
                    "Checked canonical item was not found in the authoritative discipline collection."));
                continue;
            }
            // An item stored in the Mechanical collection can still carry a different Discipline
            // value; such an item is rejected rather than transferred.
            if (item.Discipline != discipline)
            {
                rejections.Add(Reject(item, "Checked canonical item conflicts with the requested discipline."));
                continue;
            }
            resolved.Add(item);
            // The membership is matched by id alone, so an existing entry is updated in place with
            // the requested discipline instead of being added a second time.
            var membership = state.Procurement.QuotationCenterItems.FirstOrDefault(existing => existing.CanonicalItemId == item.Id);
            if (membership == null)
            {
                state.Procurement.QuotationCenterItems.Add(new QuotationCenterMembership
                {
                    CanonicalItemId = item.Id,
                    CanonicalKey = item.CanonicalKey,
                    Discipline = discipline
                });
            }
            else
            {
                membership.CanonicalItemId = item.Id;
                membership.CanonicalKey = item.CanonicalKey;
                membership.Discipline = discipline;
            }
        }

        // Resolve counts memberships from both disciplines, so QuotationCenterCountAfterMerge can
        // be larger than this request's count. Its own rejections are not written to the audit
        // here.
        var current = Resolve(state);
        foreach (var rejection in rejections)
        {
            state.Procurement.Audit.Add(new QuotationAuditEntry
            {
                Action = "QUOTATION_SCOPE_REJECTED",
                Details = Detail(rejection)
            });
        }
        // ResolvedCanonicalCount and TransferredCount both take resolved.Count, since each
        // resolved item is either added or updated.
        var result = new QuotationCenterHandoffResult(
            requestedIds.Length,
            resolved.Count,
            resolved.Count,
            rejections.Count,
            current.Items.Count,
            rejections);
        state.Procurement.Audit.Add(new QuotationAuditEntry
        {
            Action = "QUOTATION_SCOPE_HANDOFF",
            Details = $"CheckedCount={result.CheckedCount}; ResolvedCanonicalCount={result.ResolvedCanonicalCount}; TransferredCount={result.TransferredCount}; RejectedCount={result.RejectedCount}; QuotationCenterCountAfterMerge={result.QuotationCenterCountAfterMerge}; StableIds={string.Join(",", resolved.Select(item => item.Id.ToString("N")))}"
        });
        return result;
    }

    public QuotationCenterResolution Resolve(ProjectState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        MigrateLegacyFlags(state);
        var items = state.MechanicalItems.Concat(state.ElectricalItems).ToArray();
        var resolved = new List<BoqItem>();
        var rejections = new List<QuotationCenterHandoffRejection>();
        foreach (var member in state.Procurement.QuotationCenterItems)
        {
            var item = items.FirstOrDefault(candidate => candidate.Id == member.CanonicalItemId);
            // If the stored id no longer matches any item, the membership falls back to its
            // canonical key within its discipline. This only happens when the key is non-empty.
            if (item == null && member.CanonicalKey.Length > 0)
            {
                var keyed = items
                    .Where(candidate => candidate.Discipline == member.Discipline &&
                                        candidate.CanonicalKey == member.CanonicalKey)
                    .ToArray();
                // The key is trusted only when it matches exactly one item; zero or several
                // matches leave the membership unresolved, and a single match rewrites its stored
                // id.
                if (keyed.Length == 1)
                {
                    item = keyed[0];
                    member.CanonicalItemId = item.Id;
                }
            }
            if (item == null)
            {
                rejections.Add(new QuotationCenterHandoffRejection(
                    member.CanonicalItemId, string.Empty, member.Discipline, string.Empty, false,
                    "Persisted Quotation Center membership could not be reconciled to a current canonical item."));
                continue;
            }
            if (item.Discipline != member.Discipline)
            {
                rejections.Add(Reject(item, "Persisted Quotation Center membership has a discipline conflict."));
                continue;
            }
            // Refreshes the stored key so later key fallbacks use the item's current value.
            member.CanonicalKey = item.CanonicalKey;
            // Several memberships can point to the same item, so duplicates are skipped to keep
            // each item in the result only once.
            if (resolved.All(existing => existing.Id != item.Id)) resolved.Add(item);
        }
        return new QuotationCenterResolution(resolved, rejections);
    }

    public static bool Remove(ProjectState state, IEnumerable<Guid> canonicalIds)
    {
        var ids = canonicalIds.ToHashSet();
        // Returns true only if at least one membership was removed; ids with no membership are
        // ignored.
        return state.Procurement.QuotationCenterItems.RemoveAll(item => ids.Contains(item.CanonicalItemId)) > 0;
    }

    private static void MigrateLegacyFlags(ProjectState state)
    {
        var procurement = state.Procurement;
        // A missing list is created on every call, even when the migration below has already run.
        procurement.QuotationCenterItems ??= [];
        // The SchemaVersion stamp at the end makes the flag conversion run once; afterwards
        // SelectedForRfq is no longer read.
        if (state.Procurement.SchemaVersion >= 2) return;
        foreach (var item in state.MechanicalItems.Concat(state.ElectricalItems).Where(item => item.SelectedForRfq))
        {
            if (state.Procurement.QuotationCenterItems.All(member => member.CanonicalItemId != item.Id))
            {
                state.Procurement.QuotationCenterItems.Add(new QuotationCenterMembership
                {
                    CanonicalItemId = item.Id,
                    CanonicalKey = item.CanonicalKey,
                    Discipline = item.Discipline
                });
            }
        }
        state.Procurement.SchemaVersion = 2;
    }

    /// <summary>
    /// Marks the item as RFQ-compatible when it has no MEP engine version or has been MEP
    /// RFQ-validated.
    /// </summary>
    private static QuotationCenterHandoffRejection Reject(BoqItem item, string reason) =>
        new(item.Id, item.Description, item.Discipline, item.MepFamilyConfidence,
            item.MepEngineVersion.Length == 0 || item.MepRfqValidated, reason);

    /// <summary>
    /// Formats a rejection as semicolon-separated key=value pairs for the audit Details text.
    /// </summary>
    private static string Detail(QuotationCenterHandoffRejection value) =>
        $"CanonicalItemId={value.CanonicalItemId}; Description={value.Description}; Discipline={value.Discipline}; FamilyConfidence={value.FamilyConfidence}; RFQCompatibility={value.RfqCompatible}; Reason={value.Reason}";
}
