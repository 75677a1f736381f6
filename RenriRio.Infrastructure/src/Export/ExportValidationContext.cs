using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

/// <summary>
/// What a full tender package export checked, kept with the package result and logged with the
/// project: the job and project it belongs to, the state signature, the source workbooks and every
/// BOQ row's match and link outcome.
/// </summary>
public sealed record ExportValidationContext(
    Guid JobId,
    Guid ProjectId,
    string ProjectName,
    string Signature,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<string> SourceWorkbooks,
    IReadOnlyList<OriginalBoqValidationRow> Rows,
    IReadOnlyDictionary<string, int> LinkStatusCounts,
    IReadOnlyList<string> Warnings)
{
    public static ExportValidationContext Create(Guid jobId, ProjectState state, string signature,
        IReadOnlyList<string> sourceWorkbooks, IReadOnlyList<OriginalBoqValidationRow> rows, IReadOnlyList<string> warnings)
        => new(jobId, state.ProjectId, state.ProjectName, signature, DateTimeOffset.UtcNow, [.. sourceWorkbooks], [.. rows],
            rows.GroupBy(row => row.LinkStatus, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal),
            [.. warnings]);

    /// <summary>One line for the status bar, e.g. "12 source workbook(s) · 40 Formula linked · 3 Source rate preserved".</summary>
    public static string Describe(ExportValidationContext? context) => context is null ? string.Empty : string.Join(" · ",
        new[] { $"{context.SourceWorkbooks.Count:N0} source workbook(s)" }
            .Concat(context.LinkStatusCounts.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => $"{pair.Value:N0} {pair.Key}")));
}
