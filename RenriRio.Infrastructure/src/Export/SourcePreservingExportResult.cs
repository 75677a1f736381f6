/*
 * Reports written files, validation rows and the linked-row count from a source-preserving export.
 */
namespace RenriRio.Infrastructure.Export;

internal sealed record SourcePreservingExportResult(
    IReadOnlyList<string> Files,
    IReadOnlyList<OriginalBoqValidationRow> Validation,
    int LinkedRows);
