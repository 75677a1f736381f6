/*
 * Decides how book-level source partitions are titled and ordered for browsing, reading the
 * project's import audits, candidates and mechanical and electrical items. InSourceOrder gives
 * each partition a rank by file, sheet and row, and OrderedFamilies uses the position of each
 * partition in that list as its rank. OrderedFamilies then filters family items by the hidden and
 * selected partitions and sorts them by their earliest visible occurrence.
 */
using System.IO;
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

/// <summary>
/// Deterministic presentation policy for book-level source partitions. The underlying boundaries
/// remain single-selection-safe in the domain; this class only decides how several non-overlapping
/// book partitions should be browsed and displayed together.
/// </summary>
public static class SourcePartitionPresentation
{
    /// <summary>
    /// True when any complete-capture audit for the same file (case-insensitive) has both a
    /// candidate with an explicit non-MEP exclusion and a candidate linked to a BOQ item whose
    /// final discipline is Mechanical or Electrical; a null capture counts as empty.
    /// </summary>
    public static bool IsMepFromFullBoq(ProjectState state, SourcePartition partition) =>
        state.ImportAudits.SelectMany(a => a.CompleteCapture ?? [])
            .Where(a => a.SourceFile.Equals(partition.SourceFile, StringComparison.OrdinalIgnoreCase))
            .Any(a => a.Candidates.Any(c => c.ExplicitNonMepExclusion)
                && a.Candidates.Any(c => c.BoqItemId.HasValue && c.FinalDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical));

    /// <summary>
    /// Precedence is the MEP label, then SemanticTitle, then the heading title, then the file name
    /// and worksheet joined by " · ".
    /// </summary>
    public static string Title(ProjectState state, SourcePartition partition)
    {
        var title = partition.HeadingHierarchy.LastOrDefault(h => !string.IsNullOrWhiteSpace(h)) ?? partition.Section;
        var parent = partition.HeadingHierarchy.FirstOrDefault(h => !string.IsNullOrWhiteSpace(h));
        // Headings ["Div 15", "", "Plumbing"] give "Div 15 / Plumbing"; a single heading is both
        // parent and title, so no prefix is added.
        if (!string.IsNullOrWhiteSpace(parent) && !string.Equals(parent, title, StringComparison.OrdinalIgnoreCase)) title = $"{parent} / {title}";
        if (IsMepFromFullBoq(state, partition)) return "MEP From Full BOQ" + (string.IsNullOrWhiteSpace(title) ? "" : " · " + title);
        if (!string.IsNullOrWhiteSpace(partition.SemanticTitle)) return partition.SemanticTitle;
        return !string.IsNullOrWhiteSpace(title)
            ? title
            : string.Join(" · ", new[] { Path.GetFileName(partition.SourceFile), partition.Worksheet }
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<SourcePartition> InSourceOrder(ProjectState state, IEnumerable<SourcePartition> partitions)
    {
        var occ = state.MechanicalItems.Concat(state.ElectricalItems).SelectMany(i => i.SourceOccurrences).ToArray();
        // File rank is the order of first appearance, candidates before occurrences; unknown files
        // get int.MaxValue and sort last.
        var files = state.Candidates.Select(c => c.File.FullPath).Concat(occ.Select(s => s.SourceFile))
            .Distinct(StringComparer.OrdinalIgnoreCase).Select((file, index) => (file, index))
            .ToDictionary(x => x.file, x => x.index, StringComparer.OrdinalIgnoreCase);
        // The unit separator keeps file and sheet apart in one key, so sheets with the same name
        // in different files stay distinct.
        var sheets = occ.Select(s => s.SourceFile + "\u001F" + s.SourceSheet).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((sheet, index) => (sheet, index)).ToDictionary(x => x.sheet, x => x.index, StringComparer.OrdinalIgnoreCase);
        return partitions.OrderBy(p => files.GetValueOrDefault(p.SourceFile, int.MaxValue))
            .ThenBy(p => sheets.GetValueOrDefault(p.SourceFile + "\u001F" + p.Worksheet, int.MaxValue))
            .ThenBy(p => p.BoundaryStartRow > 0 ? p.BoundaryStartRow : p.FirstRow).ToArray();
    }

    public static IReadOnlyList<TenderFamilyGroup> OrderedFamilies(IReadOnlyList<TenderFamilyGroup> families,
        IReadOnlyList<SourcePartition> partitions, string? selected, IReadOnlySet<string> hidden)
    {
        // Ranks come from the list's position; duplicate Ids make ToDictionary throw.
        var ranks = partitions.Select((p, rank) => (p.Id, rank)).ToDictionary(x => x.Id, x => x.rank);
        (int file, int row) FirstPosition(BoqItem item) => item.SourceOccurrences
            .Where(s => !hidden.Contains(s.SourcePartitionId) && (selected is null || selected == s.SourcePartitionId))
            .Select(s => (Rank: ranks.GetValueOrDefault(s.SourcePartitionId, int.MaxValue), s.SourceRow))
            .OrderBy(p => p).DefaultIfEmpty((int.MaxValue, int.MaxValue)).First();
        // Items without occurrences survive only when no partition is selected; families left
        // empty are dropped and the rest ordered by their earliest item.
        return families.Select(f => f with
        {
            Items = f.Items.Where(item => item.SourceOccurrences.Count == 0 ? selected is null : item.SourceOccurrences.Any(s =>
                    !hidden.Contains(s.SourcePartitionId)
                    && (selected is null || selected == s.SourcePartitionId))).OrderBy(FirstPosition).ToArray()
        }).Where(f => f.Items.Count > 0).OrderBy(f => f.Items.Select(FirstPosition).Min()).ToArray();
    }
}
