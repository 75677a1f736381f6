/*
 * Immutable records carry the data for MEP discipline detection: a context bundling name-based and
 * content evidence at a given detection level, individual weighted signals, and a result combining
 * the chosen discipline with its per-category scores.
 */
namespace RenriRio.Core.Intelligence;

/// <summary>
/// Every list defaults to null rather than an empty list, so callers can omit any evidence source;
/// strings default to empty.
/// </summary>
public sealed record MepDisciplineDetectionContext(
    DisciplineDetectionLevel Level,
    string FolderPath = "",
    string FileName = "",
    string WorkbookName = "",
    IReadOnlyList<string>? SheetNames = null,
    IReadOnlyList<string>? VisibleTableHeaders = null,
    IReadOnlyList<string>? SectionHeaders = null,
    IReadOnlyList<MepDisciplineItemEvidence>? Items = null,
    IReadOnlyList<string>? SurroundingContext = null);

/// <summary>
/// SourceIndex defaults to -1 and TerminologyStrength to null when the caller doesn't supply them.
/// </summary>
public sealed record DisciplineDetectionSignal(
    DisciplineSignalSource Source,
    GeneralMepDiscipline Supports,
    double Weight,
    bool IsContentConfirmation,
    string MatchedValue,
    string Reason,
    int SourceIndex = -1,
    MepEvidenceStrength? TerminologyStrength = null,
    MepTermLanguage Language = MepTermLanguage.Neutral);

/// <summary>
/// Holds the chosen discipline and confidence alongside separate mechanical, electrical and non-MEP
/// scores, plus the signals behind them.
/// </summary>
public sealed record GeneralMepDisciplineResult(
    GeneralMepDiscipline DetectedDiscipline,
    double DisciplineConfidence,
    string DisciplineReason,
    IReadOnlyList<DisciplineDetectionSignal> DetectionSignals,
    DisciplineDetectionLevel Level,
    double MechanicalScore,
    double ElectricalScore,
    double NonMepScore,
    bool RequiresDeeperContentAnalysis,
    string DetectorVersion);
