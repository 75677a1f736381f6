/*
 * Holds an external BOQ export's outcome, plus optional callbacks for regenerating and recording
 * repaired copies.
 */
namespace RenriRio.Infrastructure.Export;

internal sealed record ExternalBoqExportResult(
    IReadOnlyList<string> Files,
    IReadOnlyList<OriginalBoqValidationRow> Validation,
    int LinkedRows,
    IReadOnlyDictionary<string, string> SourceCopies,
    IReadOnlyList<ManagedBoqRateLink> ManagedLinks)
{
    internal Func<string, string, ExternalBoqExportResult>? RegenerateCopy { get; init; }
    /// <summary>
    /// Stays mutable after construction; keys differing only in letter case share one entry.
    /// </summary>
    internal Dictionary<string, string> VerifiedBinaryCopies { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    internal Action<string, string>? RecordRepairedCopy { get; init; }
}
