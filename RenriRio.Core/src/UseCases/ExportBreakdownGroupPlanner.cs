/*
 * Splits exported price breakdowns into groups of source partition ids. Plan tries its strategies
 * in a fixed order and returns the first that applies: logical packages from included items, a
 * single combined group, heading scopes inside one worksheet, one group per worksheet of one file,
 * one group per diverging folder, and otherwise the combined group. The worksheet and folder
 * splits are taken only when the pieces look like repeats of each other, either by shared item
 * description and unit keys or by matching file and sheet names. Structural group ids are hashes
 * of case-folded keys, so they do not change with letter case.
 */
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class ExportBreakdownGroupPlanner
{
    public static IReadOnlyList<ExportBreakdownGroup> Plan(ProjectState state)
    {
        // Partition data is rebuilt first when no partition rows exist or any occurrence has an
        // empty partition id, because every grouping below matches on those ids.
        if (state.SourcePartitions.Count == 0 || state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(item => item.SourceOccurrences).Any(source => source.SourcePartitionId.Length == 0))
        {
            SourcePartitionRegistry.Reconcile(state); // Compatibility path for saved projects without partition rows.
        }

        // Hidden partitions never reach an output group, and with none visible the result is
        // empty.
        var active = state.SourcePartitions
            .Where(partition => !partition.IsHidden)
            .ToArray();
        if (active.Length == 0)
        {
            return [];
        }

        var includedItems = state.MechanicalItems
            .Concat(state.ElectricalItems)
            .Where(item => item.ScopePackageIncludedInExport)
            .ToArray();
        if (includedItems.Length > 0)
        {
            // The package split is used only when every included item has a logical package id and
            // at least one occurrence; otherwise the flagged items are ignored and the structural
            // strategies below decide.
            if (includedItems.All(item => !string.IsNullOrWhiteSpace(item.LogicalPackageId) && item.SourceOccurrences.Count > 0))
            {
                var activeIds = active.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
                // An occurrence's own package id and name take precedence over the item's. Groups
                // are ordered by id, named from their first occurrence, and keep only distinct
                // active partitions, so a package with no visible partitions is dropped.
                return includedItems
                    .SelectMany(item => item.SourceOccurrences.Select(source =>
                        (Item: item, Source: source,
                         LogicalId: source.SourceLogicalPackageId.Length > 0 ? source.SourceLogicalPackageId : item.LogicalPackageId,
                         LogicalName: source.SourceLogicalPackageName.Length > 0 ? source.SourceLogicalPackageName : item.LogicalPackageName)))
                    .GroupBy(value => value.LogicalId, StringComparer.Ordinal)
                    .OrderBy(g => g.Key, StringComparer.Ordinal)
                    .Select(g => new ExportBreakdownGroup(
                        "PACKAGE-" + Id(g.Key),
                        g.First().LogicalName,
                        g.Select(value => value.Source.SourcePartitionId).Where(activeIds.Contains).Distinct(StringComparer.Ordinal).ToArray()))
                    .Where(g => g.SourcePartitionIds.Count > 0)
                    .ToArray();
            }
        }

        // An item with no occurrences cannot be placed in any partition, so everything is exported
        // as one combined group.
        if (state.MechanicalItems
            .Concat(state.ElectricalItems)
            .Any(item => item.SourceOccurrences.Count == 0))
        {
            return
            [
                new ExportBreakdownGroup(
                    "COMBINED",
                    "Price Breakdown",
                    [.. active.Select(partition => partition.Id)])
            ];
        }

        var sameWorksheetScopes = SameWorksheetScopes(state, active);
        if (sameWorksheetScopes.Count > 0)
        {
            return sameWorksheetScopes;
        }

        if (active
            .Select(partition => partition.SourceFile)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count() == 1)
        {
            var sheets = active
                .GroupBy(partition => partition.Worksheet, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A per-sheet split needs at least two sheets, a name on every sheet, and similar
            // items across the sheets.
            if (sheets.Length > 1 && sheets.All(sheet => !string.IsNullOrWhiteSpace(sheet.Key)) && RepeatedContent(state, sheets.Select(sheet => sheet.AsEnumerable())))
            {
                return sheets
                    .OrderBy(sheet => sheet.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(sheet =>
                    {
                        // The first active partition supplies the path, which works here because
                        // every active partition comes from the same file.
                        var signature = (string.IsNullOrWhiteSpace(active[0].RelativePath) ? active[0].SourceFile : active[0].RelativePath) + "|" + sheet.Key;
                        return new ExportBreakdownGroup(Id(signature), sheet.Key, [.. sheet.Select(partition => partition.Id)]);
                    })
                    .ToArray();
            }
        }

        var paths = active
            .Select(partition => DirectorySegments(partition.RelativePath, partition.SourceFile, state.RootFolder))
            .ToArray();
        // Counts the leading folder segments shared by all paths, ignoring case. For example,
        // Site/North and Site/South give common = 1.
        var common = 0;
        while (paths.All(parts => parts.Length > common) &&
               paths.Select(parts => parts[common]).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
        {
            common++;
        }

        // The branch key is the first segment after the shared prefix, which is North or South in
        // that example. A path that ends at the prefix gets an empty key and forces the combined
        // result.
        var branches = active
            .Select((partition, index) => (Partition: partition, Key: paths[index].Length > common ? paths[index][common] : string.Empty))
            .GroupBy(value => value.Key, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Every branch must hold a partition whose file name and worksheet also appear in some
        // other branch.
        var sameContent = branches.Length > 1 &&
            branches.All(branch => branch.Any(value =>
                branches.Where(other => other != branch)
                    .SelectMany(other => other)
                    .Any(other => Signature(other.Partition) == Signature(value.Partition))));
        var sameSheetContent = branches.Length > 1 && RepeatedContent(state, branches.Select(branch => branch.Select(value => value.Partition)));

        if (branches.Length < 2 || branches.Any(branch => branch.Key.Length == 0) || (!sameContent && !sameSheetContent))
        {
            return
            [
                new ExportBreakdownGroup(
                    "COMBINED",
                    "Price Breakdown",
                    [.. active.Select(partition => partition.Id)])
            ];
        }

        return branches
            .OrderBy(branch => branch.Key, StringComparer.OrdinalIgnoreCase)
            .Select(branch => new ExportBreakdownGroup(
                Id(branch.Key),
                branch.Key,
                [.. branch.Select(value => value.Partition.Id)]))
            .ToArray();
    }

    /// <summary>
    /// Returns the folder segments without the file name, so Data/North/boq.xlsx gives Data and
    /// North, and a bare file name gives none. The root-relative fallback is used only when no
    /// relative path is stored.
    /// </summary>
    private static string[] DirectorySegments(string relative, string sourceFile, string root)
    {
        var path = relative;
        if (path.Length == 0 && root.Length > 0 && Path.IsPathRooted(sourceFile))
        {
            path = Path.GetRelativePath(root, sourceFile);
        }
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 1 ? [] : parts[..^1];
    }

    private static IReadOnlyList<ExportBreakdownGroup> SameWorksheetScopes(ProjectState state, SourcePartition[] active)
    {
        // The unit separator keeps file and sheet names from running together in the key, and the
        // split applies only when all active partitions share one sheet.
        if (active.Select(p => p.SourceFile + "\u001F" + p.Worksheet).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
            return [];
        var partitions = state.SourcePartitions.Where(p => p.SourceFile.Equals(active[0].SourceFile, StringComparison.OrdinalIgnoreCase) && p.Worksheet.Equals(active[0].Worksheet, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Every partition on the sheet, hidden ones included, needs a valid row range and at least
        // two heading levels.
        if (partitions.Any(p => p.BoundaryStartRow <= 0 || p.BoundaryEndRow < p.BoundaryStartRow || p.HeadingHierarchy.Count < 2))
            return [];
        var depth = 0;
        // depth ends up as the number of leading heading levels that all partitions share.
        while (partitions.All(p => p.HeadingHierarchy.Count > depth) && partitions.Select(p => p.HeadingHierarchy[depth].Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
            depth++;
        // Each partition needs a heading at depth to bucket on and at least one level below it.
        if (partitions.Any(p => p.HeadingHierarchy.Count <= depth + 1)) return [];
        var buckets = partitions.GroupBy(p => p.HeadingHierarchy[depth].Trim(), StringComparer.OrdinalIgnoreCase).ToArray();
        if (buckets.Length < 2 || buckets.Any(b => b.Key.Length == 0)) return [];
        var patterns = buckets.Select(b => b.Select(p => string.Join('\u001F', p.HeadingHierarchy.Skip(depth + 1).Select(h => h.Trim()))).ToHashSet(StringComparer.OrdinalIgnoreCase)).ToArray();
        // Each bucket needs two or more distinct sub-heading paths, and all buckets must have the
        // same set of them.
        if (patterns.Any(p => p.Count < 2) || patterns.Skip(1).Any(p => !p.SetEquals(patterns[0]))) return [];
        var ranges = buckets.Select(b => (Min: b.Min(p => p.BoundaryStartRow), Max: b.Max(p => p.BoundaryEndRow))).OrderBy(b => b.Min).ToArray();
        // Row spans of the buckets, sorted by start, must not overlap. Spans 2–10 and 10–20 are
        // rejected because they share row 10.
        if (ranges.Zip(ranges.Skip(1)).Any(pair => pair.First.Max >= pair.Second.Min)) return [];
        // Hidden partitions are left out here, and a bucket with nothing visible yields no group.
        return buckets.Select(b => (Name: b.Key, Items: b.Where(p => !p.IsHidden).ToArray())).Where(b => b.Items.Length > 0)
            .Select(b => new ExportBreakdownGroup(Id((active[0].RelativePath.Length > 0 ? active[0].RelativePath : active[0].SourceFile) + "|" + active[0].Worksheet + "|" + b.Name), b.Name, [.. b.Items.Select(p => p.Id)])).ToArray();
    }

    /// <summary>
    /// Ignores folders, so copies of a workbook in different directories match.
    /// </summary>
    private static string Signature(SourcePartition partition) =>
        Path.GetFileName(partition.SourceFile).ToUpperInvariant() + "|" + partition.Worksheet.ToUpperInvariant();

    private static bool RepeatedContent(ProjectState state, IEnumerable<IEnumerable<SourcePartition>> groups)
    {
        // Builds a description|unit key set per group. A key that trims down to the bare separator
        // is dropped.
        var itemKeys = groups.Select(group =>
        {
            var partitionIds = group.Select(partition => partition.Id).ToHashSet(StringComparer.Ordinal);
            return state.MechanicalItems.Concat(state.ElectricalItems)
                .Where(item => item.SourceOccurrences.Any(source => partitionIds.Contains(source.SourcePartitionId)))
                .Select(item => (item.CanonicalDescription + "|" + item.Unit).Trim().ToUpperInvariant())
                .Where(key => key.Length > 1)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }).ToArray();
        if (itemKeys.Length <= 1)
            return false;
        // Every pair of groups must share at least max(2, ceil(smaller size / 2)) keys. With 5 and
        // 8 keys that is 3; a group with one key never qualifies.
        return itemKeys.Select((keys, index) => (keys, index)).All(entry => itemKeys.Where((_, otherIndex) => otherIndex != entry.index)
            .All(other => entry.keys.Count(key => other.Contains(key)) >= Math.Max(2, (int)Math.Ceiling(Math.Min(entry.keys.Count, other.Count) / 2.0))));
    }

    /// <summary>
    /// Keeps the first 16 hex characters of the SHA-256 digest of the trimmed, upper-cased key.
    /// </summary>
    private static string Id(string branch) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(branch.Trim().ToUpperInvariant())))[..16];
}
