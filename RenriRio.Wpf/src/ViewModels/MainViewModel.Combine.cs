/*
 * Combines selected BOQ items into pricing groups and exports breakdown workbooks, guarding both
 * against the project changing mid-operation. Combine runs the grouping on a shadow ProjectState
 * built from copies of the item lists, off the UI thread. Only after its checks pass are the
 * results swapped into the live state, which is then saved and rolled back if projection or saving
 * throws. Export snapshots the state, builds a plan in the background and compares state identity
 * and edit revision before writing workbooks. It then registers the linked outputs, reporting
 * registration I/O or state errors as a warning instead of failing.
 */
using System.ComponentModel;
using System.IO;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    private async Task CombineSelectedAsync(IReadOnlyList<BoqItem> selected, MepDiscipline discipline, CancellationToken token)
    {
        SyncState(false, true);
        ProjectState before = State;
        List<BoqItem> beforeMechanical = before.MechanicalItems.ToList(), beforeElectrical = before.ElectricalItems.ToList();
        List<PricingCombination> beforePricing = before.PricingCombinations;
        CanonicalBreakdownTree? beforeTree = before.BreakdownTree;
        // The item lists are copies, so the background work changes only the shadow's lists and
        // leaves the live item lists untouched.
        var shadow = new ProjectState { MechanicalItems=beforeMechanical, ElectricalItems=beforeElectrical, PricingCombinations=beforePricing };
        // Set through Interlocked because PropertyChanged may fire on any thread while the
        // background task runs; any property change on a selected item aborts the combine.
        int changed = 0; PropertyChangedEventHandler change = (_, _) => Interlocked.Exchange(ref changed, 1);
        foreach (var item in selected) item.PropertyChanged += change;
        IReadOnlyList<PricingCombination> combinations;
        try
        {
            combinations = await Task.Run(() => {
                var prepared = PricingCombinationService.PrepareHierarchy(shadow, selected, token);
                PricingCombinationService.ApplyBulk(shadow, prepared, true, token);
                return prepared; }, token);
            token.ThrowIfCancellationRequested();
            // Aborts if an item changed, State was replaced, or either live item list no longer
            // matches, element by element, the copy taken at the start.
            if (changed != 0 || !ReferenceEquals(before,State) || !before.MechanicalItems.SequenceEqual(beforeMechanical) || !before.ElectricalItems.SequenceEqual(beforeElectrical))
                throw new InvalidOperationException(L("Project changed during Combine. Retry with the current selection.","تغير المشروع أثناء الدمج. أعد المحاولة بالتحديد الحالي."));
        }
        finally { foreach (var item in selected) item.PropertyChanged -= change; }
        // With no groups the shadow is discarded and live state stays exactly as before.
        if (combinations.Count == 0) { Status = BreakdownEditFeedback = L("No compatible matches. Selected items retained.","لا توجد بنود متطابقة صالحة للدمج. تم الاحتفاظ بالبنود المحددة."); return; }
        before.MechanicalItems = shadow.MechanicalItems;
        before.ElectricalItems = shadow.ElectricalItems;
        before.PricingCombinations = shadow.PricingCombinations;
        // The tree is cleared after the item lists change; the saved reference is restored if the
        // save fails.
        before.BreakdownTree = null;
        try { RefreshPricingProjection(clearSelection: false); await SaveStateAsync(); }
        catch { before.MechanicalItems = beforeMechanical; before.ElectricalItems = beforeElectrical; before.PricingCombinations = beforePricing; before.BreakdownTree = beforeTree; RefreshPricingProjection(clearSelection: false); throw; }
        RecordBreakdownEdit(new(discipline, BreakdownEditKind.Combined, [], null, null, null, null, null, null, new PricingCombinationChange(combinations, true), null, null, null, null));
        // Member counts are summed across groups: two groups of 3 and 2 members report 5 items in
        // 2 groups.
        int count=combinations.Sum(g=>g.Members.Count);
        Status = BreakdownEditFeedback = L($"Combined {count:N0} items into {combinations.Count:N0} groups. Other items retained. Undo is available.", $"تم دمج {count:N0} بند في {combinations.Count:N0} مجموعة مع الاحتفاظ بباقي البنود. التراجع متاح.");
    }

    private async Task ExportBreakdownSheetsInternalAsync(MepDiscipline? discipline, WorkStage? stage, string path, CancellationToken token)
    {
        SyncState(true,false);
        ProjectState source=State;
        // Captured before the snapshot so edits made during planning are detected by the revision
        // check.
        long revisionAtSnapshot=qsEditRevision;
        ProjectState snapshot=await QsExportPlan.SnapshotAsync(source,token);
        // Only the snapshot's profile is changed, setting the workbook language from the UI
        // language.
        if(Template2WorkbookExporter.Selected(snapshot))snapshot.QsProfile=snapshot.QsProfile with {Language=_ui.Language==AppLanguage.Arabic?"ar":"en"};
        var progress=new Progress<string>(m=>ReportOperationProgress(Status,m,null,false));
        var plan=await Task.Run(()=>QsExportPlan.Create(snapshot,discipline,stage,token,progress,null),token);
        if(!ReferenceEquals(source,State)||revisionAtSnapshot!=qsEditRevision)throw new InvalidOperationException("Project changed while export was being prepared. Run export again to include the latest edits.");
        var result=await Task.Run(()=>_reports.ExportQsBreakdown(plan,path,discipline,stage,true,token,progress,true,null,null),token);
        path=result.WorkbookPath;
        try
        {
            string outputRoot=Path.GetDirectoryName(path)!;
            // Only files that exist are kept, deduplicated case-insensitively and keyed by their
            // path relative to the workbook folder.
            var outputs=result.LinkedBoqFiles.Append(path).Append(result.PricingBasisWorkbook).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(file=>Path.GetRelativePath(outputRoot,file),_=>"");
            // Uses CancellationToken.None so registration is not cancelled once the workbooks are
            // written.
            await Task.Run(()=>LinkedExportEngine.CreateDefault().Register(snapshot,outputRoot,"Breakdown",outputs,Path.GetFileName(path),CancellationToken.None,discipline,stage,new Dictionary<string,List<LinkedExportCell>>{[Path.GetFileName(path)]=LinkedExportMapping.Breakdown(snapshot,result.RateTargets)},Path.GetFileName(result.PricingBasisWorkbook),Path.GetRelativePath(outputRoot,result.LinkedBoqFolder)));
        }
        catch(Exception exception) when(exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {ExportWorkspaceWarnings=["Linked export registration requires retry: "+exception.Message];}
        // The folder is recorded and saved even when registration produced a warning.
        State.LastExportFolder=Path.GetDirectoryName(path);await SaveStateAsync();
        ExportWorkspaceCompletedFolder=State.LastExportFolder;ExportWorkspaceOperationCompleted=true;Status="Excel export complete";ProgressDetail=result.LinkedBoqFiles.Count>0?path+" · "+WpsRefreshInstructions:path;
    }
}
