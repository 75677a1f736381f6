/*
 * Init-only record for one saved analysis of a project, holding its template snapshot, context
 * keys, driver values, locale, source BoqIds, overrides and revision, all set through object
 * initializers.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.Analysis;

public sealed record ProjectAnalysisInstance
{
    /// <summary>
    /// Defaults to null with the warning suppressed, so every initializer must assign a snapshot
    /// before it is read.
    /// </summary>
    public AnalysisTemplateVersion TemplateSnapshot { get; init; } = null!;

    public string SavedSourceContext { get; init; } = "";
    public string PricingContextFingerprint { get; init; } = "";
    public string TechnicalContextKey { get; init; } = "";

    /// <summary>
    /// A with-expression copy shares these collection instances with the original, because records
    /// copy references shallowly.
    /// </summary>
    public List<string> EngineeringBasisSnapshot { get; init; } = new();
    public Dictionary<string, decimal> SemanticDriverValues { get; init; } = new();

    /// <summary>
    /// A fresh Guid is made per construction, and with-expression copies keep the original Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ProjectId { get; init; }
    public string CanonicalItemId { get; init; } = "";
    public string TemplateVersion { get; init; } = "";
    public string VariantKey { get; init; } = "";
    public MepDiscipline Discipline { get; init; }
    public string Section { get; init; } = "";
    public string Family { get; init; } = "";
    public string CountryProfileVersion { get; init; } = "";
    public string Language { get; init; } = "en";
    public string Currency { get; init; } = "";
    public string InputFingerprint { get; init; } = "";
    public List<Guid> SourceBoqIds { get; init; } = new();
    public ProjectAnalysisOverride Overrides { get; init; } = new();
    public ProjectAnalysisOverride ProjectDefaults { get; init; } = new();
    public DateTimeOffset CalculatedAtUtc { get; init; }
    /// <summary>
    /// Starts at 1 when no initializer sets it.
    /// </summary>
    public int Revision { get; init; } = 1;
}
