/*
 * Records passed between staged workbook processing stages: the loaded workbook input, a
 * first-stage name and header scan summary, and a second-stage per-sheet row sample.
 */
namespace RenriRio.Core.Intelligence;

public sealed record MepStagedWorkbookInput(
    string OriginalProjectRoot,
    string RelativePath,
    string Building,
    MepSourceFormat SourceFormat,
    bool IsStructuredSource,
    UniversalBoqWorkbook Workbook);

public sealed record MepStageOneScan(
    string RelativePath,
    bool HasPotentialBoqHeader,
    GeneralMepDiscipline NameAndHeaderDiscipline,
    int HeaderRowsExamined,
    int VisibleSheets);

public sealed record MepStageTwoSample(
    string RelativePath,
    string Sheet,
    int RowsSampled,
    GeneralMepDiscipline SampleDiscipline);
