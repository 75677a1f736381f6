/*
 * Immutable positional record pairing a chosen pricing basis with its driver, confidence, evidence
 * and version.
 */
namespace RenriRio.Core.Domain;

public sealed record PricingBasisAssessment(
    PricingBasis Basis,
    CalculationDriver Driver,
    bool RequiresEngineeringAnalysis,
    double Confidence,
    string Evidence,
    TenderMode CommercialMethod,
    string Version);
