namespace RenriRio.Core.UseCases;

/// <summary>
/// Carries import-time semantic evidence for one source worksheet row.
/// </summary>
public sealed record SourceImportSemanticEvidence(
    string SourceFile,
    string SourceSheet,
    int SourceRow,
    ImportSemanticEvidence Evidence);
