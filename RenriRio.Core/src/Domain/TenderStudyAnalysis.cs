/*
 * Holds a workbook analysis: cost import preview, suggested project name, study date with its
 * source, and counts.
 */
namespace RenriRio.Core.Domain;

public sealed record TenderStudyAnalysis(
    CostImportPreview Preview,
    string SuggestedProjectName,
    DateTimeOffset StudyDate,
    string StudyDateSource,
    string WorkbookHash,
    int SheetsAnalyzed,
    int FinalRatesDetected,
    int NeedsReview);
