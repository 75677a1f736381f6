/*
 * Immutable record of one captured worksheet row: identifiers, sheet position, capture status with
 * its reason, raw cells, and visibility flags that default to shown.
 */
namespace RenriRio.Core.Domain;

public sealed record CapturedSourceRow(
    string SourceRowId,
    string SourceBlockId,
    string SourceSheetId,
    string Sheet,
    int Row,
    SourceCaptureStatus Status,
    string Reason,
    IReadOnlyList<WorkbookCell> RawCellValues,
    bool IsHidden = false,
    bool SheetIsVisible = true);
