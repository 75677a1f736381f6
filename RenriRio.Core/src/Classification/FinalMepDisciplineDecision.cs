/*
 * Holds the final discipline call. Only Mechanical or Electrical resolve it and count as confirmed
 * MEP; Other, ExcludedAsbestos, Nonconforming and Unresolved are confirmed non-MEP; anything else
 * is ambiguous.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.Classification;

public sealed record FinalMepDisciplineDecision(MepDiscipline FinalDiscipline,string DisciplineFamily,string DisciplineEvidence,double DisciplineConfidence)
{
    public bool IsResolved=>FinalDiscipline is MepDiscipline.Mechanical or MepDiscipline.Electrical;
    public MepRelevance Relevance=>IsResolved?MepRelevance.ConfirmedMep:(FinalDiscipline is MepDiscipline.Other or MepDiscipline.ExcludedAsbestos or MepDiscipline.Nonconforming or MepDiscipline.Unresolved)?MepRelevance.ConfirmedNonMep:MepRelevance.Ambiguous;
}
