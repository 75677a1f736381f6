/*
 * Builds sequential RFQ reference codes for a project, discipline and package. It also applies
 * bulk RFQ selection actions to a discipline's BOQ items.
 */
using System.Globalization;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class RfqReferenceGenerator
{
    public static string Next(ProjectState state, MepDiscipline discipline, string package)
    {
        var disciplineToken = discipline == MepDiscipline.Mechanical ? "MECH" : "ELEC";
        // Keeps only the first eight letters or digits and uppercases them, so "fire-alarm sys"
        // becomes "FIREALAR".
        var packageToken = new string((package ?? string.Empty)
            .Where(char.IsLetterOrDigit).Take(8).Select(char.ToUpperInvariant).ToArray());
        // An empty or null package falls back to the discipline token, giving a prefix such as
        // "...-MEP-ELEC-ELEC-RFQ-".
        if (packageToken.Length == 0) packageToken = disciplineToken;
        var prefix = $"PRJ-{state.ProjectId.ToString("N", CultureInfo.InvariantCulture)[..6].ToUpperInvariant()}-MEP-{disciplineToken}-{packageToken}-RFQ-";
        // Takes the highest numeric suffix among references with this prefix and adds one. A
        // suffix that does not parse counts as 0, and no match gives 1, so "...-RFQ-007" leads to
        // 8. Gaps are never refilled.
        var next = state.Rfqs
            .Where(item => item.Reference.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(item => int.TryParse(item.Reference[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty().Max() + 1;
        // The suffix is padded to at least three digits and grows past 999.
        return $"{prefix}{next:000}";
    }
}

public static class RfqSelectionManager
{
    /// <summary>
    /// Only SelectVisible and InvertVisible are limited to visible ids. The returned count covers
    /// every discipline item, including hidden ones.
    /// </summary>
    public static int Apply(IReadOnlyCollection<BoqItem> disciplineItems,
        IReadOnlySet<Guid> visibleIds, RfqSelectionAction action)
    {
        ArgumentNullException.ThrowIfNull(disciplineItems);
        ArgumentNullException.ThrowIfNull(visibleIds);
        foreach (var item in disciplineItems)
            item.SelectedForRfq = action switch
            {
                RfqSelectionAction.SelectVisible when visibleIds.Contains(item.Id) => true,
                RfqSelectionAction.SelectAll => true,
                RfqSelectionAction.InvertVisible when visibleIds.Contains(item.Id) => !item.SelectedForRfq,
                RfqSelectionAction.Clear => false,
                _ => item.SelectedForRfq
            };
        return disciplineItems.Count(item => item.SelectedForRfq);
    }
}
