/*
 * Declares single-item and batch analysis of UniversalBoqItem values, with the batch returning a
 * read-only list.
 */
namespace RenriRio.Core.Intelligence;

public interface IMepPricedObjectExtractor
{
    MepPricedObjectResult Analyze(UniversalBoqItem item);

    IReadOnlyList<MepPricedObjectResult> Analyze(IEnumerable<UniversalBoqItem> items);
}
