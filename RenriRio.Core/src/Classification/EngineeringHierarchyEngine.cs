/*
 * Builds a tree of hierarchy levels from BOQ items, grouping items that share the same leading
 * levels. PathFor turns one item into an ordered list of levels, taking each value from the
 * engineering profile when one exists and otherwise from the item's own fields. Build computes
 * every path once and hands the rows to BuildLevel, which groups them recursively, one depth at a
 * time. The levels are grouped with their default equality.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Classification;

/// <summary>Canonical Discipline→System→Subsystem→Family→Material→Rating→Size tree.</summary>
public sealed record EngineeringHierarchyNode(
    string Kind,
    string Value,
    IReadOnlyList<EngineeringHierarchyNode> Children,
    IReadOnlyList<Guid> ItemIds);

public static class EngineeringHierarchyEngine
{
    /// <summary>The canonical integrity chain for one item. Empty
    /// Subsystem and Rating keys are removed source properties, never
    /// proof of an unresolved node.</summary>
    public static IReadOnlyList<EngineeringHierarchyLevel> PathFor(BoqItem item)
    {
        var profile = item.Engineering;
        var levels = new List<EngineeringHierarchyLevel>(8);
        Add("Discipline", item.Discipline.ToString(), levels);
        Add("System", profile?.System ?? item.System, levels);
        Add("Subsystem", profile?.Subsystem ?? "", levels);
        Add("Family", profile?.Family ?? item.ItemType, levels);
        Add("Material", profile?.Material ?? item.Material, levels);
        // Rating joins only the non-blank pressure and schedule classes, so "PN16" and "SCH40"
        // give "PN16 / SCH40". When neither is set the result is empty and Add drops the level.
        Add("Rating", string.Join(" / ",
            new[] { profile?.PressureClass, profile?.ScheduleClass }
                .Where(value => !string.IsNullOrWhiteSpace(value))), levels);
        Add("Size", item.SizeOrCapacity, levels);
        return levels;
    }

    public static IReadOnlyList<EngineeringHierarchyNode> Build(
        IEnumerable<BoqItem> items)
        => BuildLevel(items.Select(item => (item.Id, PathFor(item))).ToArray(), 0);

    private static IReadOnlyList<EngineeringHierarchyNode> BuildLevel(
        IEnumerable<(Guid Id, IReadOnlyList<EngineeringHierarchyLevel> Path)> rows, int depth)
        => rows.Where(row => row.Path.Count > depth)
            .GroupBy(row => row.Path[depth])
            .Select(group => new EngineeringHierarchyNode(
                group.Key.Kind, group.Key.Value,
                BuildLevel(group, depth + 1),
                group.Select(row => row.Id).Distinct().ToArray()))
            .ToArray();

    private static void Add(string kind, string value, ICollection<EngineeringHierarchyLevel> levels)
    {
        // Blank values, placeholder values and values already used at an earlier level (compared
        // ignoring case) are skipped. For example, a Family equal to the System adds nothing, and
        // the path gets shorter.
        if (string.IsNullOrWhiteSpace(value) || value is "GENERIC" or "Unknown" or "UNKNOWN"
            || levels.Any(level => string.Equals(
                level.Value, value, StringComparison.OrdinalIgnoreCase))) return;
        // Underscores become spaces only in the stored value.
        levels.Add(new EngineeringHierarchyLevel(kind, value.Replace('_', ' ').Trim()));
    }
}
