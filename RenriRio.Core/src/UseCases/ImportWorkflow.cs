/*
 * Undoes import batches newest first, or wipes all imported data. Undo accepts only the newest
 * live batch across the project and its quantity survey workspace. It undoes that batch in the
 * project ledger and, when the workspace also holds it live, in the workspace's source state
 * before recapturing the workspace. Both paths snapshot item ids first and finish with
 * ReconcileLinks, which drops links to items that vanished.
 */
using RenriRio.Core.Domain;

namespace RenriRio.Core.UseCases;

public static class ImportSessionRollback
{
    /// <summary>
    /// Project and workspace batches are merged, so the newest live batch may come from either;
    /// with none live the result is null.
    /// </summary>
    public static ImportBatch? Latest(ProjectState project) => project.ImportBatches.Concat(project.QuantitySurvey?.ImportBatches
            ?? new List<ImportBatch>()).Where(batch => !batch.Undone).OrderBy(batch => batch.CompletedAtUtc).LastOrDefault();

    public static void Undo(ProjectState project, Guid id)
    {
        // A null latest never equals id, so undoing with no live batches also throws.
        if(Latest(project)?.Id!=id) throw new InvalidOperationException("The import history changed.");
        UndoLedger(project,id);
        if(project.QuantitySurvey is {} workspace && workspace.ImportBatches.Any(b=>b.Id==id && !b.Undone))
        {
            // The workspace is rebuilt from its own source state with the batch undone, then
            // recaptured under a fresh id.
            var restored=workspace.SourceState(project); UndoLedger(restored,id);
            project.QuantitySurvey=QuantitySurveyWorkspace.Capture(restored,workspace.Mode,Guid.NewGuid());
        }
    }
    private static void UndoLedger(ProjectState state,Guid id)
    {
        // Returns quietly when this ledger has no live batch with the id, as the project ledger
        // does when the batch lives only in the workspace.
        var batch=state.ImportBatches.LastOrDefault(b=>b.Id==id && !b.Undone); if(batch is null)return;var before=ItemIds(state);
        var checkpoint=state.ImportContributionCheckpoints.SingleOrDefault(c=>c.BatchId==id);
        if(!ProjectEligibilityReevaluation.Undo(state,id))
        {foreach(var rows in new[]{state.MechanicalItems,state.ElectricalItems,state.DiscoveredMepItems}) {foreach(var row in rows.Where(row=>!row.IsManual))
        {var legacy=row.ImportBatchId==id && row.SourceOccurrences.All(s=>s.ImportBatchId==Guid.Empty);
            if(row.SourceOccurrences.RemoveAll(s=>s.ImportBatchId==id || legacy)>0)row.Quantity=row.SourceOccurrences.Where(s=>s.MepQuantityCounted).Sum(s=>s.Quantity);}
            // Only rows created by this batch are deleted; others emptied here stay with quantity
            // zero.
            rows.RemoveAll(row=>!row.IsManual && row.SourceOccurrences.Count==0 && row.ImportBatchId==id);}
        state.UnclassifiedItems.RemoveAll(r=>r.ImportBatchId==id); state.EligibilityReviewItems.RemoveAll(r=>r.ImportBatchId==id);
        // The batch stays in history as a copy flagged Undone.
        state.ImportBatches[state.ImportBatches.IndexOf(batch)]=batch with { Undone=true };
        }
        if(checkpoint?.CatalogPaths is null)
        {var retained=state.ImportBatches.Where(b=>!b.Undone).SelectMany(b=>b.ImportedFiles).Concat(checkpoint?.Candidates.Select(c=>c.File.FullPath) ?? Array.Empty<string>())
            .ToHashSet(StringComparer.OrdinalIgnoreCase); var files=batch.ImportedFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // && binds tighter than ||, so an unretained candidate goes if the batch imported its path
        // or it was scanned within the batch window, bounds included; paths ignore case.
        state.Candidates.RemoveAll(c=>!retained.Contains(c.File.FullPath) && (files.Contains(c.File.FullPath) || c.ScannedAtUtc>=batch.StartedAtUtc && c.ScannedAtUtc<=batch.CompletedAtUtc));}
        var remaining=state.Candidates.Select(c=>c.File.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        state.ImportContextEvidence.RemoveAll(e=>!remaining.Contains(e.SourceFile));state.MepRelevanceReview.RemoveAll(e=>!remaining.Contains(e.Item.SourceFile));
        state.ImportAudits.RemoveAll(a=>a.ImportBatchId==id);state.ImportContributionCheckpoints.RemoveAll(c=>c.BatchId==id);
        // With no checkpoint the understanding becomes null; tender context is restored when the
        // checkpoint has catalog paths or no candidates remain.
        state.LastImportUnderstanding=checkpoint?.PreviousUnderstanding;if(checkpoint?.CatalogPaths is not null || remaining.Count==0)state.ConfirmedTenderContext=checkpoint?.PreviousTenderContext;
        // Keys hold a source path before the first '|' and survive only while that path still has
        // a candidate.
        state.EngineerExcludedSources.RemoveAll(key=>!remaining.Contains(key.Split('|',2)[0])); ReconcileLinks(state,before);
    }

    public static void Clear(ProjectState project)
    {
        // Manual rows survive; ids are taken first so links to removed imported rows are dropped
        // at the end.
        var before=ItemIds(project);project.MechanicalItems.RemoveAll(row=>!row.IsManual);project.ElectricalItems.RemoveAll(row=>!row.IsManual);
        project.DiscoveredMepItems.RemoveAll(row=>!row.IsManual);project.Candidates.Clear();project.UnclassifiedItems.Clear();
        project.EligibilityReviewItems.Clear();project.ImportAudits.Clear();project.ImportBatches.Clear();project.ImportContributionCheckpoints.Clear();
        project.ImportContextEvidence.Clear();project.MepRelevanceReview.Clear();project.EngineerExcludedSources.Clear();
        project.ConfirmedTenderContext=null;project.LastImportUnderstanding=null;project.QuantitySurvey=null;project.ImportWorkflowVersion=1;
        project.QuantitySurveySourceExclusions.Clear(); project.QuantitySurveySourceFilters.Clear();
        project.BreakdownSourceExclusions.Clear(); project.BreakdownSourceFilters.Clear(); ReconcileLinks(project,before);
    }
    /// <summary>
    /// Discovered MEP rows are left out, so only mechanical and electrical links are reconciled.
    /// </summary>
    static HashSet<Guid> ItemIds(ProjectState state)=>state.MechanicalItems.Concat(state.ElectricalItems).Select(row=>row.Id).ToHashSet();
    static void ReconcileLinks(ProjectState state,HashSet<Guid> previousItemIds)
    {
        // The caller's set is narrowed in place to the ids that disappeared.
        previousItemIds.ExceptWith(ItemIds(state));state.QsAnalysisMatches.RemoveAll(m=>previousItemIds.Contains(m.BoqId));
        foreach(var analysis in state.QsAnalyses)analysis.SourceBoqIds.RemoveAll(previousItemIds.Contains);
        state.KnowledgeMatchOverrides.RemoveAll(m=>previousItemIds.Contains(m.BoqItemId));
        state.CostRateApplications.RemoveAll(m=>previousItemIds.Contains(m.BoqItemId));
        state.QuotationRateApplications.RemoveAll(m=>previousItemIds.Contains(m.BoqItemId));
        state.PricingCombinations.RemoveAll(c=>c.Members.Any(m=>previousItemIds.Contains(m.ItemId)));
        if(state.BreakdownPresentation is {} presentation)
        {
            foreach(var family in presentation.Families)
            {
                foreach(var context in family.Contexts) context.ItemIds.RemoveAll(previousItemIds.Contains);
                // Emptied contexts go first, then families left with none.
                family.Contexts.RemoveAll(context=>context.ItemIds.Count==0);
            }
            presentation.Families.RemoveAll(family=>family.Contexts.Count==0);
        }
        state.BreakdownTree=null; SourcePartitionRegistry.Reconcile(state);
    }
}

/// <summary>
/// SemanticResponses defaults to zero when not supplied.
/// </summary>
public sealed record ImportUnderstandingMetrics(int RawRows,int StructuralRows,int MeasurableRows,int LocallyReused,int NewIdentities,
    int InheritedDescriptions,int UnresolvedRows,int SemanticItems,int SemanticRequests,double SemanticMilliseconds,double TotalMilliseconds,int SemanticResponses=0);
