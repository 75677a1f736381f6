/*
 * Audits one import session by checking every mechanical and electrical item against its own
 * list's destination and packing the resulting counts into a report.
 */
using RenriRio.Core.Domain;
namespace RenriRio.Core.UseCases;

public static class CrossDisciplineAudit
{
    public static CrossDisciplineAuditReport Run(IReadOnlyList<BoqItem> mechanical,IReadOnlyList<BoqItem> electrical,IReadOnlyList<UnclassifiedSourceItem> review,Guid importSessionId)
    {
        int wrong=0;
        // A rejected item adds one to the count and the loop goes on, so one bad item never stops
        // the audit.
        foreach(var item in mechanical) try{DisciplineIntegrityGuard.ValidateDestination(item,MepDiscipline.Mechanical,importSessionId);}catch(DisciplineIntegrityException){wrong++;}
        foreach(var item in electrical) try{DisciplineIntegrityGuard.ValidateDestination(item,MepDiscipline.Electrical,importSessionId);}catch(DisciplineIntegrityException){wrong++;}
        int mechSource=CanonicalItemConsolidator.SourceCount(mechanical);
        int elecSource=CanonicalItemConsolidator.SourceCount(electrical);
        // Sums source occurrences rather than items across both lists, taking only reasons that
        // mention a contradiction override, matched case-insensitively.
        int merged=mechanical.Concat(electrical).Where(item=>item.ClassificationReason.Contains("contradiction override",StringComparison.OrdinalIgnoreCase)).Sum(item=>item.SourceOccurrences.Count);
        return new CrossDisciplineAuditReport(
            mechSource,elecSource,merged+wrong,merged,review.Count,wrong,mechSource+elecSource+review.Count,"4.2.1-source-context-safe");
    }
}
