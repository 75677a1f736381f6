/*
 * Keeps a reverse index from rooted evidence document paths to the BOQ items that cite them, with
 * the document fingerprints each item recorded. Rebuild clears everything and registers each item
 * again. Register replaces one item's entries, so the two maps stay in step. Affected finds items
 * whose recorded fingerprint for a document differs from its current one. AffectedByCalibration
 * finds items that cite a given fingerprint in any document.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed class EngineeringDependencyIndex
{
    /// <summary>
    /// Maps a full document path, compared case-insensitively, to item id and then to the
    /// fingerprints that item cited for it.
    /// </summary>
    private readonly Dictionary<string, Dictionary<Guid, HashSet<string>>> _documents = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an item id to the path keys it owns in _documents, so a later Register can undo them.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<string>> _items = [];
    public void Rebuild(IEnumerable<BoqItem> items)
    {
        _documents.Clear();
        _items.Clear();
        foreach (var item in items) Register(item);
    }
    public void Register(BoqItem item)
    {
        // Drops the item's earlier entries and deletes any path key left with no owner, so
        // re-registering never keeps stale fingerprints.
        if (_items.Remove(item.Id, out var oldDocuments)) foreach (var documentPath in oldDocuments) if (_documents.TryGetValue(documentPath, out var owners)) { owners.Remove(item.Id); if (owners.Count == 0) _documents.Remove(documentPath); }
        var analysis = item.EngineeringAnalysis;
        var references = (analysis?.Recommendation?.EvidenceSources ?? [])
            .Concat(analysis?.AppliedRecommendation?.EvidenceSources ?? [])
            .Concat((analysis?.EvidenceStatements ?? []).Select(statement => statement.Evidence))
            .Concat((analysis?.Components ?? []).Where(component => component.PriceEvidence != null).Select(component => component.PriceEvidence!))
            .Concat(ScopeReferences(item))
            .Where(reference => reference.Level != EngineeringEvidenceLevel.EngineerInput && Path.IsPathRooted(reference.DocumentPath));
        var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Paths that differ only in case or form share one group, so their fingerprints merge into
        // one set for this item.
        foreach (var group in references.GroupBy(reference => Path.GetFullPath(reference.DocumentPath), StringComparer.OrdinalIgnoreCase))
        {
            if (!_documents.TryGetValue(group.Key, out var owners))
                _documents[group.Key] = owners = [];
            owners[item.Id] = group.Select(reference => reference.DocumentFingerprint).ToHashSet(StringComparer.Ordinal);
            registered.Add(group.Key);
        }
        _items[item.Id] = registered;
    }
    /// <summary>
    /// Uses only scope evidence whose source type is outside the excluded types and whose reference
    /// also appears among the analysis evidence statements.
    /// </summary>
    public static IEnumerable<EngineeringEvidenceReference> ScopeReferences(BoqItem item) => (item.ScopeAddOns?.Items ?? [])
        .SelectMany(scope => scope.Evidence).Where(source => source.Type is not (ScopeEvidenceSourceType.SystemRule or ScopeEvidenceSourceType.UserDefined or ScopeEvidenceSourceType.Imported or ScopeEvidenceSourceType.Inferred or ScopeEvidenceSourceType.Template)).Select(source => source.Reference)
        .Where(reference => item.EngineeringAnalysis?.EvidenceStatements?.Any(statement => statement.Evidence == reference) == true);
    public IReadOnlyList<Guid> AffectedByCalibration(string documentFingerprint) => _documents.Values.SelectMany(owners => owners)
        .Where(owner => owner.Value.Contains(documentFingerprint)).Select(owner => owner.Key).Distinct().ToArray();
    /// <summary>
    /// An item recorded with {f1, f2} and current fingerprint f2 counts as affected, because f1
    /// differs.
    /// </summary>
    public IReadOnlyList<Guid> Affected(string documentPath, string currentFingerprint) => _documents.TryGetValue(Path.GetFullPath(documentPath), out var owners)
        ? owners.Where(owner => owner.Value.Any(fingerprint => fingerprint != currentFingerprint)).Select(owner => owner.Key).ToArray()
        : [];
}

public sealed record DisciplineTransferChange(BoqItem Item, IReadOnlyList<EngineeringOverride> Before, IReadOnlyList<EngineeringOverride> After);
