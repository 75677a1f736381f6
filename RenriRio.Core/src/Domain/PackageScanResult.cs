/*
 * Holds the immutable outcome of one package scan: identity, root folder, timing, counters,
 * cancellation flag and the classified candidates, plus an optional tender summary, context files
 * and warnings set through init. The summary counts are computed on every read by walking
 * Candidates, so each access costs a full pass over the list.
 */
using RenriRio.Core.UseCases;

namespace RenriRio.Core.Domain;

public sealed record PackageScanResult(
    Guid ScanId,
    string ProjectName,
    string RootFolder,
    PackageMode PackageMode,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    int FoldersScanned,
    int ExcelFilesScanned,
    bool WasCancelled,
    IReadOnlyList<ScannedBoqCandidate> Candidates)
{
    /// <summary>
    /// The discipline and theme tallies below are subsets of this count, since each of them also
    /// requires IsAccepted.
    /// </summary>
    public int AcceptedCount => Candidates.Count(candidate => candidate.Classification.IsAccepted);

    /// <summary>
    /// Filters on Decision alone, not IsAccepted, so this count is independent of the accepted
    /// tallies.
    /// </summary>
    public int ReviewCount => Candidates.Count(candidate => candidate.Classification.Decision == CandidateDecision.NeedsReview);

    public int MechanicalCount => Candidates.Count(candidate => candidate.Classification.Discipline == MepDiscipline.Mechanical && candidate.Classification.IsAccepted);

    public int ElectricalCount => Candidates.Count(candidate => candidate.Classification.Discipline == MepDiscipline.Electrical && candidate.Classification.IsAccepted);

    public int MixedCount => Candidates.Count(candidate => candidate.Classification.Discipline == MepDiscipline.Mixed && candidate.Classification.IsAccepted);

    /// <summary>
    /// VisualTheme is read separately from Discipline, so theme totals need not match discipline
    /// totals.
    /// </summary>
    public int HvacThemeCount => Candidates.Count(candidate => candidate.Classification.VisualTheme == DisciplineTheme.HvacMechanical && candidate.Classification.IsAccepted);

    public int PlumbingThemeCount => Candidates.Count(candidate => candidate.Classification.VisualTheme == DisciplineTheme.Plumbing && candidate.Classification.IsAccepted);

    public int ElectricalThemeCount => Candidates.Count(candidate => candidate.Classification.VisualTheme == DisciplineTheme.Electrical && candidate.Classification.IsAccepted);

    public TenderSourceSummary? TenderSummary { get; init; }

    /// <summary>
    /// Defaults to an empty array so readers can enumerate it without a null check unless an
    /// initializer sets null.
    /// </summary>
    public IReadOnlyList<PackageFileCandidate> ContextFiles { get; init; } = Array.Empty<PackageFileCandidate>();

    public int ContextFilesOmitted { get; init; }

    public IReadOnlyList<string> DiscoveryWarnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Paths to extracted archive temp roots whose lifetime must extend past the
    /// scan (the discovery service can't dispose them before the candidate features
    /// are read). The caller owns deletion.
    /// </summary>
    public IReadOnlyList<string> RetainedArchiveRoots { get; init; } = Array.Empty<string>();
}
