/*
 * Builds an asynchronous, cancellable import preview for one source file of a given cost source
 * type.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Abstractions;

public interface ICostImportPreviewService
{
    Task<CostImportPreview> BuildPreviewAsync(
        string sourceFile,
        CostSourceType sourceType,
        CancellationToken cancellationToken = default);
}
