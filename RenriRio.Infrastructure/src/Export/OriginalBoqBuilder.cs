/*
 * Records that the original BoQ export passes around: a sheet per discipline, validation rows for
 * each source row, the combined build result and sheet layout data.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Export;

internal sealed record OriginalBoqTab(
    MepDiscipline Discipline,
    XlsxSheet Sheet);

public sealed record OriginalBoqValidationRow(
    string SourceFile,
    string SourceSheet,
    int SourceRow,
    string Discipline,
    string Description,
    string MatchStatus,
    string LinkStatus,
    string Notes)
{
    /// <summary>
    /// Set through init outside the positional parameters, and empty unless assigned.
    /// </summary>
    public string SourcePath { get; init; } = "";
}

internal sealed record OriginalBoqBuildResult(
    IReadOnlyList<OriginalBoqTab> Sheets,
    IReadOnlyList<OriginalBoqValidationRow> Validation);

internal sealed record OriginalBoqLayout(
    IReadOnlyDictionary<int, double> ColumnWidths,
    IReadOnlyDictionary<int, double> RowHeights,
    IReadOnlyList<string> MergeRanges,
    int FreezeRows,
    bool ShowGridLines);
