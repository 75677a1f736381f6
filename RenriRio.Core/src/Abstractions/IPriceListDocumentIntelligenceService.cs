/*
 * Declares one asynchronous file analysis that takes a cost source type and an ingestion purpose,
 * with optional progress reporting and cancellation.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface IPriceListDocumentIntelligenceService
{
    Task<PriceListDocumentAnalysis> AnalyzeAsync(
        string sourceFile,
        CostSourceType sourceType,
        DocumentIngestionPurpose purpose,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}
