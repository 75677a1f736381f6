/*
 * Manages the active project's export-package edits with per-project undo and redo stacks. It
 * builds linked and priced export outputs, previews pricing documents and pricing impact on worker
 * threads, and renames the project under a shared gate. It also drives the operation progress
 * card: starting, throttled and monotonic progress updates, mapping scan phases to a percentage,
 * pause and cancellation. It combines and uncombines pricing groups and records each change as a
 * breakdown edit that can be undone. Most mutating paths change State first, save it, and on a
 * failed save put back the previous values before rethrowing, so memory and storage stay in step.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.LocalBridge;
using RenriRio.Infrastructure.Organization;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Views;
using Microsoft.Win32;
using Microsoft.VisualBasic.FileIO;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Threading;
using RenriRio.Core.Analysis;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Infrastructure.Analysis;
using RenriRio.Core;
using RenriRio.Core.Diagnostics;
using RenriRio.Infrastructure;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// True only while SavePackageEditAsync is saving; a second call during that time is rejected.
    /// </summary>
    internal bool PackageEditActive { get; private set; }
    /// <summary>
    /// The undo and redo stacks count only when they were filled for the current project; stacks
    /// left over from another project are ignored here and cleared on the next save.
    /// </summary>
    internal bool CanUndoPackageEdit => _packageHistoryProject == State.ProjectId && _packageUndo.Count > 0;
    internal bool CanRedoPackageEdit => _packageHistoryProject == State.ProjectId && _packageRedo.Count > 0;
    /// <summary>
    /// Raises all three notifications together because the flag and both stacks change inside the
    /// same save.
    /// </summary>
    private void NotifyPackageHistory()
    {
        OnPropertyChanged(nameof(PackageEditActive));
        OnPropertyChanged(nameof(CanUndoPackageEdit));
        OnPropertyChanged(nameof(CanRedoPackageEdit));
    }
    /// <summary>
    /// A history of 0 applies plan as a new edit, a negative value undoes and a positive value
    /// redoes, using a copy of the top of the matching stack. Example: with undo holding A and B as
    /// the current package, an undo saves a copy of A with revision B.Revision+1, pops A and pushes
    /// B onto redo. If the save fails, the previous package is restored and both stacks stay
    /// unchanged.
    /// </summary>
    internal async Task SavePackageEditAsync(ExportPackageWorkspace plan,int history=0)
    {
        if(IsBusy||IsExportOperationActive||PackageEditActive) throw new InvalidOperationException(L("Wait for the current project operation.","انتظر اكتمال العملية الحالية."));
        // The history belongs to one project, so switching projects discards it rather than mixing
        // packages from different projects.
        if(_packageHistoryProject!=State.ProjectId){_packageUndo.Clear();_packageRedo.Clear();_packageHistoryProject=State.ProjectId;}
        var source=history<0?_packageUndo:_packageRedo;
        if(history!=0&&source.Count==0)throw new InvalidOperationException(L("No package changes to undo or redo.","لا توجد تغييرات للحزمة يمكن التراجع عنها أو إعادتها."));
        // Works on a copy so that setting Revision below does not change the snapshot still stored
        // on the stack.
        if(history!=0)plan=ExportPackageEditing.Copy(source.Peek());
        // Validation runs before the busy flag is set, so an invalid plan throws without touching
        // the flag or State.
        ExportPackageEditing.Validate(plan);PackageEditActive=true;NotifyPackageHistory();var project=State;var previous=project.ExportPackage;
        // The stack is peeked above and popped only after a successful save, so a failed save
        // keeps the entry. The revision always moves forward, even on undo, so a restored package
        // gets a new revision number.
        try{plan.Revision=previous.Revision+1;project.ExportPackage=plan;await SaveStateAsync();if(history==0){_packageUndo.Push(previous);_packageRedo.Clear();}else{source.Pop();(history<0?_packageRedo:_packageUndo).Push(previous);}}
        catch{project.ExportPackage=previous;throw;}finally{PackageEditActive=false;NotifyPackageHistory();}
    }
    /// <summary>
    /// Passes the snapshot to LinkedExportGenerators together with this view model's full-package
    /// exporter, reports and custom templates.
    /// </summary>
    internal Task<PreparedLinkedOutput> PrepareLinkedOutputAsync(
        ProjectState snapshot,
        LinkedExportPackage package,
        string directory,
        CancellationToken token)=>
        LinkedExportGenerators.GenerateAsync(snapshot,package,directory,_fullPackageExporter,
            _reports,token,_customTemplates);

    /// <summary>
    /// Syncs pending edits into State first so the captured inventory matches what the user sees.
    /// Passing true is the only difference from other captures and is kept as is.
    /// </summary>
    internal ProjectState CaptureLinkedExportState()
    {
        SyncState(notifySummary:false);
        return ExportWorkspaceInventory.Capture(State,true);
    }

    /// <summary>
    /// Registers priced files under the single top-level folder they share beneath parent. Example:
    /// parent C:\out with C:\out\Run1\a.xlsx and C:\out\Run1\sub\b.xlsx gives the root Run1, the
    /// output C:\out\Run1, and the keys a.xlsx and sub\b.xlsx, each mapped to an empty string. IO,
    /// access and invalid-operation failures become a workspace warning; other exceptions
    /// propagate.
    /// </summary>
    private async Task RegisterPricedOutputsAsync(ProjectState snapshot,string parent,
        IReadOnlyList<string> files)
    {
        // An empty file list registers nothing.
        if(files.Count==0)return;
        try
        {
            string[] roots=files.Select(file=>Path.GetRelativePath(parent,file)
                .Split(Path.DirectorySeparatorChar)[0])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Files under two different first folders (compared case-insensitively) have no single
            // owner, so the method throws here and the catch below turns it into a warning.
            if(roots.Length!=1)throw new IOException(
                "Priced export has no unique owned output directory.");
            string output=BridgePaths.RequireChild(parent,
                Path.Combine(parent,roots[0]));
            // Registration runs on the thread pool to keep file work off the UI thread.
            await Task.Run(()=>LinkedExportEngine.CreateDefault().Register(snapshot,output,
                "PricedBoqs",files.ToDictionary(
                    file=>Path.GetRelativePath(output,file),_=>"")));
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            // Replaces any earlier warnings with this single retry message instead of adding to
            // them.
            ExportWorkspaceWarnings=["Linked export registration requires retry: "+
                ex.Message];
        }
    }

    /// <summary>Reviews an explicit set of complete documents; no folder scanning occurs.</summary>
    internal async Task<QsProjectProfile> PreviewPricingDocumentsAsync(
        IEnumerable<string> paths,ContextTarget? target=null,CancellationToken token=default)
    {
        // Access is checked before any file is read.
        RequireProductiveAccess();
        QsProjectProfile current=State.QsProfile;
        // Paths that do not exist are dropped without an error, and extensions are lower-cased so
        // later matching ignores case.
        ProjectFileMetadata[] files=paths.Select(p=>new FileInfo(p)).Where(f=>f.Exists)
            .Select(f=>new ProjectFileMetadata(f.FullName,f.DirectoryName!,f.Name,
                f.Extension.ToLowerInvariant(),f.Length,f.LastWriteTimeUtc)).ToArray();
        // The content reader caches under DataRoot\Cache\DocumentUnderstanding.
        var reader=new LocalDocumentContentReader(Path.Combine(RenriRio.LocalBridge.BridgePaths.DataRoot,
            "Cache","DocumentUnderstanding"));
        // Indexes on the thread pool, starting from the current QsProfile, and returns the
        // proposed profile; this method does not assign it to State.
        return await Task.Run(()=>new ProjectPricingDocumentIndexer(reader).IndexAsync(
            current,files,target,token),token);
    }

    /// <summary>
    /// Captures the State reference and qsEditRevision before any await and compares them after
    /// each stage. A project switch or an item edit (NotifyQsItemsChanged raises the revision)
    /// makes the review throw instead of returning results for data that has since changed.
    /// </summary>
    internal async Task<PricingProfileReview> PreviewPricingDocumentReviewAsync(
        IEnumerable<string> paths,ContextTarget? target=null,CancellationToken token=default)
    {
        RequireProductiveAccess();
        ProjectState project=State;long revision=qsEditRevision;
        QsProjectProfile proposed=await PreviewPricingDocumentsAsync(paths,target,token);
        if(!ReferenceEquals(State,project)||revision!=qsEditRevision)
            throw new InvalidOperationException("Project changed while reading pricing documents.");
        PricingProfileReview review=await Task.Run(
            ()=>PricingProfileReviewService.Preview(project,proposed,token),token);
        if(!ReferenceEquals(State,project)||revision!=qsEditRevision)
            throw new InvalidOperationException("Project changed during pricing review.");
        return review;
    }

    /// <summary>
    /// State is captured on the calling thread so the worker previews against the project as it was
    /// at the call. Unlike the review above, nothing checks afterwards whether the project changed.
    /// </summary>
    internal Task<Core.PricingIntelligence.PricingChangeImpact>
        PreviewPricingImpactAsync(QsProjectProfile proposed,CancellationToken token=default)
    {
        ProjectState project=State;
        return Task.Run(()=>Core.PricingIntelligence.PricingContextImpactService.Preview(
            project,proposed,token:token),token);
    }

    internal Core.PricingIntelligence.PricingChangeImpact? LastPricingImpact { get; private set; }

    internal Task<Core.PricingIntelligence.ResolvedItemPricingContext>
        ResolvePricingContextAsync(Guid itemId,CancellationToken token=default)
    {
        // Looks the item up through the breakdown index and fails if it has been removed since the
        // caller selected it.
        BoqItem item=FindQsItem(itemId) ?? throw new InvalidOperationException(
            "Item no longer exists.");
        // Profile, currency and project id are read here rather than inside Task.Run, so the
        // worker does not read State.
        QsProjectProfile profile=State.QsProfile;string currency=State.PricingCurrency;
        Guid projectId=State.ProjectId;
        return Task.Run(()=>new Core.PricingIntelligence.GlobalMepPricingContextEngine(
            profile,currency,projectId:projectId).Resolve(item,token),token);
    }

    /// <summary>Renames the active project without changing its immutable identity or local path.</summary>
    public async Task RenameProjectAsync(string displayName,Guid? expectedProjectId=null)
    {
        // The name is trimmed, so a name made only of whitespace is rejected as empty.
        string name=displayName.Trim();
        if(name.Length==0)throw new ArgumentException("A project display name is required.");
        if(IsBusy)throw new InvalidOperationException(
            "Wait for the current project operation to finish before renaming.");
        // The gate is held across the project check and the save, so the active project cannot be
        // switched between the check and the write.
        await _knowledgeGate.WaitAsync();
        try
        {
            if(expectedProjectId is {} expectedId&&State.ProjectId!=expectedId)
                throw new InvalidOperationException(
                    "The active project changed. Edit the selected project's name again.");
            ProjectState project=State;string previous=project.ProjectDisplayName;
            bool wasCustom=project.ProjectNameIsUserDefined;
            // The new values are set in memory before saving because the store saves from the
            // project object; a failed save restores both the name and the user-defined flag.
            project.ProjectDisplayName=name;project.ProjectNameIsUserDefined=true;
            try{await _store.SaveProjectDisplayNameAsync(project);}
            catch
            {
                project.ProjectDisplayName=previous;
                project.ProjectNameIsUserDefined=wasCustom;
                throw;
            }
            // ProjectName is raised only after a successful save.
            OnPropertyChanged(nameof(ProjectName));
        }
        finally{_knowledgeGate.Release();}
    }
    /// <summary>
    /// Follows the requested state rather than _paused, so the tooltip switches as soon as the user
    /// clicks.
    /// </summary>
    public string PauseToolTip => _pauseRequested?L("Resume","متابعة"):L("Pause after the current safe step","إيقاف مؤقت بعد الخطوة الآمنة الحالية");
    public bool IsOperationPaused => _paused;
    public bool IsOperationPauseRequested => _pauseRequested;
    /// <summary>
    /// Toggles a request, not an immediate pause: the execution pauses after its current safe step.
    /// Does nothing when no execution is running or cancellation is already pending.
    /// </summary>
    private void ToggleOperationPause()
    {
        if(_execution is null||IsCancellationRequested)return;
        _pauseRequested=!_pauseRequested;
        if(_pauseRequested)_execution.RequestPause();else _execution.Resume();
        NotifyPause();
    }
    private void NotifyPause()
    {
        OnPropertyChanged(nameof(OperationSubtitle));OnPropertyChanged(nameof(OperationHelperText));
        OnPropertyChanged(nameof(PauseGlyph));OnPropertyChanged(nameof(PauseToolTip));
        OnPropertyChanged(nameof(IsOperationPaused));OnPropertyChanged(nameof(IsOperationPauseRequested));
    }
    internal event Action<IReadOnlyList<BoqItem>>? QsItemsChanged;
    /// <summary>
    /// Raising the revision here invalidates any pricing document review that is still running.
    /// </summary>
    internal void NotifyQsItemsChanged(IReadOnlyList<BoqItem> items)
    {qsEditRevision++;QsItemsChanged?.Invoke(items);}
    public bool IsOperationCardDismissed
    { get => _isOperationCardDismissed; set => Set(ref _isOperationCardDismissed, value); }
    /// <summary>
    /// A change also raises ProgressPercentText so bound percentage text is re-read.
    /// </summary>
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set
        {
            if (Set(ref _isProgressIndeterminate, value))
                OnPropertyChanged(nameof(ProgressPercentText));
        }
    }

    public bool IsCancellationRequested
    {
        get => _isCancellationRequested;
        private set => Set(ref _isCancellationRequested, value);
    }

    /// <summary>
    /// Clamped to 0–100 and rounded with N0, so 99.6 shows as "100%".
    /// </summary>
    public string ProgressPercentText => $"{Math.Clamp(ProgressValue, 0, 100):N0}%";

    /// <summary>
    /// Resets the card for a new operation. The title is the import title when the name contains
    /// "import" or "scan" in any case (for example "Scanning folder"), and the export title
    /// otherwise. ProgressValue is reset to 0 because later reports only let it grow.
    /// </summary>
    private void BeginOperationProgress(string operation)
    {
        _lastOperationProgressStage = operation; IsOperationCardDismissed=false;
        _operationProgressClock.Restart();
        IsProgressIndeterminate = false;
        bool isImport=operation.Contains("import",StringComparison.OrdinalIgnoreCase)||
            operation.Contains("scan",StringComparison.OrdinalIgnoreCase);
        _operationTitle=isImport?L("Importing BOQs…","جارٍ استيراد المقايسات…"):
            L("Exporting workbooks…","جارٍ تصدير الملفات…");
        _operationSubtitle=L("Processing in background","جارٍ التنفيذ في الخلفية");
        _progressCountText=L("Step 1 of 6","الخطوة 1 من 6");
        _pauseRequested=_paused=false;
        OnPropertyChanged(nameof(OperationTitle));OnPropertyChanged(nameof(ProgressCountText));
        NotifyPause();
        IsCancellationRequested = false;
        Status = operation;
        ProgressDetail = L("Starting safely...","جارٍ البدء بأمان...");
        ProgressValue = 0;
    }

    /// <summary>
    /// Throttles updates: a report for the same stage within 80 ms of the last one is dropped
    /// unless force is set. Percent never goes down and is clamped: at 40, a report of 35 keeps 40
    /// and a report of 120 gives 100. Without a percent, only the texts change.
    /// </summary>
    private void ReportOperationProgress(string stage,string detail,double? percent=null,bool force=false)
    {
        bool stageChanged=!string.Equals(stage,_lastOperationProgressStage,StringComparison.Ordinal);
        if(!force&&!stageChanged&&_operationProgressClock.ElapsedMilliseconds<80)return;
        _lastOperationProgressStage=stage;
        _operationProgressClock.Restart();
        Status = stage;
        ProgressDetail = detail;
        if(percent.HasValue)
        {
            IsProgressIndeterminate = false;
            ProgressValue = Math.Clamp(Math.Max(ProgressValue,percent.Value),0,100);
        }

    }

    private void ConsumeOperationProgress(OperationProgressUpdate item)
    {
        // Recovery updates show a forced retry message and leave the count text and percent as
        // they are.
        if(item.Unit=="recovery")
        {
            ReportOperationProgress(L("Recovering file access","جارٍ استعادة الوصول للملف"),
                L("Retrying the current step. Completed work is retained.",
                    "جارٍ إعادة محاولة الخطوة الحالية مع الاحتفاظ بالعمل المكتمل."),force:true);
            return;
        }
        // With items the text reads "x / y items", with files "x of y", and otherwise it shows a
        // step number capped at Total: Completed 6 of Total 6 gives "Step 6 of 6". A Total of 0 or
        // less shows "Preparing…".
        _progressCountText=item.Total>0?item.Unit=="items"?
            L($"{item.Completed:N0} / {item.Total:N0} items",$"{item.Completed:N0} / {item.Total:N0} بند"):
            item.Unit=="files"?L($"{item.Completed:N0} of {item.Total:N0}",
                $"{item.Completed:N0} من {item.Total:N0}"):
            L($"Step {Math.Min(item.Completed+1,item.Total)} of {item.Total}",
                $"الخطوة {Math.Min(item.Completed+1,item.Total)} من {item.Total}"):
            L("Preparing…","جارٍ التحضير…");
        OnPropertyChanged(nameof(ProgressCountText));
        // While IsBusy, percent is capped at 99, so 100% appears only once the operation is no
        // longer busy. Forced so these updates are never throttled.
        ReportOperationProgress(item.Stage,item.Detail,IsBusy
            ?Math.Min(99,item.Percent):item.Percent,force:true);
    }

    /// <summary>
    /// Maps scan phases to bands: inspection and classification 2–20, extraction 20–78, validation
    /// 80–85, then fixed 86, 92 and 97. An unknown phase keeps the current value. The result is
    /// then scaled by ceiling. Example: extraction with 11 probed of 21 found gives done=10 and
    /// 20+58·10/21 ≈ 47.6, and a ceiling of 50 turns that into ≈ 23.8.
    /// </summary>
    private BufferedScanProgress CreateScanProgress(
        System.Threading.CancellationToken token,double ceiling=100)=>new(item=>
    {
        // Updates that arrive after cancellation are dropped so they cannot overwrite the
        // cancelling message.
        if(token.IsCancellationRequested)return;
        // During extraction one fewer file than probed counts as done, never below 0;
        // Math.Max(1,total) below avoids dividing by zero when no workbooks were found.
        int total=item.ExcelFilesFound,
            done=item.Phase=="Item extraction"?Math.Max(0,item.FilesProbed-1):item.FilesProbed;
        double percent=item.Phase switch
        {
            "Workbook inspection" or "Discipline classification" or "Classification" =>
                2+(18.0*done/Math.Max(1,total)),
            "Item extraction" => 20+(58.0*done/Math.Max(1,total)),
            "Import validation" => 80+(item.ItemsTotal is > 0
                ?5.0*(item.ItemsCompleted??0)/item.ItemsTotal.Value:0),
            "Consolidating" => 86,
            "Organizing Breakdown" => 92,
            "Finalizing" => 97,
            _ => ProgressValue
        };
        // The unit is items when the scan reports an item total and files otherwise; the counts
        // follow the same choice.
        ConsumeOperationProgress(new(item.Phase,item.Message,
            percent*ceiling/100.0,item.ItemsCompleted??done,
            item.ItemsTotal??total,item.ItemsTotal is null?"files":"items"));
    });

    /// <summary>
    /// Does nothing when no operation is running or cancellation was already requested.
    /// </summary>
    private void RequestOperationCancellation()
    {
        if (_operationCts is null || IsCancellationRequested) return;
        IsCancellationRequested = true;
        ProgressDetail = L("Cancelling safely after the current atomic step...",
            "جارٍ الإلغاء بأمان بعد الخطوة الذرّية الحالية...");
        _operationCts.Cancel();
        // A paused execution is resumed so it can reach the point where it checks for
        // cancellation; the pause flags are cleared to match.
        _execution?.Resume();
        _pauseRequested=_paused=false;
        NotifyPause();
        RaiseCommandStates();
    }

    /// <summary>
    /// Combines or uncombines like TogglePricingCombinationCoreAsync, but saves nothing itself,
    /// always targets the first selected item with no replacement rate, and lets
    /// PricingCombinationException reach the caller.
    /// </summary>
    internal Task CombineHierarchyAsync(MepDiscipline discipline,
        IReadOnlyList<BoqItem> selected)
        => RunBreakdownEditAsync(L("Combining matching BOQ items",
            "دمج بنود المقايسة المتطابقة"),()=>
        {
            SyncState(notifySummary:false);
            var requested=selected.Select(i=>i.Id).ToHashSet();
            var items=(discipline==MepDiscipline.Mechanical?State.MechanicalItems:
                State.ElectricalItems).Where(i=>requested.Contains(i.Id)).ToArray();
            // A count mismatch means some selected ids are no longer in this discipline's current
            // list.
            if(items.Length!=requested.Count)
                throw new PricingCombinationException(
                    "Selection changed; select the current items again",
                    "تغير التحديد؛ اختر البنود الحالية مجددًا");
            // An empty selection is rejected before any grouping is attempted.
            if(items.Length==0)
                throw new PricingCombinationException("Select 2 or more items",
                    "اختر بندين أو أكثر");
            var existing=items.Select(i=>i.CombinedPricingGroupId).Distinct().ToArray();
            // Matches only when every selected item carries the same non-null group id; mixed or
            // ungrouped selections go on to combining.
            if(existing is [Guid id])
            {
                PricingCombination group=State.PricingCombinations.FirstOrDefault(
                    value=>value.Id==id) ??
                    throw new PricingCombinationException(
                        "The combined group is no longer available",
                        "مجموعة الدمج لم تعد متاحة");
                // When Uncombine returns false, nothing is recorded and the status is left
                // unchanged.
                if(PricingCombinationService.Uncombine(State,id))
                {
                    RefreshPricingProjection();
                    RecordBreakdownEdit(new(discipline,BreakdownEditKind.Combined,
                        Array.Empty<IndexedBreakdownItem>(),
                        PricingCombination:new([group],false)));
                    Status=L("Combined pricing group restored to original rates.",
                        "تم فك مجموعة التسعير واستعادة الأسعار الأصلية.");
                    BreakdownEditFeedback=L(
                        "Uncombined safely · Undo is available.",
                        "تم فك الدمج بأمان · التراجع متاح.");
                }
                return Task.CompletedTask;
            }
            // The first selected item is the target, no replacement rate is given, and the current
            // Windows user name is recorded.
            IReadOnlyList<PricingCombination> groups=[
                PricingCombinationService.CombineDirected(State,
                    items.Select(i=>i.Id).ToArray(),items[0].Id,
                    null,System.Environment.UserName)];
            RefreshPricingProjection();
            RecordBreakdownEdit(new(discipline,BreakdownEditKind.Combined,
                Array.Empty<IndexedBreakdownItem>(),
                PricingCombination:new(groups,true)));
            // Affected counts the members of every group created, not just the items that were
            // selected.
            int affected=groups.Sum(group=>group.Members.Count);
            Status=groups.Count==1
                ?L($"Combined {affected:N0} BOQ items · quantity {groups[0].Quantity(State):N2} {groups[0].Unit}",
                    $"تم دمج {affected:N0} بند · الكمية {groups[0].Quantity(State):N2} {groups[0].Unit}")
                :L($"Consolidated {groups.Count:N0} equivalent pricing groups; different items retained.",
                    $"تم دمج {groups.Count:N0} مجموعات متكافئة مع الاحتفاظ بالبنود المختلفة.");
            BreakdownEditFeedback=L($"Combine complete for {affected:N0} item(s) · Undo is available.",
                $"اكتمل دمج {affected:N0} بند · التراجع متاح.");
            return Task.CompletedTask;
        });

    /// <summary>
    /// Validation failures of type PricingCombinationException are shown as a status and detail
    /// message instead of being thrown; all other exceptions propagate.
    /// </summary>
    internal async Task TogglePricingCombinationAsync(MepDiscipline discipline,
        IReadOnlyList<BoqItem> selection, Guid? targetId=null,decimal? replacement=null)
    {
        try
        {
            await RunBreakdownEditAsync(L("Updating combined pricing...",
                "جارٍ تحديث التسعير المدمج..."),()=>
                TogglePricingCombinationCoreAsync(discipline,selection,targetId,replacement));
        }
        catch(PricingCombinationException ex)
        {
            Status = "Combine validation";
            ProgressDetail = L(ex.Message,ex.Arabic);
        }
    }

    /// <summary>
    /// The path that saves. Each change is saved right after it is made; a failed save undoes the
    /// change in memory and rethrows, and the undo record is added only after a successful save.
    /// targetId defaults to the first selected item.
    /// </summary>
    private async Task TogglePricingCombinationCoreAsync(MepDiscipline discipline,
        IReadOnlyList<BoqItem> selection, Guid? targetId=null, decimal? replacement=null)
    {
        SyncState(notifySummary:false);
        HashSet<Guid> requested=selection.Select(i=>i.Id).ToHashSet();
        BoqItem[] items=(discipline==MepDiscipline.Mechanical?State.MechanicalItems:
            State.ElectricalItems).Where(i=>requested.Contains(i.Id)).ToArray();
        if(items.Length!=requested.Count)
            throw new PricingCombinationException(
                "Selection changed; select the current items again",
                "تغير التحديد؛ اختر البنود الحالية مجددًا");
        if(items.Length==0)
            throw new PricingCombinationException("Select 2 or more items",
                "اختر بندين أو أكثر");
        Guid?[] existing=items.Select(i=>i.CombinedPricingGroupId).Distinct().ToArray();
        // Same rule as the pattern match above: one distinct value that is non-null means all
        // items share one group, so the action uncombines.
        if(existing.Length==1 && existing[0] is { } existingGroup)
        {
            PricingCombination group=State.PricingCombinations.FirstOrDefault(
                    value=>value.Id==existingGroup) ??
                throw new PricingCombinationException(
                    "The combined group is no longer available",
                    "مجموعة الدمج لم تعد متاحة");
            if(PricingCombinationService.Uncombine(State,existingGroup)){
                RefreshPricingProjection();
                try{await SaveStateAsync();}
                catch{
                    // Reapply puts back the group that was just removed, so memory matches the
                    // project that was last saved.
                    PricingCombinationService.Reapply(State,group,System.Environment.UserName);
                    RefreshPricingProjection();
                    throw;
                }
                // Recorded after the save so the undo history never holds a change that was not
                // saved.
                RecordBreakdownEdit(new(discipline,BreakdownEditKind.Combined,
                    Array.Empty<IndexedBreakdownItem>(),
                    PricingCombination:new([group],false)));
                Status = L("Combined pricing group restored to original rates.",
                    "تم فك مجموعة التسعير واستعادة الأسعار الأصلية.");
                BreakdownEditFeedback = L("Uncombined safely · Undo is available.",
                    "تم فك الدمج بأمان · التراجع متاح.");
            }
            return;
        }
        IReadOnlyList<PricingCombination> groups=[
            PricingCombinationService.CombineDirected(State,
                items.Select(i=>i.Id).ToArray(),targetId ?? items[0].Id,
                replacement,Environment.UserName)];
        RefreshPricingProjection();
        try{await SaveStateAsync();}
        catch{
            // Groups are undone in reverse order of creation, which puts back the pre-combine
            // state.
            foreach(PricingCombination group in groups.Reverse())
                PricingCombinationService.Uncombine(State,group.Id);
            RefreshPricingProjection();
            throw;
        }
        RecordBreakdownEdit(new(discipline,BreakdownEditKind.Combined,
            Array.Empty<IndexedBreakdownItem>(),
            PricingCombination:new(groups,true)));
        int affected=groups.Sum(group=>group.Members.Count);
        Status=groups.Count==1
            ?L($"Combined {affected:N0} BOQ items · quantity {groups[0].Quantity(State):N2} {groups[0].Unit}",
                $"تم دمج {affected:N0} بند · الكمية {groups[0].Quantity(State):N2} {groups[0].Unit}")
            :L($"Consolidated {groups.Count:N0} equivalent pricing groups; different items retained.",
                $"تم دمج {groups.Count:N0} مجموعات متكافئة مع الاحتفاظ بالبنود المختلفة.");
        BreakdownEditFeedback = L($"Combine complete for {affected:N0} item(s) · Undo is available.",
            $"اكتمل دمج {affected:N0} بند · التراجع متاح.");
    }

    /// <summary>
    /// Returns null when the id is not in the breakdown index.
    /// </summary>
    internal BoqItem? FindQsItem(Guid id)=>_breakdownItemIndex.GetValueOrDefault(id);

}
