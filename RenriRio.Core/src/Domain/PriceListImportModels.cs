/*
 * Pairs a cost import preview with a price-list import summary of counts, hash and duration.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// The final parameter defaults to zero, so callers that omit it report no AI-assisted rows.
/// </summary>
public sealed record PriceListDocumentSummary(
    PriceListDocumentType DocumentType,
    string Provider,
    int PagesProcessed,
    int RowsDetected,
    int HighConfidence,
    int NeedsReview,
    int RejectedRows,
    string DocumentHash,
    TimeSpan Duration,
    int AiAssistedRows = 0);

public sealed record PriceListDocumentAnalysis(
    CostImportPreview Preview,
    PriceListDocumentSummary Summary);
