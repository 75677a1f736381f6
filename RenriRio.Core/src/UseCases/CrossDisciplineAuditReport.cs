namespace RenriRio.Core.UseCases;

/// <summary>
/// Counts of a cross-discipline import audit. AccountedItems is every trade candidate plus every
/// review row; an import with UnsafeCommits above zero must not be committed.
/// </summary>
public sealed record CrossDisciplineAuditReport(
    int MechanicalCandidates,
    int ElectricalCandidates,
    int DetectedConflicts,
    int AutoCorrected,
    int NeedsReview,
    int UnsafeCommits,
    int AccountedItems,
    string ClassifierVersion);
