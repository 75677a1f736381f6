/*
 * Runs exports, import-session rollback, import commit and manual BOQ edits for the main view
 * model. Every export entry goes through RunExportAsync, which refuses to overlap another export
 * or a project edit, runs the work through RunBusyAsync and then notifies ExportFinished
 * subscribers. Results are left in the ExportWorkspace* properties, and warnings are tied to the
 * project that produced them. Import-session changes first cancel and await any running import,
 * then hold _knowledgeGate while batches are rolled back, saved and swapped into State. While
 * ExportFromWorkspaceAsync runs, _exportDockRequestedFolder makes the destination pickers use the
 * dock's folder instead of a dialog.
 */
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.LocalBridge;
using RenriRio.Wpf.Services;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Windows.Threading;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Set only by RunExportAsync for the duration of one export; a second call while it is true
    /// returns immediately.
    /// </summary>
    private bool _exportOperationActive;
    /// <summary>
    /// The commercial feature check runs before the export wrapper starts. Inside the wrapper: the
    /// state is synced, the template and scope are checked, the workbook is written on a pool
    /// thread, and the output is registered as a linked export.
    /// </summary>
    private async Task ExportCustomBreakdownAsync(string path)
    {
        RequireCommercialFeature(CommercialAccess.CommercialFeature.CompanyTemplate);
        await RunExportAsync("Preparing company template", async token =>
        {
            Guid templateId;
            SyncState(true, true);
            // Without a selected template the action throws before any snapshot or file work.
            templateId = State.CustomBreakdownTemplate?.TemplateId ?? throw new InvalidOperationException(
                "Select a company template before exporting.");
            // The snapshot is taken after SyncState so the export sees the values just synced from
            // the UI.
            var exportProject = await QsExportPlan.SnapshotAsync(State, token);
            // Zero items across both disciplines together stops the export before the template
            // exporter is called.
            if (exportProject.MechanicalItems.Count + exportProject.ElectricalItems.Count == 0)
                throw new InvalidOperationException(
                    "Include at least one Breakdown scope package before export.");
            var result = await Task.Run(() =>
                _customTemplates.ExportAsync(templateId, exportProject, path, token), token);
            string? linkingWarning = null;
            try
            {
                // Relative keys for registration are computed against the workbook's own folder,
                // which can differ from the folder of the path that was passed in.
                var outputRoot = Path.GetDirectoryName(result.WorkbookPath)!;
                // Where(File.Exists) drops whichever of the two paths was not written; being lazy,
                // it is evaluated inside ToDictionary on the pool thread.
                var files = new[]
                {
                    result.WorkbookPath,
                    BreakdownWorkbookArtifacts.PricingBasisPath(exportProject, result.WorkbookPath)
                }.Where(File.Exists);
                // Each file is keyed by its path relative to outputRoot with an empty value; a
                // workbook at C:\Out\P.xlsx yields the key "P.xlsx".
                await Task.Run(() => LinkedExportEngine.CreateDefault().Register(
                    exportProject, outputRoot, "CompanyBreakdown",
                    files.ToDictionary(file => Path.GetRelativePath(outputRoot, file),
                        _ => ""),
                    Path.GetFileName(result.WorkbookPath)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only IO, access and invalid-operation failures are downgraded; the workbook
                // stays exported and the message is added to the result warnings, while any other
                // exception escapes the action.
                linkingWarning = $"Linked export registration requires retry: {ex.Message}";
            }
            // The remembered folder comes from the requested path, and it is saved before the
            // UI-facing results are set.
            State.LastExportFolder = Path.GetDirectoryName(path);
            await SaveStateAsync();
            ExportWorkspaceCompletedFolder = State.LastExportFolder;
            // Setting warnings stamps the current project id, see the property below.
            ExportWorkspaceWarnings = linkingWarning is null ? result.Warnings
                : result.Warnings.Append(linkingWarning).ToArray();
            // RunExportAsync reads this flag in its finally block to call ExportFinished
            // subscribers with true.
            ExportWorkspaceOperationCompleted = true;
            Status = "Company template export complete";
            // N0 adds group separators, so 1234 mapped items show as "1,234" in an English
            // culture.
            ProgressDetail = $"{result.Validation.MappedItems:N0} project items mapped · {result.Validation.FinalRateLinks:N0} final-rate links validated";
        });
    }

    /// <summary>
    /// The selection is copied with ToArray first, so later changes to the caller's list cannot
    /// alter what is transferred.
    /// </summary>
    public Task TransferBreakdownItemsAsync(MepDiscipline from,
        IReadOnlyList<BoqItem> selection)
    {
        var requested = selection.ToArray();
        return RunBreakdownEditAsync(
            L("Moving selected BOQ items…", "جارٍ نقل بنود المقايسة المحددة…"),
            // The one transfer path: Core's BreakdownDisciplineTransfer, saved, with its undo step.
            () => TransferBreakdownDisciplineAsync(requested, from));
    }

    /// <summary>
    /// Rebinds both discipline collections from State and then restores item selection from the
    /// transfer's before or after id sets, before for undo and after otherwise.
    /// </summary>
    private void RefreshDisciplineTransfer(DisciplineTransferSelection? selections, bool undo)
    {
        // DeferRefresh holds the view's refresh until ReplaceWith has finished, instead of
        // refreshing once per change.
        using (MechanicalView.DeferRefresh()) MechanicalItems.ReplaceWith(State.MechanicalItems);
        using (ElectricalView.DeferRefresh()) ElectricalItems.ReplaceWith(State.ElectricalItems);
        // Reset to Guid.Empty so the cached dependency project id no longer matches after items
        // move between disciplines.
        _engineeringDependencyProject = Guid.Empty;
        // A null selection leaves the current selected-id sets as they were.
        if (selections is not null)
        {
            _mechanicalSelectedIds.Clear();
            _electricalSelectedIds.Clear();
            _mechanicalSelectedIds.UnionWith(undo ? selections.MechanicalBefore
                : selections.MechanicalAfter);
            _electricalSelectedIds.UnionWith(undo ? selections.ElectricalBefore
                : selections.ElectricalAfter);
        }
        // Explicit refreshes are needed because the deferred blocks above ended before the
        // selected-id sets changed.
        MechanicalView.Refresh();
        ElectricalView.Refresh();
        RaiseSummary();
        RefreshSourcePartitionPresentation();
        WorkspaceChanged?.Invoke(this, EventArgs.Empty);
        RaiseCommandStates();
    }

    internal bool HasEarnedOutput => _commercialAccess.HasEarnedOutput(State);
    /// <summary>
    /// One-time delivery of the saved result: confirm, pick a folder, open a delivery lease, then
    /// export under that lease.
    /// </summary>
    internal async Task DeliverEarnedOutputAsync()
    {
        // _earnedOutputInProgress stops a second click from starting another delivery while the
        // dialogs from the first are still open.
        if (IsBusy || _earnedOutputInProgress || !HasEarnedOutput)
            return;
        _earnedOutputInProgress = true;
        try
        {
            if (!_ui.Confirm(L(
                "Export the saved result of your last completed run? This one-time delivery uses the unchanged saved result; it does not unlock editing or start another run.",
                "هل تريد تصدير النتيجة المحفوظة لآخر عملية مكتملة؟ هذا التسليم لمرة واحدة يستخدم النتيجة المحفوظة دون تغيير، ولا يفتح التعديل أو يبدأ عملية جديدة."), L("Export authorized result", "تصدير النتيجة المعتمدة")))
                return;
            var destination = _ui.SelectFolder(L("Choose the final result folder",
                "اختر مجلد النتيجة النهائية"), State.LastExportFolder);
            // A cancelled folder dialog returns before any lease is requested.
            if (destination is null) return;
            var delivery = await _commercialAccess.BeginEarnedOutputAsync(State,
                CancellationToken.None);
            // A null delivery is reported as already delivered, and nothing is exported.
            if (delivery is null)
            {
                _ui.Info(L("This saved result was already delivered.",
                    "تم تسليم هذه النتيجة المحفوظة بالفعل."), "MEP RalviNo");
                return;
            }
            // IsBusy is checked again because another operation may have started during the await;
            // the lease just obtained is aborted rather than left open.
            if (IsBusy)
            {
                await delivery.Lease.AbortAsync(true, CancellationToken.None);
                return;
            }
            await RunBusyAsync(L("Exporting authorized result", "جارٍ تصدير النتيجة المعتمدة"),
                // The saved result is written from the delivery's own snapshot; the export settles
                // the lease (complete once published, abort before that).
                token => GenerateQsExportAsync(destination, delivery, token), false, delivery.Lease, false);
        }
        catch (Exception ex) when (ex is CommercialAccess.CommercialAccessException or IOException
            or System.Security.Cryptography.CryptographicException)
        {
            // Only commercial-access, IO and cryptographic failures are turned into this message;
            // any other exception propagates after the flag is reset.
            _ui.Info(L("The saved result could not be delivered. The account service must confirm the original completed run and unchanged sources before export. No new run was used.",
                "تعذر تسليم النتيجة المحفوظة. يجب أن تؤكد خدمة الحساب العملية الأصلية المكتملة والمصادر غير المتغيرة قبل التصدير. لم تُستهلك عملية جديدة."),
                "MEP RalviNo");
        }
        finally { _earnedOutputInProgress = false; }
    }
    private bool _earnedOutputInProgress;
    public void RefreshExportEligibility() => RaiseCommandStates();
    /// <summary>
    /// Optional provider of the quantity-survey workspace to export; when it is unset or returns
    /// null, State.QuantitySurvey is used.
    /// </summary>
    internal Func<QuantitySurveyWorkspace?>? QuantitySurveyExportSelection { get; set; }
    private QuantitySurveyWorkspace? CaptureQuantitySurveyExport()
        => ExportWorkspaceInventory.CaptureQuantitySurvey(
            (QuantitySurveyExportSelection?.Invoke() ?? State.QuantitySurvey));

    private string ExportMemoryMessage => L(
        "Windows could not allocate enough memory to finish the export. Close unused applications, check the destination folder, then retry there to reuse verified files.",
        "تعذّر على Windows تخصيص ذاكرة كافية لإكمال التصدير. أغلق التطبيقات غير المستخدمة، وراجع مجلد الوجهة، ثم أعد المحاولة في المجلد نفسه للاستفادة من الملفات التي تم التحقق منها.");
    /// <summary>
    /// Recursive. It is true for an OutOfMemoryException itself, for one inside any inner exception
    /// of an AggregateException, or for one anywhere down the InnerException chain. A null error
    /// gives false.
    /// </summary>
    private static bool IsExportMemoryFailure(Exception? error)
        => error is OutOfMemoryException
            || (error is AggregateException aggregate
                && aggregate.InnerExceptions.Any(IsExportMemoryFailure))
            || error?.InnerException is { } inner && IsExportMemoryFailure(inner);
    private string ExportRuleTimeoutMessage => L(
        "An export check exceeded its time limit. Retry when the computer is less busy. If this repeats, review the source descriptions and export a smaller scope.",
        "تجاوز أحد فحوص التصدير الوقت المسموح. أعد المحاولة عندما يقل الضغط على الجهاز. إذا تكرر ذلك، فراجع أوصاف البنود وصدّر نطاقًا أصغر.");
    public bool IsExportOperationActive => _exportOperationActive;
    internal event Action<bool>? ExportFinished;
    /// <summary>
    /// Runs one export through RunBusyAsync, then notifies ExportFinished subscribers.
    /// </summary>
    internal async Task RunExportAsync(string title, Func<CancellationToken, Task> action)
    {
        // A second export while one is active is silently dropped; a busy project or an active
        // package edit is reported instead.
        if (_exportOperationActive) return;
        if (IsBusy || PackageEditActive)
        {
            ExportWorkspaceFailure = L(
                "Another operation is updating the project. Finish or cancel it, then retry export. Your export remains available.",
                "هناك عملية تحدّث المشروع. أكملها أو ألغها ثم أعد التصدير. التصدير يظل متاحًا.");
            ProgressDetail = ExportWorkspaceFailure;
            _ui.Info(ExportWorkspaceFailure, "MEP RalviNo"); return;
        }
        // The completion and failure values are reset so the results of a previous export cannot
        // leak into this one.
        ExportWorkspaceOperationCompleted = false;
        ExportWorkspaceFailure = null;
        _exportOperationActive = true; OnPropertyChanged(nameof(IsExportOperationActive));
        RaiseCommandStates();
        try { await RunBusyAsync(title, action, false, null, false); }
        finally
        {
            _exportOperationActive = false; OnPropertyChanged(nameof(IsExportOperationActive));
            RaiseCommandStates();
            // Subscribers are called with true after a completed export, or with false when Status
            // is "Needs attention"; in any other outcome none is called.
            if (ExportWorkspaceOperationCompleted || Status == "Needs attention")
                foreach (Delegate subscriber in ExportFinished?.GetInvocationList() ?? [])
                {
                    // Each subscriber runs separately and its exceptions are swallowed, so one
                    // handler that fails cannot skip the rest or escape the finally block.
                    try { ((Action<bool>)subscriber).Invoke(
                        ExportWorkspaceOperationCompleted); }
                    catch (Exception) { }
                }
        }
    }
    public string? ExportWorkspaceCompletedFolder { get; private set; }
    public bool ExportWorkspaceOperationCompleted { get; private set; }
    public string? ExportWorkspaceFailure { get; private set; }
    /// <summary>
    /// The warning list is stored together with the id of the project it belongs to.
    /// </summary>
    private IReadOnlyList<string> _exportWorkspaceWarnings = [];
    private Guid? _exportWarningsProject;
    public IReadOnlyList<string> ExportWorkspaceWarnings
    {
        // After a project switch the getter returns an empty list without clearing the stored one,
        // so switching back shows the old warnings again.
        get => _exportWarningsProject == State.ProjectId
            ? _exportWorkspaceWarnings : [];
        private set
        {
            _exportWorkspaceWarnings = value;
            _exportWarningsProject = State.ProjectId;
        }
    }
    /// <summary>
    /// Syncs without the flags used elsewhere, captures the workspace with false, then attaches the
    /// selected quantity survey.
    /// </summary>
    public ProjectState CaptureExportWorkspace()
    {
        SyncState(false, false);
        var project = ExportWorkspaceInventory.Capture(State, false);
        project.QuantitySurvey = CaptureQuantitySurveyExport();
        return project;
    }
    /// <summary>
    /// Captures an inventory while letting the UI keep running, and cancels if the project or its
    /// quantity-survey edits change meanwhile.
    /// </summary>
    internal async Task<ProjectState> CaptureInventoryAsync(CancellationToken token)
    {
        SyncState(false, false);
        var project = State;
        // The project reference and qsEditRevision are captured here; the callback compares them
        // on every yield.
        var revision = qsEditRevision;
        var quantitySurvey = CaptureQuantitySurveyExport();
        var captured = await ExportWorkspaceInventory.CaptureInventoryAsync(
            project,
            async () => {
                // The Background priority lets pending UI work run between capture steps before
                // the checks below.
                await Dispatcher.Yield(DispatcherPriority.Background);
                token.ThrowIfCancellationRequested();
                if (!ReferenceEquals(project, State) || revision != qsEditRevision)
                    throw new OperationCanceledException(
                        "Project changed during inventory capture.", token);
            }, token);
        // The quantity survey is captured before the run but attached afterwards, so it reflects
        // the moment the capture started.
        captured.QuantitySurvey = quantitySurvey;
        return captured;
    }
    public string BrowseExportWorkspaceDestination(string current)
        => _ui.SelectFolder(ExportLabel("Destination"), current);
    /// <summary>
    /// The language flag is taken from the UI at each call, so the labels follow a language switch.
    /// </summary>
    public string ExportLabel(string key)
        => LocalizationService.ExportText(key, _ui.Language == AppLanguage.Arabic);
    /// <summary>
    /// The export dock's run into the chosen folder: mode 0 the full MEP tender package, 1 the
    /// breakdown only, 2 the priced building BOQs only.
    /// </summary>
    public async Task ExportFromWorkspaceAsync(int mode, string destination)
    {
        // The dock folder overrides the destination dialogs only for this call; the finally block
        // clears it even when the export throws. Any mode other than 1 or 2 runs the full package.
        _exportDockRequestedFolder = destination;
        try
        {
            if (mode == 1) await ExportBreakdownAsync();
            else if (mode == 2) await ExportBuildingBoqsToAsync(destination);
            else await ExportFullTenderPackageToAsync(destination);
        }
        finally { _exportDockRequestedFolder = null; }
    }
    public bool TryOpenExportWorkspaceFolder()
    {
        // Only a completed export offers a folder, and only one that still exists on disk.
        var path = ExportWorkspaceOperationCompleted ? ExportWorkspaceCompletedFolder : null;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        _ui.OpenFolder(path);
        return true;
    }

    private string? ChooseExportDestination(string title)
        => _exportDockRequestedFolder ?? _ui.SelectFolder(title, State.LastExportFolder);
    /// <summary>
    /// .xlsm is used only when the company-template feature is allowed, the template is
    /// authoritative for pricing and its workbook format is .xlsm or .xltm; otherwise .xlsx.
    /// </summary>
    private string? ChooseBreakdownDestination()
    {
        var extension = AllowsCommercialFeature(CommercialAccess.CommercialFeature.CompanyTemplate)
            && BreakdownAuthority == BreakdownPricingAuthority.TemplateAuthoritativePricing
            && SelectedCustomBreakdownTemplate?.Mapping.WorkbookFormat is ".xlsm" or ".xltm"
                ? ".xlsm" : ".xlsx";
        var defaultName = SafeName(State.ProjectName) + " - MEP Breakdown" + extension;
        if (_exportDockRequestedFolder is null)
            return _ui.SaveXlsx("Export Your Breakdown", defaultName, State.LastExportFolder);
        // With a dock folder no dialog is shown; if "P - MEP Breakdown.xlsx" exists, "(2)" and
        // then "(3)" are tried until a free name is found.
        var candidate = Path.Combine(_exportDockRequestedFolder, defaultName);
        for (var n = 2; File.Exists(candidate); n++)
            candidate = Path.Combine(_exportDockRequestedFolder,
                $"{Path.GetFileNameWithoutExtension(defaultName)} ({n}){extension}");
        return candidate;
    }

    private static async Task<PreparedImportedCollections> PrepareImportedCollectionsAsync(
        ProjectState owner, CancellationToken token)
    {
        // The list references are read on the caller's thread before Task.Run, so the projection
        // works on the lists held at that moment.
        var mechanical = owner.MechanicalItems;
        var electrical = owner.ElectricalItems;
        // The using declaration disposes the measurement at method end, so it covers the awaited
        // background work.
        using var timing = PipelineTiming.Measure("Imported collections preparation");
        return await Task.Run(() =>
        {
            var projectedMechanical = UniquePackagePricing.Project(mechanical);
            token.ThrowIfCancellationRequested();
            var projectedElectrical = UniquePackagePricing.Project(electrical);
            token.ThrowIfCancellationRequested();
            return new PreparedImportedCollections(owner, mechanical, electrical,
                projectedMechanical, projectedElectrical);
        }, token);
    }
    /// <summary>
    /// True only when the quantity-survey presentation marker names the current project and that
    /// project has a quantity survey.
    /// </summary>
    private bool ImportPresentationIsQs
        => _quantityPresentationProject == State.ProjectId && State.QuantitySurvey is not null;
    private void RefreshImportSession()
        => ImportSession.Synchronize(State.ProjectId, ImportedFiles);
    private void StartImportPresentationSession(bool quantitySurvey = false)
    {
        // The change is computed before the marker is overwritten, because ImportPresentationIsQs
        // reads that marker.
        var changedPresentation = quantitySurvey != ImportPresentationIsQs;
        _quantityPresentationProject = quantitySurvey ? State.ProjectId : null;
        // Switching presentation starts a new session; keeping the same presentation completes the
        // import inside the current session.
        if (changedPresentation) ImportSession.Start(State.ProjectId, ImportedFiles);
        else ImportSession.CompleteImport(State.ProjectId, ImportedFiles);
        OnPropertyChanged(nameof(ImportedFiles));
        RaiseCommandStates();
    }
    internal long ImportGeneration => _importGeneration;
    /// <summary>
    /// A session change is allowed when none is in progress, and either nothing is busy or a
    /// running import can be awaited.
    /// </summary>
    public bool CanChangeImportSession => !_changingImportSession && (!IsBusy || _importCompletion is not null);
    /// <summary>
    /// Without undoBatch the whole import session is cleared; with it, batches are undone back to
    /// and including that one.
    /// </summary>
    public async Task ChangeImportSessionAsync(Guid? undoBatch = null)
    {
        if (!CanChangeImportSession) return;
        var projectId = State.ProjectId;
        _changingImportSession = true;
        // Bumping the generation stops RunInstantDropAsync from raising QuantitySurveyReady for an
        // import that was started earlier.
        _importGeneration++; // Cooperative import stop is followed by an exclusive data gate.
        OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(CanChangeImportSession)); RaiseCommandStates();
        try
        {
            var completion = _importCompletion;
            // The running import is cancelled and awaited before the gate, so rollback never
            // overlaps its writes.
            if (completion is not null) { _operationCts?.Cancel(); await completion.Task; }
            await _knowledgeGate.WaitAsync();
            try
            {
                // If the project was switched while waiting, nothing is changed.
                if (State.ProjectId != projectId) return;
                SyncState(true, false);
                // Rollback acts on the captured project, which becomes State only after SaveAsync
                // returns; a throw before that leaves State as it was.
                var staged = ExportWorkspaceInventory.Capture(State, true);
                if (undoBatch is not null)
                {
                    // An unknown batch, or one already undone, in either the project or the
                    // quantity-survey history makes the call a no-op.
                    if (!staged.ImportBatches
                        .Concat(staged.QuantitySurvey?.ImportBatches ?? [])
                        .Any(b => b.Id == undoBatch && !b.Undone)) return;
                    ImportBatch batch;
                    // Undo removes newer batches in reverse order
                    // until the requested entry is restored.
                    do
                    {
                        // Each pass undoes whatever Latest returns and stops once that is the
                        // requested batch; if Latest returns C and then B for a target of B, both
                        // are undone. A null from Latest throws.
                        batch = ImportSessionRollback.Latest(staged)
                            ?? throw new InvalidOperationException("Import history changed.");
                        ImportSessionRollback.Undo(staged, batch.Id);
                    } while (batch.Id != undoBatch.Value);
                }
                else ImportSessionRollback.Clear(staged);
                await _store.SaveAsync(staged);
                State = staged;
                var latestRemaining = ImportSessionRollback.Latest(staged);
                // The quantity-survey presentation is kept when the newest remaining batch is not
                // a live batch of the project itself.
                _quantityPresentationProject = latestRemaining is not null
                    && !staged.ImportBatches.Any(b => !b.Undone && b.Id == latestRemaining.Id)
                    ? staged.ProjectId : null;
                ReloadCollections();
                RefreshAutomationPresentation();
                ImportSession.Start(staged.ProjectId, ImportedFiles);
                QuantitySurveyChanged?.Invoke(this, EventArgs.Empty);
                Status = undoBatch is null ? L("Ready", "جاهز") : L("Last BOQ import undone", "تم التراجع عن آخر استيراد للمقايسات");
                ProgressDetail = string.Empty;
            }
            finally { _knowledgeGate.Release(); }
        }
        catch (Exception ex) { _ui.Info(ex.Message, L("Import session could not be changed", "تعذر تعديل جلسة الاستيراد")); }
        finally
        {
            _changingImportSession = false;
            OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(CanChangeImportSession)); RaiseCommandStates();
        }
    }

    /// <summary>
    /// Applies the prepared collections, reconciles source partitions, arms the lease and saves.
    /// The active project must still be owner at both checks, or it throws before saving.
    /// </summary>
    private async Task CommitImportAsync(ProjectState owner,
        ProjectState staged, PreparedImportedCollections? collections,
        CommercialAccess.CommercialUsageLease? lease, CancellationToken token)
    {
        if (!ReferenceEquals(State, owner))
            throw new InvalidOperationException(
                "The active project changed during import.");
        await _execution.WaitAsync();
        token.ThrowIfCancellationRequested();

        var finalizingStage = L("Finalizing import", "جارٍ تثبيت الاستيراد");
        _operationSubtitle = finalizingStage;
        OnPropertyChanged(nameof(OperationSubtitle));
        ReportOperationProgress(finalizingStage,
            L("Verifying the processed project", "جارٍ التحقق من المشروع المعالج"), 98, true);
        // Partition reconciliation runs only when collections were applied.
        collections?.Apply(staged);
        if (collections is not null)
            SourcePartitionRegistry.Reconcile(staged);
        if (lease is not null)
        {
            // The lease is armed with the staged project before the final save, so it sees the
            // verified result.
            await lease.ArmProjectCompletionAsync(staged, token);
        }

        // Re-check immediately before the disk commit in case another project
        // load slipped in between the UI check and acquiring the gate.
        await _execution.WaitAsync();
        token.ThrowIfCancellationRequested();
        if (!ReferenceEquals(State, owner))
            throw new InvalidOperationException(
                "The active project changed before saving.");
        ReportOperationProgress(finalizingStage,
            L("Saving the verified workspace", "جارٍ حفظ مساحة العمل بعد التحقق منها"), 99, true);
        // Task.Run with an async lambda is unwrapped, so this await lasts until the save itself
        // finishes.
        using (PipelineTiming.Measure("FinalCommit"))
            await Task.Run(() => _store.SaveAsync(staged));
    }
    public event EventHandler? QuantitySurveyReady;
    public event EventHandler? QuantitySurveyChanged;
    /// <summary>
    /// true maps to QuantitySurveyOnly and false to BreakdownOnly.
    /// </summary>
    public Task RunInstantDropAsync(string[] paths, bool qs, bool arabic)
        => RunInstantDropAsync(paths, qs ? ImportWorkflowMode.QuantitySurveyOnly : ImportWorkflowMode.BreakdownOnly, arabic);
    public async Task RunInstantDropAsync(string[] paths, ImportWorkflowMode mode,
        bool arabic, bool quickDrop = false)
    {
        if (IsBusy || paths.Length == 0) return;
        if (!RequestCommercialFeature(CommercialAccess.CommercialFeature.NewProcessing)) return;
        // Any mode other than BreakdownOnly imports a quantity survey, and any mode other than
        // QuantitySurveyOnly prices a breakdown; other modes do both.
        var qs = mode != ImportWorkflowMode.BreakdownOnly;
        var pricing = mode != ImportWorkflowMode.QuantitySurveyOnly;
        // Captured before the import so that a later ChangeImportSessionAsync can suppress
        // QuantitySurveyReady.
        var generation = _importGeneration;
        // A partially failed batch may already have changed state. Close it
        // without creating a duplicate quick-drop success notification.
        var completed = false;
        await RunBusyAsync(qs ? "Importing Quantity Survey BOQs" : "Importing Breakdown BOQs", async token =>
        {
            token.ThrowIfCancellationRequested();
            // The dropped sources go through the program's one import path: scan, the commercial
            // processing lease, extraction, the verified commit and the UI projection.
            completed = await ImportSourcePathsAsync(paths, qs, quickDrop, mode, pricing, token);
            // A failed or partial import skips the summary and eligibility refresh.
            if (!completed) return;
            if (pricing)
            {
                OnPropertyChanged(nameof(ImportedFiles));
                RaiseSummary();
            }
            RefreshExportEligibility();
        }, false, null, true);
        // Attach deferred work only after the serialized import commit above.
        // A persistence failure must leave the previous verified edits untouched.
        if (qs && completed && generation == _importGeneration)
            QuantitySurveyReady?.Invoke(this, EventArgs.Empty);
    }
    public Task<ManualSourceIndex> BuildManualSourceIndexAsync(CancellationToken token = default)
    {
        SyncState(false, true);
        // The lists are copied with ToList so the index built on a pool thread is unaffected by
        // later edits; QuantitySurvey is shared by reference.
        var snapshot = new ProjectState {
            ProjectId = State.ProjectId,
            MechanicalItems = State.MechanicalItems.ToList(),
            ElectricalItems = State.ElectricalItems.ToList(),
            QuantitySurvey = State.QuantitySurvey,
            ImportAudits = State.ImportAudits.ToList(),
            UnclassifiedItems = State.UnclassifiedItems.ToList(),
            MepRelevanceReview = State.MepRelevanceReview.ToList()
        };
        return Task.Run(() => new ManualSourceIndex(snapshot, token), token);
    }
    public async Task<bool> ApplyManualItemBatchAsync(
        ManualSourceIndex index, ManualItemBatch batch, CancellationToken token = default)
    {
        // The result is true only when a non-empty batch was applied without an exception.
        var applied = false;
        await RunBreakdownEditAsync(
            L("Applying reviewed BOQ items…", "جارٍ تطبيق بنود المقايسة المعتمدة…"),
            async () =>
            {
                token.ThrowIfCancellationRequested();
                // A batch with no new items and no destinations does nothing, so false is
                // returned.
                if (batch.NewItems.Count == 0 && batch.Destinations.Count == 0) return;
                // The reviewed items go through the one manual-item path: applied against the
                // dialog's index, saved, and recorded for undo; a failed save restores the project.
                await ApplyManualBatchAsync(batch, token, index);
                applied = true;
            });
        return applied;
    }

    public string OperationTitle => _operationTitle;
    /// <summary>
    /// Paused takes priority over pause-requested, which takes priority over the current stage
    /// text.
    /// </summary>
    public string OperationSubtitle => _paused
        ? L("Paused safely", "متوقف مؤقتًا بأمان")
        : _pauseRequested
            ? L("Pausing after current step…", "جارٍ الإيقاف بعد الخطوة الحالية…")
            : _operationSubtitle;
    public string OperationHelperText => _paused
        ? L("Paused. Resume to continue, or cancel safely.", "متوقف مؤقتًا. يمكنك المتابعة أو الإلغاء بأمان.")
        : L("You can continue working. This job will keep running.", "يمكنك مواصلة العمل. ستستمر العملية في الخلفية.");
    public string ProgressCountText => _progressCountText;
    /// <summary>
    /// Once a pause is requested the glyph shows ▶ to offer resume.
    /// </summary>
    public string PauseGlyph => _pauseRequested ? "▶" : "Ⅱ";

}
