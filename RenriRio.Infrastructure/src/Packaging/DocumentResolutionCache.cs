/*
 * Pairs a manifest id and project signature with a document resolution.
 */
namespace RenriRio.Infrastructure.Packaging;

internal sealed record class DocumentResolutionCache(
    string ManifestId,
    string ProjectSignature,
    RenriRio.Infrastructure.Export.ProjectDocumentResolution Resolution);
