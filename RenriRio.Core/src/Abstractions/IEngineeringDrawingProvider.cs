using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

/// <summary>
/// Optional DWG/RVT summary adapter. Providers must be read-only, cancellation-aware and must
/// not mutate the source file. Missing runtimes are represented as warnings; Revit integration is
/// deliberately limited to an already-open active document and never switches documents.
/// </summary>
public interface IEngineeringDrawingProvider
{
    /// <summary>
    /// Supports is checked per file extension before ReadAsync is called.
    /// </summary>
    string Name { get; }
    bool Supports(string extension);

    /// <summary>
    /// Returns a snapshot even when a runtime is missing, with that reported as a warning.
    /// </summary>
    Task<EngineeringDrawingSnapshot> ReadAsync(
        EngineeringDrawingReadRequest request,
        CancellationToken cancellationToken = default);
}
