/*
 * Holds immutable records for pricing evidence and commercial rate decisions. A decision's rate is
 * dropped to zero when the actual owns testing, unless it qualifies to coexist.
 */
namespace RenriRio.Core.PricingIntelligence;

public sealed record EngineeringReviewApproval(string Engineer, string Reason, DateTimeOffset AtUtc, string Version, string Fingerprint);

public sealed record CommercialTcDecision(decimal Rate, string Category, string Source, string Purpose, bool SeparateRisk, string DistinctScopeReason)
{
    public bool CanCoexistWithActual => SeparateRisk && Source.Length > 0 && DistinctScopeReason.Length > 0;
    /// <summary>
    /// For example, Rate 0.05 with actualOwnsTesting true and SeparateRisk false gives 0. With
    /// SeparateRisk true and non-empty Source and DistinctScopeReason, it keeps 0.05.
    /// </summary>
    public decimal EffectiveRate(bool actualOwnsTesting) => actualOwnsTesting && !CanCoexistWithActual ? 0m : Rate;
}

/// <summary>
/// Every positional field has a default, so callers can pass only the location details they know.
/// </summary>
public sealed record PricingEvidence(string SourceDocument="",string OriginalText="",string Sheet="",int? Page=null,int? Row=null,string Section="",string Rule="",EvidencePriority Priority=EvidencePriority.General,EvidenceConfidence Confidence=EvidenceConfidence.Unresolved,KnowledgeStatus Verification=KnowledgeStatus.Unknown,string Version="1")
{
    public string StandardId { get; init; } = "";
    public string StandardEdition { get; init; } = "";
    public ReferenceEvidenceKind Kind { get; init; }
    public string DocumentId { get; init; } = "";
    public string RequirementBasis { get; init; } = "";
    public DateTimeOffset? EvidenceDate { get; init; }
    public DateTimeOffset? ReviewExpiry { get; init; }
    public EngineeringReviewApproval? Approval { get; init; }
}
