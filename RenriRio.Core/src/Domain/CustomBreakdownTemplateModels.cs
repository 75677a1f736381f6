/*
 * Describes imported custom breakdown templates and how one is selected for pricing. A definition
 * holds the template's identity, its stored and original file names, source length and SHA-256
 * hash, revision, mapping, and an optional profile of header aliases located by sheet cell. A
 * selection pairs a pricing authority with a template id and a built-in layout name, plus an
 * optional placement plan that maps item ids to layouts.
 */
namespace RenriRio.Core.Domain;

public sealed class CustomBreakdownTemplateSelection
{
    public BreakdownPricingAuthority Authority { get; set; }
    public Guid? TemplateId { get; set; }
    public string BuiltInLayout { get; set; } = "default";
    public CompanyPlacementPlan? PlacementPlan { get; set; }
}

public sealed record CompanyPlacementPlan(
    string TemplateFingerprint,
    string TreeFingerprint,
    IReadOnlyDictionary<Guid, string> LayoutByItem,
    IReadOnlyList<Guid> NeedsReview,
    string Status,
    int SemanticCalls,
    string MappingFingerprint = "");

public sealed class CustomBreakdownTemplateDefinition
{
    /// <summary>
    /// A fresh id is generated for each instance unless it is assigned afterwards.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public string StoredFileName { get; set; } = string.Empty;
    public long SourceLength { get; set; }
    public string SourceSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps default to construction time in UTC.
    /// </summary>
    public DateTimeOffset ImportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ValidatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public int Revision { get; set; } = 1;
    public CustomBreakdownTemplateMapping Mapping { get; set; } = new();
    public CompanyTemplateProfile? Profile { get; set; }
    public CompanyWorkbookSchema? WorkbookSchema { get; set; }

    public override string ToString() => OriginalFileName;
}

public sealed record CompanyTemplateHeaderAlias(
    string Sheet,
    int Row,
    int Column,
    string Original,
    string Role);

public sealed record CompanyTemplateProfile(
    int Version,
    int AdapterVersion,
    string StructureHash,
    IReadOnlyList<CompanyTemplateHeaderAlias> Headers);
