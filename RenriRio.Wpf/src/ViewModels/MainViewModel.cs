/*
 * Implements the breakdown editing and BOQ drop entry points of the main view model and holds its
 * service dependencies and operation state. A dropped BOQ must pass the busy, project-folder and
 * commercial-access checks, then runs inside RunBusyAsync through ImportSourcePathsAsync. The
 * presentation edits (moving items, deleting empty families, editing family text) each swap
 * State.BreakdownPresentation for a new state. Each then records a PresentationOrdered
 * BreakdownEditTransaction, sets the "Unsaved changes" status and raises
 * BreakdownPresentationChanged. Async breakdown edits are serialized by _breakdownEditGate.
 * Failures go to State.Logs and to a JSON-lines diagnostics file.
 */
using System.ComponentModel;
using System.IO;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Domain;
using RenriRio.Infrastructure.Import;
using RenriRio.Core.Classification;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Views;
using Microsoft.Win32;
using System.Windows;
using System.Runtime.ExceptionServices;
using RenriRio.Core.Diagnostics;
using RenriRio.Infrastructure.Intelligence;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// True only while ImportActiveBoqDropAsync is running, so CancelActiveBoqDrop cannot cancel
    /// other operations that share _operationCts.
    /// </summary>
    bool activeBoqDropInProgress;
    private bool _isBreakdownEditBusy;
    bool _factorBatchActive;
    private readonly IUserInteraction _ui;
    private readonly IProjectStateStore _store;
    private readonly IWorkbookDataService _workbooks;
    private readonly BoqImportContextEnricher _semanticContext;
    private readonly TenderScopePreparation _tenderPreparation;
    private readonly IPackageFileEnumerator _files;
    private readonly IReadOnlyList<TaxonomyRule> _taxonomy;
    private readonly IReadOnlyList<PriceReference> _mechanicalPrices;
    private readonly IReadOnlyList<PriceReference> _electricalPrices;
    private readonly WorkbookReportExporter _reports;
    private readonly QuotationTemplateExporter _quotationTemplates;
    private readonly BuildingBoqExporter _buildingExporter;
    private readonly FullTenderPackageExporter _fullPackageExporter;
    private readonly IEngineerIdentityProvider _engineerIdentity;
    private readonly ICommercialAccessRuntime _commercialAccess;
    private KnowledgeMatcher _knowledgeMatcher;
    private IKnowledgeV2Repository _knowledgeRepository;
    CancellationTokenSource? _operationCts; Guid _activeImportSessionId; bool _isBusy; double _progressValue;
    /// <summary>
    /// Does nothing outside a drop, even when another operation holds a live cancellation source.
    /// </summary>
    public void CancelActiveBoqDrop() { if (activeBoqDropInProgress) _operationCts?.Cancel(); }
    /// <summary>
    /// Returns false without importing if the view model is busy, no project root folder is set, no
    /// paths are given, or commercial access is refused. Otherwise it returns whatever
    /// ImportSourcePathsAsync reported.
    /// </summary>
    public async Task<bool> ImportActiveBoqDropAsync(string[] paths, bool quickDrop = false)
    {
        if (IsBusy || string.IsNullOrWhiteSpace(State.RootFolder) || paths.Length == 0) return false;
        if (!RequestCommercialFeature(CommercialFeature.NewProcessing)) return false;
        // completed is captured by the lambda and stays false if RunBusyAsync never runs it or it
        // throws. The flag is reset in finally so a failed import does not leave drop cancellation
        // armed.
        var completed = false; activeBoqDropInProgress = true;
        // The drop goes through the program's one import path into the active project; it counts
        // as complete once that import finished.
        try { await RunBusyAsync("Importing dropped BOQs", async ct => { completed = await ImportSourcePathsAsync(paths, false, quickDrop, ImportWorkflowMode.BreakdownOnly, true, ct); }, importOperation:true); }
        finally { activeBoqDropInProgress = false; }
        return completed;
    }
    private RenriRio.Core.Domain.WorkStage? _mechanicalWorkStageFilter;
    private RenriRio.Core.Domain.WorkStage? _electricalWorkStageFilter;
    private RenriRio.Core.Domain.WorkStageScope _importWorkStageScope;
    const int BreakdownEditHistoryLimit = 40;
    private decimal _mechanicalTotal;
    private decimal _electricalTotal;
    private Guid _engineeringDependencyProject;
    private bool _engineeringWatching;
    private readonly CustomBreakdownTemplateService _customTemplates;
    private string? _exportDockRequestedFolder;
    private Guid? _quantityPresentationProject;
    private TaskCompletionSource? _importCompletion;
    bool _changingImportSession; long _importGeneration; private bool _isCancellationRequested;
    private bool _isOperationCardDismissed;
    private OperationExecution? _execution;
    private bool _pauseRequested;
    private bool _paused;
    /// <summary>
    /// Raises IsBusy, ProjectLifecycleStatus and command states only when Set reports a real
    /// change, so bindings on those values follow the edit's busy state.
    /// </summary>
    public bool IsBreakdownEditBusy {
        get => _isBreakdownEditBusy;
        private set {
            if (Set(ref _isBreakdownEditBusy, value)) {
                OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(ProjectLifecycleStatus)); RaiseCommandStates();
            }
        }
    }
    public string? BreakdownEditFeedback { get => _breakdownEditFeedback; private set => Set(ref _breakdownEditFeedback, value); }
    /// <summary>
    /// Reports bad input through the status line only, without adding a log entry.
    /// </summary>
    internal void ReportBreakdownValidation(string detail) {
        Status = "Input validation";
        ProgressDetail = detail;
    }
    /// <summary>
    /// Adds the failure to State.Logs and shows its message as feedback, status and detail. It then
    /// appends the same entry as one JSON line to Diagnostics/breakdown-actions.jsonl under the
    /// default storage root.
    /// </summary>
    internal void ReportBreakdownActionFailure(string operation, Exception error) {
        var entry = new RenriRio.Core.Domain.OperationLog(DateTimeOffset.UtcNow, operation, "FAILED", error.ToString());
        State.Logs.Add(entry);
        BreakdownEditFeedback = L("Action could not finish: ", "تعذر إكمال الإجراء: ") + error.Message;
        Status = BreakdownEditFeedback;
        ProgressDetail = error.Message;
        try {
            var folder = Path.Combine(RenriRio.Infrastructure.AppStorageOptions.CreateDefault().RootFolder, "Diagnostics");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "breakdown-actions.jsonl"), System.Text.Json.JsonSerializer.Serialize(entry) + Environment.NewLine);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { System.Diagnostics.Trace.TraceError("{0}: {1}; diagnostic write failed: {2}", operation, error, ex.Message); }
    }
    /// <summary>
    /// Refuses to start while another operation is busy, when commercial access is denied, or when
    /// the gate is taken. WaitAsync(0) does not wait, so a second edit is rejected with feedback
    /// instead of queued. The release in finally is reached only after a successful acquire,
    /// because every early return happens before the try.
    /// </summary>
    async Task RunBreakdownEditAsync(string operation, Func<Task> action) {
        if (_isBusy) { BreakdownEditFeedback = L("Wait for the current operation to finish, then retry.", "انتظر اكتمال العملية الحالية ثم أعد المحاولة."); ProgressDetail = BreakdownEditFeedback; return; }
        if (!RequestCommercialFeature(CommercialFeature.NewProcessing)) return;
        if (!await _breakdownEditGate.WaitAsync(0)) { BreakdownEditFeedback = L("The current Breakdown action is still finishing.", "إجراء تحليل الأسعار الحالي ما زال قيد الإكمال."); ProgressDetail = BreakdownEditFeedback; return; }
        try {
            IsBreakdownEditBusy = true;
            BreakdownEditFeedback = operation;
            Status = operation;
            // Awaits an empty dispatcher call at Render priority so the busy flag and status text
            // can be drawn before the action starts.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            await action();
        }
        finally { _breakdownEditGate.Release(); IsBreakdownEditBusy = false; }
    }
    /// <summary>
    /// Re-applies UniquePackagePricing unless the caller has already done so, then reconciles
    /// source partitions. It clears the cached BreakdownTree and copies the state's items into the
    /// observable collections. Pricing must run before the copy, or the grids would show the
    /// previous projection.
    /// </summary>
    void RefreshPricingProjection(bool clearSelection = true, bool alreadyProjected = false) {
        if (!alreadyProjected) UniquePackagePricing.Apply(State);
        SourcePartitionRegistry.Reconcile(State);
        State.BreakdownTree = null;
        // DeferRefresh holds back view refreshes until the collection has been replaced, so the
        // view refreshes once rather than once per change.
        using (MechanicalView.DeferRefresh()) MechanicalItems.ReplaceWith(State.MechanicalItems);
        using (ElectricalView.DeferRefresh()) ElectricalItems.ReplaceWith(State.ElectricalItems);
        // With clearSelection false the id sets are kept; ids that no longer exist simply match
        // nothing in CostFactorSelection.
        if (clearSelection) { _mechanicalSelectedIds.Clear(); _electricalSelectedIds.Clear(); }
        MechanicalView.Refresh();
        ElectricalView.Refresh();
        RaiseSummary();
        RefreshSourcePartitionPresentation();
        WorkspaceChanged?.Invoke(this, EventArgs.Empty);
        RaiseCommandStates();
    }
    internal event Action? BreakdownPresentationChanged;
    /// <summary>
    /// Items are moved one at a time, and the families are rebuilt before each move because the
    /// previous move changed the presentation. With after set, the ids are processed in reverse.
    /// For example, [A,B] placed after X becomes X,B and then X,A,B, so the given order is kept.
    /// </summary>
    internal void MoveBreakdownItems(MepDiscipline discipline, IReadOnlyList<Guid> ids, string target, Guid? anchor, bool after) {
        RequireProductiveAccess();
        if (IsBusy || IsBreakdownEditBusy) throw new InvalidOperationException("Wait for the current action.");
        var before = State.BreakdownPresentation ?? BreakdownPresentationState.Empty;
        try {
            foreach (var id in after ? ids.Reverse() : ids) {
                var items = discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems;
                var families = RenriRio.Core.UseCases.BreakdownPackagePresentation.PricingFamilies(CanonicalBreakdownOrganization.Bind(State, discipline, items), State);
                // Single throws if an id belongs to no family or to more than one. The catch then
                // restores the presentation from before the first move and rethrows, so a failed
                // batch leaves nothing half moved.
                var source = families.Single(f => f.Items.Any(i => i.Id == id));
                State.BreakdownPresentation = BreakdownManualOrdering.Move(State, families, discipline, source.Key, id, target, anchor, after).After;
            }
        } catch { State.BreakdownPresentation = before; throw; }
        // One transaction holds the before and after of the whole batch, so the moves form a
        // single history step.
        RecordBreakdownEdit(new BreakdownEditTransaction(discipline, BreakdownEditKind.PresentationOrdered, Array.Empty<IndexedBreakdownItem>(), null, null, null, null, null, null, null, null, new BreakdownOrderChange(before, State.BreakdownPresentation), null, null));
        Status = L("Unsaved changes", "تغييرات غير محفوظة")
        ;
        BreakdownPresentationChanged?.Invoke();
    }
    /// <summary>
    /// Returns silently when busy or when nothing is selected. SyncState runs first so the removal
    /// works on current state.
    /// </summary>
    internal void DeleteEmptyBreakdownFamilies(MepDiscipline discipline, IReadOnlySet<string> selected) {
        RequireProductiveAccess();
        if (IsBusy || selected.Count == 0) return;
        SyncState(notifySummary: false);
        var preview = BreakdownManualOrdering.RemoveEmptyFamilies(State, discipline, selected);
        if (!_ui.Confirm(L($"Delete {selected.Count} empty family folder(s)?", $"حذف {selected.Count} مجلد عائلة فارغ؟"),
            L("Delete selected", "حذف المحدد"))) return;
        // State is written only after the user confirms, using the removal computed at that point.
        var removed = BreakdownManualOrdering.RemoveEmptyFamilies(State, discipline, selected);
        State.BreakdownPresentation = removed.After;
        RecordBreakdownEdit(new BreakdownEditTransaction(discipline, BreakdownEditKind.PresentationOrdered, Array.Empty<IndexedBreakdownItem>(), null, null, null, null, null, null, null, null, removed, null, null));
        Status = L("Unsaved changes", "تغييرات غير محفوظة");
        ProgressDetail = L("Empty families removed · Save changes", "تم حذف العائلات الفارغة · احفظ التغييرات");
        BreakdownPresentationChanged?.Invoke();
    }
    /// <summary>
    /// Finds the family by its own id or by one of its context ids. It returns false, before any
    /// access check, when there is no saved presentation or no match.
    /// </summary>
    internal bool EditVisualFamily(RenriRio.Core.UseCases.TenderFamilyGroup family, string property, string text) {
        var before = State.BreakdownPresentation;
        var current = before?.Families.FirstOrDefault(f => f.Id == family.Key || f.Contexts.Any(c => c.Id == family.Key));
        if (current is null) return false;
        RequireProductiveAccess();
        // A title edit changes only Title. A description edit with one context updates both the
        // family and that context. With several contexts it updates only the matching context: for
        // contexts [c1,c2] and key c2, only c2 changes and the family description is kept.
        var updated = property == "WorkingFamilyTitle"
            ? current with { Title = text }
            : current with {
                Description = current.Contexts.Count == 1 ? text : current.Description,
                Contexts = current.Contexts.Select(c => c.Id == family.Key || current.Contexts.Count == 1 ? c with { Description = text } : c).ToList()
            };
        // Replaces the edited family by reference and keeps every other family instance. before is
        // non-null here because current was found in it.
        var afterState = new BreakdownPresentationState(before!.Families.Select(f => ReferenceEquals(f, current) ? updated : f).ToList());
        State.BreakdownPresentation = afterState;
        RecordBreakdownEdit(new BreakdownEditTransaction(current.Discipline, BreakdownEditKind.PresentationOrdered, Array.Empty<IndexedBreakdownItem>(), null, null, null, null, null, null, null, null, new BreakdownOrderChange(before, afterState), null, null));
        Status = L("Unsaved changes", "تغييرات غير محفوظة");
        BreakdownPresentationChanged?.Invoke();
        return true;
    }
    /// <summary>
    /// Applies a move computed against the caller's families.
    /// </summary>
    internal void MoveBreakdownPresentation(IReadOnlyList<RenriRio.Core.UseCases.TenderFamilyGroup> families, MepDiscipline discipline, string sourceFamily, Guid? itemId, string targetFamily, Guid? anchorId, bool after) {
        RequireProductiveAccess();
        if (IsBusy) throw new InvalidOperationException(L("Wait for the current action.", "انتظر اكتمال الإجراء الحالي."));
        var change = BreakdownManualOrdering.Move(State, families, discipline, sourceFamily, itemId, targetFamily, anchorId, after);
        // When Move returns the same instance for before and after, nothing is recorded and the
        // status is left unchanged.
        if (ReferenceEquals(change.Before, change.After)) return;
        State.BreakdownPresentation = change.After;
        RecordBreakdownEdit(new BreakdownEditTransaction(discipline, BreakdownEditKind.PresentationOrdered, Array.Empty<IndexedBreakdownItem>(), null, null, null, null, null, null, null, null, change, null, null));
        Status = L("Unsaved changes", "تغييرات غير محفوظة");
        ProgressDetail = L("Order updated · Save changes", "تم تحديث الترتيب · احفظ التغييرات");
        BreakdownPresentationChanged?.Invoke();
    }
    /// <summary>
    /// Accepts only the two shared text properties. It sends one TenderValueEdit per family item
    /// through ApplyTenderValues as a single labelled batch.
    /// </summary>
    internal void ApplyTenderFamily(RenriRio.Core.UseCases.TenderFamilyGroup family, string property, string value) {
        if (property is not ("WorkingFamilyTitle" or "WorkingFamilyScope"))
            throw new ArgumentException("Only shared working title and description may be edited as a family.");
        ApplyTenderValues(
            family.Items.Select(item => new TenderValueEdit(item, property, value, null)).ToArray(),
            "Edit shared family presentation");
    }
    /// <summary>
    /// Any discipline other than Mechanical reads the electrical selection. Items are taken from
    /// the displayed collection, so a selected id with no item there is left out.
    /// </summary>
    internal BoqItem[] CostFactorSelection(MepDiscipline discipline) {
        var ids = discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds;
        return (discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems).Where(item => ids.Contains(item.Id)).ToArray();
    }
    /// <summary>
    /// Counts the selected id set directly, not the items it matches.
    /// </summary>
    public int BreakdownSelectionCount(MepDiscipline discipline) => discipline == MepDiscipline.Mechanical
        ? _mechanicalSelectedIds.Count : _electricalSelectedIds.Count;
    Guid _packageHistoryProject;
    private long qsEditRevision;
    private int _scopeGeneration;
    private ProjectState? _pendingEngineeringPreparationSave;
    private CancellationTokenSource? _scopePreparationCancellation;
}
