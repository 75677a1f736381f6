/*
 * A link record pairing a source worksheet cell and formula with a target cell, a BOQ item and its
 * cached rate.
 */
namespace RenriRio.Infrastructure.Export;

internal sealed record ManagedBoqRateLink(
    string SourcePath,
    string CopyPath,
    string WorksheetPart,
    string SourceSheet,
    string SourceCell,
    string Formula,
    string TargetSheet,
    string TargetCell,
    Core.Domain.MepDiscipline Discipline,
    Guid ItemId,
    decimal CachedRate,
    string BreakdownPath = "",
    ManagedBoqAmountLink Amount = null,
    IReadOnlyList<string> InvalidatedCaches = null)
{
    /// <summary>
    /// Lets a blank cached rate be told apart from a real zero, since CachedRate cannot be null.
    /// </summary>
    public bool CachedRateIsBlank { get; init; }
}
