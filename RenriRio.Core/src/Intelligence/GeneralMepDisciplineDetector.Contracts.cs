/*
 * Declares discipline values, detection levels and signal sources, plus a synchronous detector
 * that turns a detection context into one result. Values follow declaration order, so Plumbing (6)
 * sits after NonMep and Conflicting.
 */
namespace RenriRio.Core.Intelligence;

public enum GeneralMepDiscipline { Mechanical, Electrical, MixedMep, NonMep, Uncertain, Conflicting, Plumbing }
public enum DisciplineDetectionLevel { Workbook, Sheet, Item }

public enum DisciplineSignalSource
{
    FolderPath,
    FileName,
    WorkbookName,
    SheetName,
    VisibleTableHeader,
    SectionHeader,
    ItemDescription,
    EngineeringTerminology,
    TechnicalPattern,
    CorrelatedUnit,
    SurroundingContext,
    CivilTerminology,
    ArchitecturalTerminology
}

public interface IGeneralMepDisciplineDetector
{
    GeneralMepDisciplineResult Detect(MepDisciplineDetectionContext context);
}
