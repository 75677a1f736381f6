/*
 * Immutable records and an init-only class describe one catalogued installation item: its
 * classification strings, localized texts, ordered steps and checks, crew, risks, loadings, tests
 * and references. Every member starts as an empty string, an empty collection or a curated status,
 * so an object initializer can set only what it knows.
 */
namespace RenriRio.Core.Domain;

/// <summary>
/// Order is a plain value; this record enforces neither uniqueness nor sequence.
/// </summary>
public sealed record KnowledgeInstallationStep(
    int Order,
    LocalizedText Text);

public sealed record KnowledgeCrewRole(
    LocalizedText Role,
    decimal Quantity);

public sealed record KnowledgeRisk(
    KnowledgeRiskLevel Level,
    LocalizedText Text);

public sealed record KnowledgeInspectionCheck(
    int Order,
    LocalizedText Text);

/// <summary>
/// Applicability and Quality default to Included and Curated, so a three-argument construction
/// yields an included, curated loading.
/// </summary>
public sealed record KnowledgeLoading(
    string Category,
    LocalizedText Label,
    LocalizedText Value,
    KnowledgeApplicability Applicability = KnowledgeApplicability.Included,
    KnowledgeVerificationStatus Quality = KnowledgeVerificationStatus.Curated);

public sealed record KnowledgeTest(
    LocalizedText Name,
    LocalizedText Method);

public sealed record KnowledgeReference(
    LocalizedText Title,
    string Url,
    LocalizedText Note);

/// <summary>
/// Init-only properties can't be reassigned after construction, so a change needs a new instance.
/// </summary>
public sealed class KnowledgeItem
{
    public string Id { get; init; } = string.Empty;
    public MepDiscipline Discipline { get; init; }
    public string ItemType { get; init; } = string.Empty;
    public string Material { get; init; } = string.Empty;
    public string System { get; init; } = string.Empty;
    public string ParentFamilyId { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Subsystem { get; init; } = string.Empty;
    /// <summary>
    /// Each instance builds its own empty LocalizedText from two empty strings.
    /// </summary>
    public LocalizedText Name { get; init; } = new(string.Empty, string.Empty);
    public LocalizedText Description { get; init; } = new(string.Empty, string.Empty);
    public string Unit { get; init; } = string.Empty;
    public string VisualAssetId { get; init; } = string.Empty;
    public IReadOnlyList<KnowledgeInstallationStep> Steps { get; init; } = [];
    public IReadOnlyList<KnowledgeCrewRole> Crew { get; init; } = [];
    public LocalizedText Productivity { get; init; } = new(string.Empty, string.Empty);
    public LocalizedText ProductivityBasis { get; init; } = new(string.Empty, string.Empty);
    public IReadOnlyList<KnowledgeRisk> Risks { get; init; } = [];
    public IReadOnlyList<KnowledgeInspectionCheck> Checks { get; init; } = [];
    public IReadOnlyList<KnowledgeLoading> Loadings { get; init; } = [];
    public IReadOnlyList<KnowledgeTest> Tests { get; init; } = [];
    public IReadOnlyList<KnowledgeReference> References { get; init; } = [];
    public IReadOnlyList<LocalizedText> EstimationChecks { get; init; } = [];
    /// <summary>
    /// A new item counts as curated engineering and curated verification unless both are
    /// overridden.
    /// </summary>
    public KnowledgeSourceLevel SourceLevel { get; init; } = KnowledgeSourceLevel.CuratedEngineering;
    public KnowledgeVerificationStatus VerificationStatus { get; init; } = KnowledgeVerificationStatus.Curated;
    /// <summary>
    /// These four are arrays, so their elements can still change after construction.
    /// </summary>
    public string[] EngineeringFamilyIds { get; init; } = [];
    public string[] TechnicalParameterKeys { get; init; } = [];
    public string[] SupplierCategoryIds { get; init; } = [];
    public string[] WorkStages { get; init; } = [];
}
