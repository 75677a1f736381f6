/*
 * Derives the department and system label for grouping a BOQ item, with each level taken from the
 * first usable field in a fixed priority list, unless a hierarchy override is set.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public sealed record TenderDepartment(string Department, string System)
{
    /// <summary>
    /// System is dropped when it normalizes to the same value as Department.
    /// </summary>
    public string Display => string.Join(" › ",
        new[] { Department, System }.Where(value => value.Length > 0)
            .DistinctBy(EngineeringItemUnderstanding.Normalize, StringComparer.Ordinal));
}

public static class TenderDepartmentOrganization
{
    public static TenderDepartment For(BoqItem item)
    {
        var divisionKey = EngineeringItemUnderstanding.Normalize(item.Division);
        // Division counts only when a source heading normalizes to it.
        var division = divisionKey.Length > 0 && item.SourceOccurrences.Any(source =>
            source.OriginalHierarchy?.Any(heading => EngineeringItemUnderstanding.Normalize(heading) == divisionKey) == true)
                ? item.Division
                : "";
        var department = Coalesce(division, item.Engineering?.System, item.System);
        var system = Coalesce(item.Engineering?.Subsystem, item.MepSystem, item.System, item.Section);
        return new TenderDepartment(department, system);
    }

    public static string Display(BoqItem item) =>
        EngineeringOverrideService.Value(item, EngineeringOverrideField.Hierarchy) ?? For(item).Display;

    /// <summary>
    /// Skips blank values, values over 140 characters, and "Unknown" or "GENERIC"; "FIRE_ALARM"
    /// becomes "FIRE ALARM", and "" is returned if nothing qualifies.
    /// </summary>
    internal static string Coalesce(params string?[] values) => values.Where(value =>
            !string.IsNullOrWhiteSpace(value) && value.Length <= 140 &&
            !value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) &&
            !value.Equals("GENERIC", StringComparison.OrdinalIgnoreCase))
        .Select(value => value!.Replace('_', ' ').Trim()).FirstOrDefault() ?? "";
}
