/*
 * Pairs a commercial scope and status, each with its own evidence text.
 */
namespace RenriRio.Core.Domain;

public sealed record CommercialScopeAssessment(
    CommercialScope Scope,
    CommercialStatus Status,
    string ScopeEvidence,
    string StatusEvidence);
