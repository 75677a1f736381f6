/*
 * Holds the text and structure pulled from one document, and the classification decision made for
 * it, which can be turned into a ConstructionDocumentAssessment.
 */
namespace RenriRio.Core.Domain;

public sealed record OrganizationDocumentContext(
    string Filename,
    string Extension,
    string ParentPath,
    string Title,
    IReadOnlyList<string> Headings,
    IReadOnlyList<string> TableHeaders,
    string Text,
    string Reference = "",
    string Revision = "",
    bool Scanned = false);

public sealed record OrganizationDocumentDecision(
    string DocumentType,
    string Discipline,
    string Subtype,
    string Status,
    string Stage,
    string RecommendedFolder,
    decimal Confidence,
    IReadOnlyList<string> Evidence,
    string InferenceRuntime = "",
    bool ModelUsed = false,
    string FallbackReason = "",
    string System = "",
    string Supplier = "",
    string Building = "",
    string SuggestedSubfolder = "",
    bool ModelAttempted = false)
{
    /// <summary>
    /// A new object is built on each read; evidence items are joined with semicolons, and the
    /// seventh argument is true only when Confidence is strictly below 0.70, so 0.69 gives true and
    /// 0.70 gives false.
    /// </summary>
    public ConstructionDocumentAssessment Assessment => new(
        RecommendedFolder,
        Discipline,
        "",
        Stage,
        Confidence,
        false,
        Confidence < 0.70m,
        string.Join("; ", Evidence),
        Subtype);
}
