/*
 * Immutable bundle of one MEP item's classification, descriptions, header context, unit and
 * parameters, with its confidence and supporting evidence.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.PricingIntelligence;

/// <summary>
/// Record equality compares Parameters by dictionary reference, not by its entries, so equal
/// contents can still compare unequal.
/// </summary>
public sealed record MepItemSemanticContext(
    MepDiscipline Discipline,
    string Package,
    string Family,
    string Subtype,
    string OriginalDescription,
    string NormalizedDescription,
    string Section,
    string Header,
    string ParentHeader,
    string Unit,
    IReadOnlyDictionary<string, string> Parameters,
    EvidenceConfidence Confidence,
    PricingEvidence Provenance);
