/*
 * Describes a synchronous analyser that exposes its runtime, model version, approximate size and
 * availability, with document and region analysis both returning LocalDocumentIntelligenceResult.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface ILocalDocumentIntelligence
{
    string Runtime { get; }

    string ModelVersion { get; }

    long ApproximateModelSizeBytes { get; }

    bool IsAvailable { get; }

    LocalDocumentIntelligenceResult AnalyzeDocument(LocalDocumentContext context);

    LocalDocumentIntelligenceResult AnalyzeRegion(LocalDocumentContext context);
}
