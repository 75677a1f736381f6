using System.Collections.Generic;

namespace RenriRio.Core.Domain;

/// <summary>Normalized view of an Excel workbook after capture.</summary>
/// <param name="SourcePath">Absolute path to the source workbook.</param>
/// <param name="Sheets">Captured worksheets in workbook order.</param>
/// <param name="FailureReason">Optional failure reason when the workbook could not be captured.</param>
/// <param name="CaptureIssues">Non-fatal capture issues encountered while reading the workbook.</param>
public sealed record WorkbookData(
    string SourcePath,
    IReadOnlyList<WorkbookSheetData> Sheets,
    string? FailureReason = null,
    IReadOnlyList<string>? CaptureIssues = null)
{
    /// <summary>Gets whether the workbook was captured without a failure reason.</summary>
    public bool Succeeded => string.IsNullOrWhiteSpace(FailureReason);
}
