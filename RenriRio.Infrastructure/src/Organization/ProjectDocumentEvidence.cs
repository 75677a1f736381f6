/*
 * Holds what was read from one source file (its text, hash, read flags and init-only structural
 * details) and hands it on in two forms: a pricing index entry built by a shared index object, and
 * an organization context that merges these fields with the file's own name and extension.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;
using ExcelDataReader;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;

namespace RenriRio.Infrastructure.Organization;

/// <summary>
/// The bounded product of reading one source artifact.
/// </summary>
public sealed record ProjectDocumentEvidence(
    string Text,
    string Hash,
    bool DependencySensitive,
    bool UsedOcr,
    bool FromCache,
    string Failure = "")
{
    /// <summary>
    /// The kind is detected from Title and Text at call time, so a Title left at its empty default
    /// contributes nothing to that detection.
    /// </summary>
    public IndexedProjectDocument PricingIndex(string source) =>
        ProjectDocumentIntelligenceIndex.Shared.Index(source, Hash, Text,
            ProjectDocumentIntelligenceIndex.DetectKind(Title, Text));

    /// <summary>
    /// Stays "Metadata" unless an initializer sets another extractor.
    /// </summary>
    public string Extractor { get; init; } = "Metadata";
    public bool ProbePerformed { get; init; }
    public bool NativeTextFound { get; init; }
    public string Title { get; init; } = "";
    public string[] Headings { get; init; } = [];
    public string[] TableHeaders { get; init; } = [];
    public int[] PagesRead { get; init; } = [];
    public string Reference { get; init; } = "";
    public string Revision { get; init; } = "";
    public string[] AttachmentNames { get; init; } = [];

    /// <summary>
    /// Name and Extension come from the file metadata, while Title, headings, table headers, text,
    /// reference, revision and the OCR flag come from this evidence.
    /// </summary>
    public OrganizationDocumentContext Context(ProjectFileMetadata file, string parent) =>
        new(file.Name, file.Extension, parent, Title, Headings, TableHeaders, Text, Reference, Revision, UsedOcr);
}
