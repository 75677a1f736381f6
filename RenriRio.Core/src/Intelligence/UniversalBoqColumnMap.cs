/*
 * Immutable records describe a table's header rows and column positions, the sheet region it
 * spans, and each extracted row with normalized text and detected discipline.
 */
namespace RenriRio.Core.Intelligence;

/// <summary>
/// Column index for each field, with the header row span it came from and a confidence score.
/// </summary>
public sealed record UniversalBoqColumnMap(
    int HeaderStartRow,
    int HeaderEndRow,
    int ItemCodeColumn,
    int DescriptionColumn,
    int UnitColumn,
    int QuantityColumn,
    int RateColumn,
    int AmountColumn,
    double Confidence,
    IReadOnlyList<string> VisibleHeaderText);

/// <summary>
/// Ties one sheet's header and data row range to its column map.
/// </summary>
public sealed record UniversalBoqTable(
    string Sheet,
    int HeaderStartRow,
    int HeaderEndRow,
    int FirstDataRow,
    int LastDataRow,
    UniversalBoqColumnMap Columns);

/// <summary>
/// One extracted row; SourceOriginallyHidden is false unless the caller sets it.
/// </summary>
public sealed record UniversalBoqItem(
    string Workbook,
    string Sheet,
    int SourceRow,
    string ItemCode,
    string RawDescription,
    string NormalizedDescription,
    string Unit,
    string NormalizedUnit,
    decimal Quantity,
    string ParentSection,
    string ParentSubsection,
    GeneralMepDiscipline DetectedDiscipline,
    double DisciplineConfidence,
    string DisciplineReason,
    IReadOnlyList<DisciplineDetectionSignal> DetectionSignals,
    string SourcePath,
    bool SourceOriginallyHidden = false);
