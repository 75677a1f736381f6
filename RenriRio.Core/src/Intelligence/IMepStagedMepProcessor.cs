/*
 * Declares processing of extracted items and of staged workbook inputs with optional options, plus
 * a ClearCache call.
 */
namespace RenriRio.Core.Intelligence;

public interface IMepStagedMepProcessor
{
    MepExtractedProcessingResult ProcessExtracted(IEnumerable<MepExtractedItemInput> inputs);

    MepStagedProcessingResult Process(IEnumerable<MepStagedWorkbookInput> inputs, MepStagedProcessingOptions? options = null);

    void ClearCache();
}
