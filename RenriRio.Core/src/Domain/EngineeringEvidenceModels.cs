/*
 * Defines three immutable records for engineering evidence: a discovered document with its
 * relevance score, fingerprint and file metadata; the result of a discovery pass, which lists
 * documents, counts inspected files and flags truncation with warnings; and a reference that ties
 * evidence to a document by path and fingerprint, with a locator, level and confidence. Each
 * record has an explicit constructor, init-only properties and a Deconstruct in the same order.
 * Callers can therefore build them, copy them with `with`, and deconstruct them positionally.
 */
namespace RenriRio.Core.Domain;

public sealed record EngineeringEvidenceDocument
{
    /// <summary>
    /// ExplicitLink defaults to false, so a caller passing only the nine required values gets a
    /// document not marked as explicitly linked. All values, RelevanceScore included, are stored
    /// without range checks.
    /// </summary>
    public EngineeringEvidenceDocument(
        string FilePath,
        string RelativePath,
        string Extension,
        EngineeringDocumentKind Kind,
        double RelevanceScore,
        string RelevanceReason,
        string MetadataFingerprint,
        long FileSize,
        DateTimeOffset ModifiedAtUtc,
        bool ExplicitLink = false)
    {
        this.FilePath = FilePath;
        this.RelativePath = RelativePath;
        this.Extension = Extension;
        this.Kind = Kind;
        this.RelevanceScore = RelevanceScore;
        this.RelevanceReason = RelevanceReason;
        this.MetadataFingerprint = MetadataFingerprint;
        this.FileSize = FileSize;
        this.ModifiedAtUtc = ModifiedAtUtc;
        this.ExplicitLink = ExplicitLink;
    }

    public string FilePath { get; init; }

    public string RelativePath { get; init; }

    public string Extension { get; init; }

    public EngineeringDocumentKind Kind { get; init; }

    public double RelevanceScore { get; init; }

    public string RelevanceReason { get; init; }

    public string MetadataFingerprint { get; init; }

    public long FileSize { get; init; }

    public DateTimeOffset ModifiedAtUtc { get; init; }

    public bool ExplicitLink { get; init; }

    /// <summary>
    /// Mirrors the constructor order with ExplicitLink last; keep the two lists aligned when adding
    /// a property.
    /// </summary>
    public void Deconstruct(
        out string FilePath,
        out string RelativePath,
        out string Extension,
        out EngineeringDocumentKind Kind,
        out double RelevanceScore,
        out string RelevanceReason,
        out string MetadataFingerprint,
        out long FileSize,
        out DateTimeOffset ModifiedAtUtc,
        out bool ExplicitLink)
    {
        FilePath = this.FilePath;
        RelativePath = this.RelativePath;
        Extension = this.Extension;
        Kind = this.Kind;
        RelevanceScore = this.RelevanceScore;
        RelevanceReason = this.RelevanceReason;
        MetadataFingerprint = this.MetadataFingerprint;
        FileSize = this.FileSize;
        ModifiedAtUtc = this.ModifiedAtUtc;
        ExplicitLink = this.ExplicitLink;
    }
}

public sealed record EngineeringEvidenceDiscoveryResult
{
    /// <summary>
    /// FilesInspected is stored apart from Documents, and nothing here ties it to Documents.Count
    /// or checks either value.
    /// </summary>
    public EngineeringEvidenceDiscoveryResult(
        IReadOnlyList<EngineeringEvidenceDocument> Documents,
        int FilesInspected,
        bool Truncated,
        IReadOnlyList<string> Warnings)
    {
        this.Documents = Documents;
        this.FilesInspected = FilesInspected;
        this.Truncated = Truncated;
        this.Warnings = Warnings;
    }

    /// <summary>
    /// Record equality compares Documents and Warnings by reference, so two results with equal but
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<EngineeringEvidenceDocument> Documents { get; init; }

    public int FilesInspected { get; init; }

    public bool Truncated { get; init; }

    public IReadOnlyList<string> Warnings { get; init; }

    public void Deconstruct(
        out IReadOnlyList<EngineeringEvidenceDocument> Documents,
        out int FilesInspected,
        out bool Truncated,
        out IReadOnlyList<string> Warnings)
    {
        Documents = this.Documents;
        FilesInspected = this.FilesInspected;
        Truncated = this.Truncated;
        Warnings = this.Warnings;
    }
}

public sealed record EngineeringEvidenceReference
{
    /// <summary>
    /// EngineerValidated defaults to false and GeometryPages to null, so a reference built from the
    /// six required values is unvalidated and carries no page list.
    /// </summary>
    public EngineeringEvidenceReference(
        string DocumentPath,
        string DocumentFingerprint,
        string Locator,
        string Description,
        EngineeringEvidenceLevel Level,
        double Confidence,
        bool EngineerValidated = false,
        IReadOnlyList<int>? GeometryPages = null,
        string ScaleFingerprint = "")
    {
        this.DocumentPath = DocumentPath;
        this.DocumentFingerprint = DocumentFingerprint;
        this.Locator = Locator;
        this.Description = Description;
        this.Level = Level;
        this.Confidence = Confidence;
        this.EngineerValidated = EngineerValidated;
        this.GeometryPages = GeometryPages;
        this.ScaleFingerprint = ScaleFingerprint;
    }

    /// <summary>
    /// DocumentPath and DocumentFingerprint are plain strings with no link to an
    /// EngineeringEvidenceDocument instance. Nothing here checks them against a discovered
    /// document's FilePath or MetadataFingerprint.
    /// </summary>
    public string DocumentPath { get; init; }

    public string DocumentFingerprint { get; init; }

    public string Locator { get; init; }

    public string Description { get; init; }

    public EngineeringEvidenceLevel Level { get; init; }

    public double Confidence { get; init; }

    public bool EngineerValidated { get; init; }

    public IReadOnlyList<int>? GeometryPages { get; init; }

    public string ScaleFingerprint { get; init; }

    /// <summary>
    /// Returns values in constructor order, so positional patterns and deconstruction assignments
    /// line up with the construction arguments.
    /// </summary>
    public void Deconstruct(
        out string DocumentPath,
        out string DocumentFingerprint,
        out string Locator,
        out string Description,
        out EngineeringEvidenceLevel Level,
        out double Confidence,
        out bool EngineerValidated,
        out IReadOnlyList<int>? GeometryPages,
        out string ScaleFingerprint)
    {
        DocumentPath = this.DocumentPath;
        DocumentFingerprint = this.DocumentFingerprint;
        Locator = this.Locator;
        Description = this.Description;
        Level = this.Level;
        Confidence = this.Confidence;
        EngineerValidated = this.EngineerValidated;
        GeometryPages = this.GeometryPages;
        ScaleFingerprint = this.ScaleFingerprint;
    }
}
