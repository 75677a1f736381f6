/*
 * Immutable positional records that hold a document's resolved classification and its placed text
 * annotations, compared by value.
 */
namespace RenriRio.Core.Domain;

public sealed record SharedDocumentResolution(
    string DocumentType,
    string Discipline,
    string System,
    string Supplier,
    string Building,
    string ProjectStage,
    string SuggestedFolder,
    string SuggestedSubfolder,
    decimal Confidence,
    string EvidenceQuote,
    string Reason,
    string Runtime);

public sealed record SharedVisionAnnotation(
    string Text,
    double X,
    double Y,
    double Width,
    double Height);

/// <summary>
/// Equality here compares the Annotations list by reference, not item by item, because records use
/// each member's default equality.
/// </summary>
public sealed record SharedVisionEvidence(
    string Runtime,
    IReadOnlyList<SharedVisionAnnotation> Annotations);
