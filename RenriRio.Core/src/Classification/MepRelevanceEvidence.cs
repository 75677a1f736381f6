/*
 * Carries MEP relevance evidence: the priced subject, flags, a reason and an optional earthwork
 * discipline.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.Classification;

public sealed record MepRelevanceEvidence(string PricedSubject, bool HasEngineeringSubject, bool HasFunctionalScope, bool IsNonMep, string Reason)
{public MepDiscipline? ServiceEarthwork { get; init; }}
