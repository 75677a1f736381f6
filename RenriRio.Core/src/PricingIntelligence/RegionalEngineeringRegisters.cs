/*
 * Holds the versioned project context for pricing as two immutable records. The settings record
 * carries version labels, region and authority strings, and lists of standards, requirements,
 * rules, overrides, reference exceptions and indexed documents. Each indexed document brings its
 * own requirements and standards with source details.
 */
namespace RenriRio.Core.PricingIntelligence;

/// <summary>Versioned project context used to bind unitrate offers to code/client assumptions.</summary>
public sealed record PricingBasisSettings
{
    /// <summary>
    /// Version labels default to fixed literals, so settings built without initializers still carry
    /// non-empty versions.
    /// </summary>
    public string EngineVersion { get; init; } = "A1";
    public string StandardsRegistryVersion { get; init; } = "2026.09.10";
    public string EngineeringRulesVersion { get; init; } = "A1";
    public string CountryPackVersion { get; init; } = "A1";
    /// <summary>
    /// Region, Jurisdiction and Authority default to empty strings rather than null.
    /// </summary>
    public string Region { get; init; } = "";
    public string Jurisdiction { get; init; } = "";
    public string Authority { get; init; } = "";
    /// <summary>
    /// Each instance gets its own empty list, so callers can add or iterate without null checks. A
    /// `with` copy shares these same list objects, and record equality compares list references
    /// rather than contents.
    /// </summary>
    public List<ProjectStandardSelection> Standards { get; init; } = new List<ProjectStandardSelection>();
    public List<ContextRequirement> Requirements { get; init; } = new List<ContextRequirement>();
    public List<CodeEngineeringRule> Rules { get; init; } = new List<CodeEngineeringRule>();
    public List<EngineerContextOverride> Overrides { get; init; } = new List<EngineerContextOverride>();
    public List<IndexedProjectDocument> Documents { get; init; } = new List<IndexedProjectDocument>();
    public List<EngineeringReferenceException> ReferenceExceptions { get; init; } = new List<EngineeringReferenceException>();
}

/// <summary>
/// If the caller leaves Coverage out, it defaults to a caveat saying the evidence is bounded.
/// </summary>
public sealed record IndexedProjectDocument(
    string Id,
    string Fingerprint,
    string ParserVersion,
    ProjectDocumentKind Kind,
    bool MepRelevant,
    IReadOnlyList<ContextRequirement> Requirements,
    IReadOnlyList<ProjectStandardSelection> Standards,
    string SourcePath,
    string Coverage = "Bounded source evidence; not a complete document review")
{
    /// <summary>
    /// These default to empty arrays, so a document built without them never has null review notes
    /// or page numbers.
    /// </summary>
    public IReadOnlyList<string> Review { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> SourcePages { get; init; } = Array.Empty<int>();
}
