/*
 * Builds an auditable list of links that tie applied standards, candidate engineering rules and
 * resolved pricing decisions to their evidence, plus review notes, without altering any decision.
 * Assess walks three sources in order: standards, then rules matched to decisions by component
 * field, then project-specification decisions that carry no standard id. Classify settles evidence
 * of unknown kind, and MatchesJurisdiction tests a rule's location fields against the profile. The
 * class holds no state, but expiry checks read the current UTC time, so the same inputs can yield
 * different notes on later calls.
 */
using RenriRio.Core.Analysis;

namespace RenriRio.Core.PricingIntelligence;

/// <summary>One auditable rule/evidence/expert-review link.</summary>
/// <param name="StandardId">Standard identifier.</param>
/// <param name="Edition">Exact edition/version/publication.</param>
/// <param name="Component">Engineering component.</param>
/// <param name="Decision">Resolved decision state.</param>
/// <param name="Kind">Evidence classification.</param>
/// <param name="Source">Source URL/publication.</param>
/// <param name="DocumentId">Document identifier.</param>
/// <param name="Basis">Requirement basis/quote summary.</param>
/// <param name="Mandatory">Whether mandatory and not discretionary.</param>
/// <param name="QuantityCalculated">Whether evidence calculates quantities.</param>
/// <param name="AffectsPrice">Whether evidence drives a priced component.</param>
/// <param name="Review">Expert/pricing review requirement.</param>
public sealed record EngineeringReferenceLink(string StandardId, string Edition, string Component, string Decision, ReferenceEvidenceKind Kind, string Source, string DocumentId, string Basis, bool Mandatory, bool QuantityCalculated, bool AffectsPrice, string Review);

/// <summary>Engineering reference resolution assessment.</summary>
/// <param name="Links">Reference links.</param>
/// <param name="Country">Country.</param>
/// <param name="Region">Project region.</param>
/// <param name="Jurisdiction">Project jurisdiction.</param>
/// <param name="Authority">Authority having jurisdiction.</param>
/// <param name="Contract">Contract/pricing type.</param>
/// <param name="Review">Review requirements.</param>
public sealed record ReferenceResolutionAssessment(string Country, string Region, string Jurisdiction, string Authority, string Contract, IReadOnlyList<EngineeringReferenceLink> Links, IReadOnlyList<string> Review);

/// <summary>Deterministic engineering reference review.</summary>
public static class EngineeringReferenceReview
{
    /// <summary>Pack version.</summary>
    public const string Version = "REF-1";

