/*
 * Holds the descriptive, sourcing and review metadata for one engineering standard as an immutable
 * record whose properties are set only at initialization, with a non-null default for every string
 * and array property.
 */
namespace RenriRio.Core.PricingIntelligence;

using RenriRio.Core.Domain;

/// <summary>
/// As a record, equality compares property values, but the array properties compare by reference,
/// so two instances holding equal contents in separate arrays are not equal.
/// </summary>
public sealed record StandardDefinition
{
    public StandardAdoptionRole AdoptionRole { get; init; }
    public string AdoptionSourceUrl { get; init; } = "";
    public string StandardId { get; init; } = "";
    public string CanonicalName { get; init; } = "";
    public string StandardFamily { get; init; } = "";
    public string StandardNumber { get; init; } = "";
    public string Title { get; init; } = "";
    public string Edition { get; init; } = "";
    /// <summary>
    /// Null when no revision year is supplied, since unlike Edition it has no default.
    /// </summary>
    public int? RevisionYear { get; init; }
    public MepDiscipline Discipline { get; init; }
    public string[] Packages { get; init; } = Array.Empty<string>();
    public string[] Families { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Falls back to "INT" whenever an initializer leaves it unset.
    /// </summary>
    public string Country { get; init; } = "INT";
    public string Region { get; init; } = "";
    public string Jurisdiction { get; init; } = "";
    public string Authority { get; init; } = "";
    /// <summary>
    /// This default and those of RequirementBasis and ReviewStatus leave an unset instance carrying
    /// review-required wording rather than blanks.
    /// </summary>
    public string Applicability { get; init; } = "Only when adopted or project specified";
    public KnowledgeStatus VerificationStatus { get; init; }
    public string SourceType { get; init; } = "Publisher";
    public string SourceUrl { get; init; } = "";
    public string VerifiedOn { get; init; } = "";
    public string Notes { get; init; } = "";
    public string[] Aliases { get; init; } = Array.Empty<string>();
    public string Publisher { get; init; } = "";
    public ReferenceEvidenceKind EvidenceKind { get; init; }
    public string EvidenceId { get; init; } = "";
    public string RequirementBasis { get; init; } = "Metadata only; adoption, edition and technical clauses require project review";
    public string ReviewStatus { get; init; } = "Project / authority review required";
    /// <summary>
    /// Stays null when no expiry is given.
    /// </summary>
    public DateTimeOffset? ReviewExpiry { get; init; }
    public EngineeringReviewApproval Approval { get; init; }
    public string SupersededBy { get; init; } = "";
    public string[] VersionHistory { get; init; } = Array.Empty<string>();
}
