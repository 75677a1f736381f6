/*
 * Defines the values the discipline detector exchanges: the inputs that describe a workbook and
 * its items, the weighted signals produced along the way, and the final classification with its
 * confidence and reasons.
 */
namespace RenriRio.Core.Intelligence;

/// <summary>
/// MixedMep means Mechanical and Electrical content are both substantial; Uncertain means the
/// evidence passed no threshold.
/// </summary>
public enum GeneralMepDiscipline { Mechanical, Electrical, MixedMep, NonMep, Uncertain }
public enum DisciplineDetectionLevel { Workbook, Sheet, Section, Item }

public enum DisciplineSignalSource
{
    FullFilePath, FolderPath, FileName, WorkbookName, SheetName, WorkbookTitle, VisibleTableHeader,
    FirstRows, SectionHeader, ItemDescription, CorrelatedUnit, SurroundingContext,
    CivilTerminology, ArchitecturalTerminology, TechnicalPattern, DescriptionSimilarity, AdjacentContinuity
}

/// <summary>
/// Weight is a raw, unbounded score that is summed per discipline. IsContentConfirmation separates
/// content evidence from naming evidence, and only content can decide Mechanical or Electrical.
/// </summary>
public sealed record DisciplineDetectionSignal(
    DisciplineSignalSource Source,
    GeneralMepDiscipline Supports,
    double Weight,
    bool IsContentConfirmation,
    string MatchedValue,
    string Reason,
    int SourceIndex = -1,
    MepEvidenceStrength? Strength = null,
    MepTermLanguage Language = MepTermLanguage.Neutral)
{
    /// <summary>
    /// Only Mechanical and Electrical map to a terminology domain. NonMep and Uncertain both map to
    /// MepContainer.
    /// </summary>
    public MepTerminologyDomain TerminologyDomain => Supports switch
    {
        GeneralMepDiscipline.Mechanical => MepTerminologyDomain.Mechanical,
        GeneralMepDiscipline.Electrical => MepTerminologyDomain.Electrical,
        _ => MepTerminologyDomain.MepContainer
    };
}

/// <summary>
/// Unit is optional, and a null or blank unit adds no evidence.
/// </summary>
public sealed record MepDisciplineItemEvidence(
    string Description, string? Unit, IReadOnlyList<string> SurroundingContext);

public sealed record MepDisciplineDetectionContext(
    string FullFilePath,
    string FolderPath,
    string FileName,
    string WorkbookName,
    IReadOnlyList<string>? SheetNames,
    IReadOnlyList<string>? VisibleTableHeaders,
    IReadOnlyList<string>? FirstRows,
    IReadOnlyList<string>? SectionHeaders,
    IReadOnlyList<MepDisciplineItemEvidence>? Items,
    IReadOnlyList<string>? SurroundingContext,
    DisciplineDetectionLevel Level);

/// <summary>
/// The probability fields hold raw weight sums, not values between 0 and 1. Ambiguous is true
/// exactly when Discipline is Uncertain.
/// </summary>
public sealed record GeneralMepDisciplineResult(
    GeneralMepDiscipline Discipline,
    double Confidence,
    string PrimaryReason,
    IReadOnlyList<DisciplineDetectionSignal> DetectionSignals,
    DisciplineDetectionLevel Level,
    double MechanicalProbability,
    double ElectricalProbability,
    double NonMepProbability,
    bool Ambiguous,
    string Version = GeneralMepDisciplineDetector.Version);