    /// <summary>Queries fixed jurisdiction fields using exact comparison.</summary>
    /// <param name="rule">Rule.</param>
    /// <param name="profile">Profile.</param>
    public static bool MatchesJurisdiction(CodeEngineeringRule rule, QsProjectProfile profile)
    {
        // An empty rule field acts as a wildcard; a non-empty one must equal the profile value
        // ignoring case. For example, a rule with Country "" and Region "North" matches any
        // country whose region is "north".
        return (rule.Country.Length == 0 || rule.Country.Equals(profile.Country, StringComparison.OrdinalIgnoreCase)) &&
               (rule.Region.Length == 0 || rule.Region.Equals(profile.PricingBasis.Region, StringComparison.OrdinalIgnoreCase)) &&
               (rule.Jurisdiction.Length == 0 || rule.Jurisdiction.Equals(profile.PricingBasis.Jurisdiction, StringComparison.OrdinalIgnoreCase)) &&
               (rule.Authority.Length == 0 || rule.Authority.Equals(profile.PricingBasis.Authority, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Separates universal claims from tender evidence.</summary>
    /// <param name="evidence">Evidence.</param>
    public static ReferenceEvidenceKind Classify(PricingEvidence evidence)
    {
        // Only Unknown is re-mapped: it becomes a project specification requirement when
        // verification is ProjectSpecified and priority is at least ProjectSpecification,
        // otherwise an unverified recommendation. Every other kind is returned unchanged.
        return evidence.Kind switch
        {
            ReferenceEvidenceKind.Unknown when evidence.Verification == KnowledgeStatus.ProjectSpecified &&
                                              evidence.Priority >= EvidencePriority.ProjectSpecification => ReferenceEvidenceKind.ProjectSpecificationRequirement,
            ReferenceEvidenceKind.Unknown => ReferenceEvidenceKind.UnverifiedRecommendation,
            _ => evidence.Kind
        };
    }

    /// <summary>Builds assessment without changing decisions.</summary>
    /// <param name="profile">Profile.</param>
    /// <param name="semantic">Semantic.</param>
    /// <param name="standards">Standards.</param>
    /// <param name="decisions">Resolved decisions.</param>
    /// <param name="candidateRules">Rules.</param>
    public static ReferenceResolutionAssessment Assess(QsProjectProfile profile, MepItemSemanticContext semantic, IReadOnlyList<AppliedStandard> standards, IReadOnlyList<ResolvedPricingDecision> decisions, IReadOnlyList<CodeEngineeringRule> candidateRules)
    {
        var links = new List<EngineeringReferenceLink>();
        var review = new List<string>();
        foreach (var standard in standards)
        {
            var definition = standard.Definition;
            // Precedence: a missing edition wins over metadata-only evidence, which wins over the
            // definition's own requirement basis.
            var basis = standard.Edition.Length == 0
                ? "Edition/adoption not confirmed"
                : definition.EvidenceKind == ReferenceEvidenceKind.VerifiedOfficialMetadata
                    ? "Official identity metadata only; applicable technical clauses require review"
                    : definition.RequirementBasis;
            // Expiry and supersession only append notes; the edition applied to the project is
            // kept as given.
            if (definition.ReviewExpiry is { } exp && exp < DateTimeOffset.UtcNow) basis += "; evidence review expired";
            if (definition.SupersededBy.Length > 0) basis += "; supersession recorded: " + definition.SupersededBy + "; project edition not substituted";
            // The computed basis text goes into the Review slot, while Basis keeps the
            // definition's raw requirement basis; the mandatory, quantity and price flags are all
            // false for standard entries.
            links.Add(new(definition.StandardId, standard.Edition, "Reference identity", "Selected for " + semantic.Family, definition.EvidenceKind, definition.SourceUrl, definition.EvidenceId, definition.RequirementBasis, false, false, false, basis));
        }

        foreach (var rule in candidateRules)
        {
            // Maps a rule component to a decision field name, case-sensitively: "testing" gives
            // "Testing", and "ductwork" gives "component.ductwork".
            var componentField = rule.Component switch { "testing" => "Testing", "commissioning" => "Commissioning", _ => "component." + rule.Component };
            // If several decisions share the field, the last one wins; null means no decision was
            // made for this component.
            var decision = decisions.LastOrDefault(d => d.Field == componentField);
            var kind = Classify(rule.Evidence);
            var reviewText = "Method / quantities / rate evidence require project review";
            // A mandatory claim is trusted only when every applicable technical
            // requirement is present and current. Missing evidence remains an
            // expert-review gap instead of overriding applicability.
            bool applicableBasis = rule.IsMandatory && kind == ReferenceEvidenceKind.VerifiedTechnicalRequirement &&
                rule.Evidence.RequirementBasis.Length > 0 &&
                rule.Evidence.SourceDocument.Length > 0 &&
                (rule.Evidence.Section.Length > 0 || rule.Evidence.Page.HasValue) &&
                (!rule.Evidence.ReviewExpiry.HasValue || rule.Evidence.ReviewExpiry >= DateTimeOffset.UtcNow);
            // Non-mandatory rules never produce a review note, because applicableBasis also
            // requires IsMandatory.
            if (rule.IsMandatory && !applicableBasis) review.Add(rule.Id + ": mandatory claim lacks verified applicable technical basis / current evidence; expert review required.");
            // A conflict arises when the decision value differs from the rule state's enum name,
            // ignoring case. For example, state Applicable against a decision of "Not applicable"
            // triggers it.
            if (applicableBasis && decision is not null && !decision.Value.Equals(rule.State.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                // Rule, standard and edition must match exactly, while country, jurisdiction and
                // authority are compared ignoring case. The authority is the rule's own when it is
                // set, otherwise the profile's. Approval document, reviewer and reason must be
                // non-empty, and the exception must have started and not yet expired. The last
                // matching exception is used.
                var exception = profile.PricingBasis.ReferenceExceptions.LastOrDefault(e => e.RuleId == rule.Id && e.StandardId == rule.StandardId && e.Edition == rule.Edition && e.Country.Equals(profile.Country, StringComparison.OrdinalIgnoreCase) && e.Jurisdiction.Equals(profile.PricingBasis.Jurisdiction, StringComparison.OrdinalIgnoreCase) && e.Authority.Equals(rule.Authority.Length>0?rule.Authority:profile.PricingBasis.Authority,StringComparison.OrdinalIgnoreCase) && e.AuthorityApprovalDocument.Length>0 && e.QualifiedReviewer.Length>0 && e.Reason.Length>0 && e.AtUtc <= DateTimeOffset.UtcNow && (!e.ExpiresUtc.HasValue || e.ExpiresUtc > DateTimeOffset.UtcNow));
                // Either way the conflict is only reported; the decision value stays as resolved.
                reviewText = exception is null ? "MANDATORY REQUIREMENT CONFLICT — qualified authority review required; project note is not a legal override" : "Authority exception evidence recorded: " + exception.AuthorityApprovalDocument + "; validate applicability with qualified reviewer " + exception.QualifiedReviewer;
                review.Add(rule.Id + ": " + reviewText);
            }
            // The Mandatory slot carries applicableBasis rather than IsMandatory. AffectsPrice is
            // true only for a decision value exactly "Applicable", which is case-sensitive, and
            // quantities are never marked as calculated.
            links.Add(new(rule.StandardId, rule.Edition, rule.Component, decision?.Value ?? "Not resolved", kind, rule.Evidence.SourceDocument, rule.Evidence.DocumentId, rule.Evidence.RequirementBasis, applicableBasis, false, decision?.Value == "Applicable", reviewText));
        }
        // Only decisions backed by project documents and not tied to a standard are added here; an
        // empty value still produces a link.
        foreach (var decision in decisions.Where(d => d.Evidence.StandardId.Length == 0 && d.Evidence.Priority >= EvidencePriority.ProjectSpecification))
            links.Add(new("Project requirement", "", decision.Field, decision.Value, Classify(decision.Evidence), decision.Evidence.SourceDocument, decision.Evidence.DocumentId, decision.Evidence.OriginalText, false, false, decision.Value == "Applicable", "Project evidence; not authority certification"));
        // The review list holds only notes from rules, because standards add none.
        return new(profile.Country, profile.PricingBasis.Region, profile.PricingBasis.Jurisdiction, profile.PricingBasis.Authority, profile.ContractPricingType, links, review);
    }
}
