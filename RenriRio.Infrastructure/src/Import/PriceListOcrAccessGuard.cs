using RenriRio.Core.Domain;

namespace RenriRio.Infrastructure.Import;

/// <summary>
/// Restricts OCR to controlled pricing and project-export classification extraction rather than
/// accepting arbitrary office documents as backdoor authority inputs.
/// </summary>
public static class PriceListOcrAccessGuard
{
    public static void Demand(DocumentIngestionPurpose purpose)
    {
        // Only these purposes may run extraction: the price-list imports (the cost database's
        // preview and folder batch) and the classification exports. Any other value, including one
        // added later, is refused.
        var allowed = purpose is DocumentIngestionPurpose.MaterialPriceList
            or DocumentIngestionPurpose.PriceImport or DocumentIngestionPurpose.CommercialPriceBatch
            or DocumentIngestionPurpose.GraphicClassificationExport
            or DocumentIngestionPurpose.GraphicClassificationVerification
            or DocumentIngestionPurpose.GraphicFindingCommentMirror;
        if (!allowed)
            throw new UnauthorizedAccessException($"Document OCR is restricted to approved pricing or project-export classification workflows. Access denied for {purpose}.");
    }
}
