/*
 * Immutable record holding the inputs for one package export: a checkpoint path, an optional
 * manifest and document resolution, a flag allowing signature invalidation, and init-only
 * synchronization details.
 */
using RenriRio.Infrastructure.Packaging;

namespace RenriRio.Infrastructure.Export;

public sealed record PackageExportContext(
    string CheckpointPath,
    PackageManifest? Manifest = null,
    ProjectDocumentResolution? Resolution = null,
    bool AllowSignatureInvalidation = false)
{
    public bool IsSynchronization { get; init; }
    public IReadOnlyList<PackageManifest>? SourceManifests { get; init; }
    public string? ParentProjectName { get; init; }
}
