/*
 * Finds BOQ source occurrences that were read from identical copies of one spreadsheet at alias
 * paths inside one logical package, and stops those copies counting toward quantity. Apply first
 * undoes its own earlier marks and fills in missing SHA-256 file fingerprints. It then groups
 * occurrences by package, file name and file hash, splits each group into documents by path, and
 * clusters documents whose paths alias the shortest one. In each cluster the shortest-path
 * document keeps its rows, and matching rows elsewhere are flagged as copies of it. Finally item
 * quantities are re-summed from the counted occurrences.
 */
using System.Text.RegularExpressions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Completes a report only after exact repeated extraction identity plus
/// path/package-boundary equality prove the same BOQ scalar came from two copies
/// of the selected document. Merely similar wording is never discarded.
/// </summary>
public static class ExactDocumentCopyReconciler
{
    /// <summary>
    /// Marker written into occurrences and provenance. ResetPriorDecision finds earlier marks by
    /// this value, ignoring case, so changing it would leave old marks in place.
    /// </summary>
    public const string DuplicateKind = "ExactDocumentCopy";
    /// <summary>
    /// Matches one path segment that is only a generic wrapper, such as "copy", "Copy (2)",
    /// "copy_3" or "New Folder 1". Such segments are dropped before paths are compared.
    /// </summary>
    private static readonly Regex GenericCopyWrapper = new(
        @"^(?:copy|new\s+folder)(?:\s*(?:\(\d+\)|[-_ ]?\d+))?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Changes the given items in place. The report holds the number of duplicate documents that
    /// had at least one row marked, and the total number of rows marked.
    /// </summary>
    public static ExactDocumentCopyReport Apply(IEnumerable<BoqItem> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var items = source.ToArray();
        // Reset must run before marking so that a repeated call starts from counted rows. Without
        // it, MarkDuplicate would skip rows that still carry the previous run's kind.
        ResetPriorDecision(items);
        UpgradePayloadFingerprints(items);
        // Occurrences that lack a package id, a SHA-256 file fingerprint or a resolvable file name
        // never take part, so they stay counted.
        var owners = items
            .SelectMany(item => item.SourceOccurrences.Select((value, index) => new OccurrenceOwner(
                item, index, value, PackageId(item, value))))
            .Where(value => value.PackageId.Length > 0 && IsSha256(value.Source.SourceFileFingerprint) &&
                FileName(value.Source).Length > 0)
            .ToArray();
        var groups = 0; var marked = 0;
        // Only occurrences whose files share package, file name and content hash can be copies of
        // each other.
        foreach (var candidates in owners.GroupBy(value => DocumentSetKey(value), StringComparer.OrdinalIgnoreCase))
        {
            // The sort puts the shortest relative path first, which makes it the seed of the first
            // cluster.
            var documents = candidates
                .GroupBy(value => NormalizePath(value.Source.SourceFile.Length > 0
                    ? value.Source.SourceFile : value.Source.SourceRelativePath), StringComparer.OrdinalIgnoreCase)
                .Select(group => new SourceDocument(group.Key, RelativePath(group), group.ToArray()))
                .OrderBy(value => value.RelativePath.Length).ThenBy(value => value.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ThenBy(value => value.FullPath, StringComparer.OrdinalIgnoreCase).ToList();
            while (documents.Count > 0)
            {
                var seed = documents[0];
                // The cluster holds only aliases of the seed, including the seed itself. Aliasing
                // is not transitive, so two other documents that alias each other but not the seed
                // are left for a later pass.
                var cluster = documents.Where(value => ArePathAliases(seed.RelativePath, value.RelativePath)).ToArray();
                foreach (var remove in cluster) documents.Remove(remove);
                // A document with no alias is removed without any change.
                if (cluster.Length < 2) continue;
                // The shortest relative path is kept; every other alias is checked
                // against it for exact-copy markers.
                var leader = cluster.OrderBy(value => value.RelativePath.Length)
                    .ThenBy(value => value.RelativePath, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(value => value.FullPath, StringComparer.OrdinalIgnoreCase).First();
                // Rows of the kept document are indexed by correspondence key. When a key repeats,
                // the occurrence with the lowest index is used.
                var retainedOwners = leader.Occurrences
                    .Where(value => CorrespondenceKey(value).Length > 0)
                    .GroupBy(value => CorrespondenceKey(value), StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.OrderBy(value => value.Index).First())
                    .ToDictionary(value => CorrespondenceKey(value), StringComparer.OrdinalIgnoreCase);
                foreach (var duplicate in cluster.Where(value => !ReferenceEquals(value, leader)))
                {
                    var duplicates = 0;
                    foreach (var value in duplicate.Occurrences)
                    {
                        var alignment = CorrespondenceKey(value);
                        // Rows without a key, or without a twin in the kept document, stay
                        // counted.
                        if (alignment.Length == 0 || !retainedOwners.TryGetValue(alignment, out var owner)) continue;
                        if (MarkDuplicate(value, owner)) duplicates++;
                    }
                    // groups counts duplicate documents, not clusters.
                    if (duplicates > 0) { groups++; marked += duplicates; }
                }
            }
        }
        // Items that have any manual addition, and items with no occurrences, keep their quantity.
        // Other items get the sum of their counted occurrences: counted 4 and 4 plus an uncounted
        // copy of 4 gives 8.
        foreach (var item in items.Where(value => value.SourceOccurrences.Count > 0 &&
                     value.SourceOccurrences.All(s => !s.ManualAdditionId.HasValue)))
            item.Quantity = item.SourceOccurrences.Where(value => value.MepQuantityCounted).Sum(value => value.Quantity);
        return new ExactDocumentCopyReport(groups, marked);
    }

    /// <summary>
    /// Restores only entries that carry this reconciler's kind and leaves marks of other kinds.
    /// Occurrences are records, so each change replaces the list entry.
    /// </summary>
    private static void ResetPriorDecision(IEnumerable<BoqItem> items)
    {
        foreach (var item in items)
        {
            for (var index = 0; index < item.SourceOccurrences.Count; index++)
            {
                var value = item.SourceOccurrences[index];
                if (!value.MepDuplicateKind.Equals(DuplicateKind, StringComparison.OrdinalIgnoreCase)) continue;
                item.SourceOccurrences[index] = value with
                {
                    MepQuantityCounted = true,
                    MepDuplicateKind = string.Empty,
                    MepDuplicateOfSourceFingerprint = string.Empty
                };
            }
            item.MepProvenance = item.MepProvenance.Select(value => value.DuplicateKind
                .Equals(DuplicateKind, StringComparison.OrdinalIgnoreCase)
                ? value with { CountedInQuantity = true, DuplicateKind = string.Empty, DuplicateOfSourceFingerprint = string.Empty }
                : value).ToList();
        }
    }

    /// <summary>
    /// Computes a fingerprint from the file for occurrences that have a file path but no SHA-256
    /// value. A computed value that is not SHA-256 is discarded, and Apply then filters that
    /// occurrence out.
    /// </summary>
    private static void UpgradePayloadFingerprints(IEnumerable<BoqItem> items)
    {
        foreach (var item in items)
        {
            for (var index = 0; index < item.SourceOccurrences.Count; index++)
            {
                var occurrence = item.SourceOccurrences[index];
                if (IsSha256(occurrence.SourceFileFingerprint) || occurrence.SourceFile.Length == 0) continue;
                var computed = CanonicalMepItemEngine.SourceFileFingerprint(occurrence.SourceFile);
                if (IsSha256(computed)) item.SourceOccurrences[index] = occurrence with { SourceFileFingerprint = computed };
            }
        }
    }

    /// <summary>
    /// Returns false when the row is already uncounted, already has a duplicate kind, or the kept
    /// row has no fingerprint to point to. A row is therefore never marked twice or given an empty
    /// reference.
    /// </summary>
    private static bool MarkDuplicate(OccurrenceOwner duplicate, OccurrenceOwner retained)
    {
        var current = duplicate.Item.SourceOccurrences[duplicate.Index];
        if (!current.MepQuantityCounted || current.MepDuplicateKind.Length > 0) return false;
        var retainedFingerprint = SourceFingerprint(retained.Source);
        if (retainedFingerprint.Length == 0) return false;
        duplicate.Item.SourceOccurrences[duplicate.Index] = current with
        {
            MepQuantityCounted = false,
            MepDuplicateKind = DuplicateKind,
            MepDuplicateOfSourceFingerprint = retainedFingerprint
        };
        // Provenance entries that matched the row before marking are flagged the same way, which
        // keeps them in step with the occurrence.
        duplicate.Item.MepProvenance = duplicate.Item.MepProvenance.Select(value => Matches(value, current)
            ? value with
            {
                CountedInQuantity = false,
                DuplicateKind = DuplicateKind,
                DuplicateOfSourceFingerprint = retainedFingerprint
            }
            : value).ToList();
        return true;
    }

    /// <summary>
    /// A provenance entry belongs to an occurrence when their MEP source fingerprints are equal,
    /// compared case-sensitively. Otherwise it belongs when row, sheet and normalized relative path
    /// all agree.
    /// </summary>
    private static bool Matches(PersistedMepSourceProvenance provenance, SourceOccurrence source) =>
        (source.MepSourceFingerprint.Length > 0 &&
            provenance.SourceFingerprint.Equals(source.MepSourceFingerprint, StringComparison.Ordinal)) ||
        (provenance.SourceRow == source.SourceRow &&
            provenance.Sheet.Equals(source.SourceSheet, StringComparison.OrdinalIgnoreCase) &&
            NormalizePath(provenance.RelativePath).Equals(NormalizePath(source.SourceRelativePath), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The occurrence's own package id overrides the item's.
    /// </summary>
    private static string PackageId(BoqItem item, SourceOccurrence source) =>
        (source.SourceLogicalPackageId.Length > 0 ? source.SourceLogicalPackageId : item.LogicalPackageId).Trim();

    /// <summary>
    /// Fields are joined with the unit-separator character so that separate fields cannot run
    /// together into an equal key.
    /// </summary>
    private static string DocumentSetKey(OccurrenceOwner value) => string.Join('\x1F',
        value.PackageId.ToUpperInvariant(), FileName(value.Source).ToUpperInvariant(),
        value.Source.SourceFileFingerprint.ToUpperInvariant());

    private static string CorrespondenceKey(OccurrenceOwner value)
    {
        // Without a content fingerprint or a positive row, a row cannot be aligned, and the empty
        // key excludes it.
        if (value.Source.ContentFingerprint.Length == 0 || value.Source.SourceRow <= 0) return string.Empty;
        return string.Join('\x1F', value.Item.Discipline.ToString().ToUpperInvariant(),
            value.Source.SourceSheet.Trim().ToUpperInvariant(), value.Source.SourceRow,
            value.Source.ContentFingerprint.ToUpperInvariant());
    }

    /// <summary>
    /// Prefers the MEP source fingerprint and falls back to the source identity. The result may
    /// still be empty.
    /// </summary>
    private static string SourceFingerprint(SourceOccurrence value) =>
        value.MepSourceFingerprint.Length > 0 ? value.MepSourceFingerprint : value.SourceIdentity;

    /// <summary>
    /// Shortest normalized relative path among a document's occurrences, with ties broken
    /// alphabetically. The file path stands in when an occurrence has no relative path.
    /// </summary>
    private static string RelativePath(IGrouping<string, OccurrenceOwner> document) =>
        document.Select(value => NormalizePath(value.Source.SourceRelativePath.Length > 0
                ? value.Source.SourceRelativePath : value.Source.SourceFile))
            .OrderBy(value => value.Length).ThenBy(value => value, StringComparer.OrdinalIgnoreCase).First();

    private static bool ArePathAliases(string left, string right)
    {
        var leftSegments = AliasSegments(left);
        var rightSegments = AliasSegments(right);
        // Paths that are equal once wrapper segments are removed are aliases, for example "Copy
        // (2)/Proj/boq.xlsx" and "Proj/boq.xlsx".
        if (leftSegments.SequenceEqual(rightSegments, StringComparer.OrdinalIgnoreCase)) return true;
        return IsRedundantNesting(leftSegments, rightSegments) ||
            IsRedundantNesting(rightSegments, leftSegments);
    }

    // Generic extraction wrappers are not project aliases.
    private static string[] AliasSegments(string path)
    {
        return NormalizePath(path).Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(value => !GenericCopyWrapper.IsMatch(value.Trim()))
            .Select(value => value.Trim()).ToArray();
    }

    /// <summary>
    /// True when longer is shorter with its leading segments repeated in front. For [Proj, Proj,
    /// MEP, boq.xlsx] against [Proj, MEP, boq.xlsx], extra is 1, the last three segments match, and
    /// the first equals shorter's first. Extra must be below shorter's length, so a bare file name
    /// never aliases a nested path.
    /// </summary>
    private static bool IsRedundantNesting(IReadOnlyList<string> longer, IReadOnlyList<string> shorter)
    {
        var extra = longer.Count - shorter.Count;
        if (extra <= 0 || extra >= shorter.Count) return false;
        for (var index = 0; index < shorter.Count; index++)
            if (!longer[index + extra].Equals(shorter[index], StringComparison.OrdinalIgnoreCase)) return false;
        for (var index = 0; index < extra; index++)
            if (!longer[index].Equals(shorter[index], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// When Path.GetFileName throws on an invalid path, the name is empty, which excludes the
    /// occurrence in Apply.
    /// </summary>
    private static string FileName(SourceOccurrence value)
    {
        try { return Path.GetFileName(value.SourceFile.Length > 0 ? value.SourceFile : value.SourceRelativePath); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException) { return string.Empty; }
    }

    /// <summary>
    /// Backslashes become forward slashes so that Windows and POSIX forms compare equal.
    /// </summary>
    private static string NormalizePath(string value) => value.Replace('\\', '/').Trim();
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Index points into the item's SourceOccurrences so that a marked record can be written back.
    /// Source is the occurrence as it was read before marking.
    /// </summary>
    private sealed record OccurrenceOwner(BoqItem Item, int Index, SourceOccurrence Source, string PackageId);
    private sealed record SourceDocument(string FullPath, string RelativePath, OccurrenceOwner[] Occurrences);
}
