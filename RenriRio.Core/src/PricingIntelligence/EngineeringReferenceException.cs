namespace RenriRio.Core.PricingIntelligence;

/// <summary>
/// Dated engineering exception authorised by the rule's named authority and reviewer.
/// </summary>
public sealed record EngineeringReferenceException(
    string RuleId,
    string StandardId,
    string Edition,
    string Country,
    string Jurisdiction,
    string Authority,
    string AuthorityApprovalDocument,
    string QualifiedReviewer,
    string Reason,
    DateTimeOffset AtUtc,
    DateTimeOffset? ExpiresUtc = null);
