/*
 * Records hold the result of resolving project documents for export: kept documents with
 * classification and evidence, excluded ones with a reason, and inspection counters.
 */
namespace RenriRio.Infrastructure.Export;

public sealed record ResolvedProjectDocument(
    string SourcePath,
    string RelativePath,
    ExportDocumentCategory Category,
    RenriRio.Core.Domain.MepDiscipline Discipline,
    decimal Confidence,
    string Evidence,
    bool ExplicitAssociation)
{
    /// <summary>Ids of the project records ("boq", "rfq", "quotation", "vendor", "study") the document belongs to.</summary>
    public IReadOnlyDictionary<string, List<Guid>> RelatedIds { get; init; } = new Dictionary<string, List<Guid>>();
}

public sealed record ExcludedExportDocument(string SourcePath, string Reason);

public sealed record ProjectDocumentResolution(
    IReadOnlyList<ResolvedProjectDocument> Documents,
    int FilesInspected,
    int CacheHits,
    int OcrDocuments)
{
    /// <summary>
    /// Defaults to an empty array, so a resolution built without setting it yields an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<ExcludedExportDocument> ExcludedDocuments { get; init; } = Array.Empty<ExcludedExportDocument>();
}
