using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

/// <summary>
/// Result of reading one price-list file: the <see cref="CostImportPreview"/>
/// plus the counts of rows that need review and rows that were rejected.
/// </summary>
internal sealed record PriceListExtraction(
    CostImportPreview Preview,
    int NeedsReview,
    int RejectedRows);
