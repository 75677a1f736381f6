/*
 * Immutable summary of one import batch, carrying its completion time, status and per-stage
 * counts.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Only the first thirteen values are required; later counts default to zero, ClassifierVersion to
/// empty and CompleteCapture to null.
/// </summary>
public sealed record ImportAuditReport(
    Guid ImportBatchId,
    DateTimeOffset CompletedAtUtc,
    int FilesScanned,
    int SheetsScanned,
    int ProcessedCandidateRows,
    int ValidSourceItems,
    int MappedSourceItems,
    int CanonicalItems,
    int DuplicateOccurrencesConsolidated,
    int RejectedNonItems,
    int NeedsReview,
    int FailedFiles,
    string Status,
    int MechanicalCandidates = 0,
    int ElectricalCandidates = 0,
    int DetectedConflicts = 0,
    int AutoCorrected = 0,
    int UnsafeCommits = 0,
    string ClassifierVersion = "",
    IReadOnlyList<BoqCompleteCaptureAudit>? CompleteCapture = null);
