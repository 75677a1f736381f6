/*
 * Groups a BOQ item's source occurrences by package to show where the item came from. Each
 * occurrence uses its own package id and name when they are non-empty, and otherwise the item's.
 * Groups are keyed on the id and name pair, and a group with an empty name is titled "Source
 * BOQs". Entry turns each occurrence into a display row, falling back to the item's unit.
 */
namespace RenriRio.Core.UseCases;

public static class UniqueItemLocationProjection
{
    public static IReadOnlyList<UniqueItemLocationGroup> Create(RenriRio.Core.Domain.BoqItem item)
    {
        return item.SourceOccurrences
            .Select(source => new
            {
                Source = source,
                PackageId = source.SourceLogicalPackageId.Length > 0 ? source.SourceLogicalPackageId : item.LogicalPackageId,
                PackageName = source.SourceLogicalPackageName.Length > 0 ? source.SourceLogicalPackageName : item.LogicalPackageName
            })
            .GroupBy(value => (value.PackageId, value.PackageName))
            .Select(group => new UniqueItemLocationGroup(
                group.Key.PackageId,
                group.Key.PackageName.Length > 0 ? group.Key.PackageName : "Source BOQs",
                group.Select(value => Entry(
                    value.Source,
                    item.Unit)).ToArray()))
            .ToArray();
    }

    private static UniqueItemLocationEntry Entry(
        RenriRio.Core.Domain.SourceOccurrence source,
        string fallbackUnit)
    {
        // Both slash kinds become the platform separator before the folder is taken, so
        // "a\b\x.xlsx" yields folder a/b; a null result becomes empty.
        var normalizedRelative = Path.GetDirectoryName(source.SourceRelativePath.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)) ?? string.Empty;
        // Blank parts are dropped and case-insensitive repeats removed, keeping the first
        // spelling: Building "A", Zone "a", Floor "2" gives "A / 2".
        var location = string.Join(" / ", new[]
            {
                source.Building,
                source.Zone,
                source.Floor,
                source.Area
            }.Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        // Falls back from the joined location to the source folder, then to "Project root".
        var friendlyLocation = location.Length > 0
            ? location
            : normalizedRelative.Length > 0 ? normalizedRelative : "Project root";
        // The section name wins, and the sheet name is used only when the section is empty.
        var subsection = source.SourceSection.Length > 0 ? source.SourceSection : source.SourceSheet;

        return new UniqueItemLocationEntry(
            friendlyLocation,
            Path.GetFileName(source.SourceFile),
            source.SourceFile,
            subsection,
            source.SourceRow,
            source.Quantity,
            source.OriginalUnit.Length > 0 ? source.OriginalUnit : fallbackUnit,
            source);
    }
}
