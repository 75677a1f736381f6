/*
 * Partial view-model code that saves quantity-survey profiles and unit-rate analyses, runs Excel
 * and Quick Drop exports, prepares scope add-ons in the background, and stores which breakdown
 * sources are visible. Most operations check access first, guard against the project or item
 * changing during an await, change State, and end with SaveStateAsync. Quick Drop exports keep one
 * JobRecord in QuickDropExportJob, so the box can poll it or cancel it by id. Scope preparation
 * uses a generation counter and field snapshots, so a late or superseded background result never
 * overwrites newer edits.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Core.UseCases;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Marks every item whose pricing basis changed for review, then saves. The pricing-impact
    /// preview runs before any change, so a failed or stale preview leaves the project untouched.
    /// </summary>
    internal async Task SaveQsProfileAsync(Core.Analysis.QsProjectProfile profile, string currency)
    {
        RequireProductiveAccess();
        var project = State;
        var revision = qsEditRevision;
        var oldCurrency = project.PricingCurrency;
        var impact = await PreviewPricingImpactAsync(profile);
        // The preview awaits, so another edit or a project switch could land in between. The
        // project reference and the edit revision must both still match the values captured before
        // the await, or nothing is applied.
        if (!ReferenceEquals(State, project) || revision != qsEditRevision)
            throw new InvalidOperationException("Project changed while calculating pricing impact.");
        // Bumping the revision makes any other save that was started before this one fail its own
        // check at the line above.
        LastPricingImpact = impact; qsEditRevision++;
        var affected = impact.UpdatedContexts.Keys.ToHashSet();
        // A currency change touches every price, so all mechanical and electrical item ids are
        // added to those the preview reported.
        if (oldCurrency != currency) affected.UnionWith(State.MechanicalItems.Concat(State.ElectricalItems).Select(i => i.Id));
        State.QsProfile = profile;
        ProjectCurrency = currency;
        OnPropertyChanged(nameof(State));
        // Builds a new match list in which only affected BoqIds become Review with the reason
        // text; other matches keep their state.
        State.QsAnalysisMatches = State.QsAnalysisMatches.Select(m => affected.Contains(m.BoqId)
            ? m with { State = Core.Analysis.AnalysisMatchState.Review, Reason = "Pricing basis changed for this item; saved prices and engineer decisions retained." }
            : m)
            .ToList();
        // Ids with no matching item are skipped, so only items still in the project get the Review
        // status.
        foreach (var id in affected) { var item = FindQsItem(id); if (item is not null) item.QsAnalysisStatus = "Review"; }
        // The audit entry stores the whole profile as JSON with the current Windows user and a UTC
        // time, and has no item id.
        State.QsAnalysisAudit.Add(new(Guid.NewGuid(), State.ProjectId, null, "Project profile", Environment.UserName, System.Text.Json.JsonSerializer.Serialize(profile), DateTimeOffset.UtcNow));
        await SaveStateAsync();
    }

    /// <summary>
    /// Saves an unapproved analysis draft for one item and, when an inline item edit came with it,
    /// attaches that edit to the stored draft.
    /// </summary>
    internal async Task SaveQsAnalysisDraftAsync(
        Core.Domain.BoqItem item,
        Core.Analysis.ProjectAnalysisInstance draft,
        Core.Analysis.AnalysisTemplateVersion template,
        Core.Analysis.ProjectAnalysisOverride inputs,
        Core.Analysis.AnalysisItemEdit? edit = null,
        string originalFingerprint = "")
    {
        RequireProductiveAccess();
        // The item must be the same instance the index holds for its id. An item that was reloaded
        // or replaced under the same id is refused.
        if (!_breakdownItemIndex.TryGetValue(item.Id, out var current) || !ReferenceEquals(current, item))
            throw new InvalidOperationException("The selected project item changed.");
        SyncState(false, true);
        // The fingerprint is checked only for item edits, and after SyncState. An item changed
        // since the builder opened is then refused instead of having the edit applied over it.
        if (edit is not null && Core.Analysis.AnalysisItemEdit.Fingerprint(item) != originalFingerprint)
            throw new InvalidOperationException("The item changed while editing. Reopen Unite Rate Builder.");
        var savedDraft = Core.Analysis.AnalysisApproval.SaveDraft(State, item, draft, template, inputs);
        if (edit is not null)
        {
            // The saved draft is swapped for a copy that carries the edit and fingerprint. The
            // copy is added at the end of the list.
            State.QsAnalysisDrafts.Remove(savedDraft);
            State.QsAnalysisDrafts.Add(savedDraft with { ItemEdit = edit, ItemFingerprint = originalFingerprint });
        }
        await SaveStateAsync();
    }

    /// <summary>
    /// Approves and saves an analysis after the same item-identity and fingerprint guards as the
    /// draft save. It returns whatever the shared save path returns.
    /// </summary>
    internal async Task<Core.Analysis.ProjectAnalysisInstance?> SaveQsAnalysisAsync(
        Core.Domain.BoqItem item, Core.Analysis.ProjectAnalysisInstance draft,
        Core.Analysis.AnalysisTemplateVersion template, Core.Analysis.ProjectAnalysisOverride inputs,
        bool reset, string confirmedFingerprint = "", Core.Analysis.AnalysisItemEdit? edit = null,
        string originalFingerprint = "",
        bool localException = false)
    {
        RequireProductiveAccess();
        if (!_breakdownItemIndex.TryGetValue(item.Id, out var current) || !ReferenceEquals(current, item))
            throw new InvalidOperationException("The selected project item changed.");
        SyncState(false, true);
        if (edit is not null && Core.Analysis.AnalysisItemEdit.Fingerprint(item) != originalFingerprint)
            throw new InvalidOperationException("The item changed while editing. Reopen Unite Rate Builder.");
        // The approved analysis goes through the one shared save path (approval check, rollback, save).
        return await SaveSharedAnalysisCoreAsync(item, localException, edit, originalFingerprint, reset, draft, inputs,
            template, confirmedFingerprint);
    }

    /// <summary>
    /// Picks the Arabic or English text from the current UI language. The export status line shows
    /// it when linked BOQ rows were written.
    /// </summary>
    private string WpsRefreshInstructions => _ui.Language == AppLanguage.Arabic
        ? "في WPS، احفظ ملف تحليل الأسعار وأغلقه، ثم أعد فتح المقايسة المسعّرة وحدّث الارتباطات."
        : "In WPS, save and close the price breakdown, then reopen the priced BOQ and update its links.";
    internal event Action<Core.Domain.BoqItem>? QsAnalysisReviewRequested;

    /// <summary>
    /// Exports the priced breakdown for an optional discipline and stage. If the commercial feature
    /// is refused it returns without exporting, whereas the Require calls throw.
    /// </summary>
    internal async Task ExportQsWorkbookAsync(string path, MepDiscipline? discipline = null, WorkStage? stage = null)
    {
        if (!RequestCommercialFeature(RenriRio.Wpf.CommercialAccess.CommercialFeature.BasicExport)) return;
        await RunExportAsync("Preparing Excel export", async ct =>
        {
            SyncState(true, false);
            var project = State;
            // The exporter takes its own snapshot of the project, then writes the priced breakdown
            // with its linked BOQ copies; the project records the folder only after it finished.
            var result = await Task.Run(() => _reports.ExportBreakdown(project, path, discipline, stage, true, ct), ct);
            // GetDirectoryName returns null for a root path, and the previous export folder is
            // kept in that case.
            State.LastExportFolder = Path.GetDirectoryName(path) ?? State.LastExportFolder;
            State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "EXPORT_BREAKDOWN", "COMPLETED", result.WorkbookPath));
            // The project is saved before the completion flags are set, so a failed save never
            // reports the export as finished.
            await SaveStateAsync();
            ExportWorkspaceCompletedFolder = State.LastExportFolder;
            ExportWorkspaceOperationCompleted = true;
            Status = "Breakdown exported";
            // For example, 1234 linked rows are shown with group separators, as 1,234 in an
            // English culture, followed by the WPS instructions. With no linked rows only the
            // workbook path is shown.
            ProgressDetail = result.LinkedRows > 0
                ? $"{result.WorkbookPath} · {result.LinkedRows:N0} linked BOQ rows · {WpsRefreshInstructions}"
                : result.WorkbookPath;
        });
    }

    /// <summary>
    /// Saves the project, then copies its current state file into a new folder under the bridge
    /// root and returns the copy's path.
    /// </summary>
    public async Task<string> CreateQuickDropSnapshotAsync()
    {
        RequireCommercialFeature(CommercialFeature.QuickDropBox);
        // Saving first makes the copied file match the in-memory project.
        await SaveStateAsync();
        // A GUID in "N" format (32 hex digits, no hyphens) gives each snapshot its own folder, so
        // earlier snapshots are never overwritten.
        var destinationDirectory = Path.Combine(RenriRio.LocalBridge.BridgePaths.Root, "Snapshots", Guid.NewGuid().ToString("N"));
        var destination = Path.Combine(destinationDirectory, "active.mepx.json");
        await Task.Run(() =>
        {
            Directory.CreateDirectory(destinationDirectory);
            File.Copy(_store.CurrentStatePath, destination, true);
        });
        return destination;
    }

    /// <summary>
    /// The one Quick Drop job this view model tracks. Starting a new run replaces it.
    /// </summary>
    internal RenriRio.LocalBridge.JobRecord? QuickDropExportJob { get; private set; }

    /// <summary>
    /// Imports dropped BOQs into the open project and exports them to the request's destination. It
    /// tracks progress in a JobRecord and saves that record through the bridge when it ends.
    /// </summary>
    internal async Task RunQuickDropExportAsync(RenriRio.LocalBridge.QuickDropRequest request)
    {
        request.Validate();
        if (IsBusy) throw new InvalidOperationException("Another operation is running.");
        // A single workbook or a QS request needs only new processing; several breakdown workbooks
        // make the full tender package and also need full package export.
        RequireCommercialFeature(CommercialFeature.QuickDropBox); RequireCommercialFeature(CommercialFeature.NewProcessing); RequireCommercialFeature(RenriRio.LocalBridge.QuickDropRequest.IsSingleWorkbook(request.Sources) || request.QuantitySurvey ? CommercialFeature.NewProcessing : CommercialFeature.FullPackageExport);
        var job = new RenriRio.LocalBridge.JobRecord
        {
            Id = request.Id,
            Sources = request.Sources.ToList(),
            Source = request.Sources[0],
            Action = request.QuantitySurvey ? "quantity-survey" : "breakdown",
            Command = "quickdrop-export",
            Status = "Processing",
            Stage = "Preparing",
            OutputParent = request.Destination
        };
        // The job is published before work starts, so a poll during the run finds it and reads
        // live progress.
        QuickDropExportJob = job;
        // The timer covers import and export. Its elapsed seconds are appended to Detail, for
        // example " (12.35s)".
        var clock = System.Diagnostics.Stopwatch.StartNew();
        await RunBusyAsync("Processing BOQs", async ct =>
        {
            // The dropped sources go through the program's one import path into the open project,
            // then the result is written to the request's destination.
            var single = RenriRio.LocalBridge.QuickDropRequest.IsSingleWorkbook(request.Sources);
            // A false import result ends the run early with the job still Processing; the code
            // after RunBusyAsync then settles it.
            if (!await ImportSourcePathsAsync(request.Sources, request.QuantitySurvey, true,
                    request.QuantitySurvey ? ImportWorkflowMode.QuantitySurveyOnly : ImportWorkflowMode.BreakdownOnly,
                    !request.QuantitySurvey, ct))
                return;
            job.Stage = "Exporting";
            if (request.QuantitySurvey)
                job.OutputPath = await Task.Run(() => RenriRio.Infrastructure.Export.QuickDropOutput.ExportQuantitySurvey(State,
                    State.QuantitySurvey?.Packages ?? [], request.Destination, single, request.Arabic, ct), ct);
            else if (single)
            {
                // The box offers the last output folder again, so the export reserves a free
                // workbook/basis name pair (preserveExistingFiles) instead of meeting the Pricing
                // Basis.xlsx an earlier drop left there.
                var snapshot = await RenriRio.Infrastructure.Export.IndustrialQs.QsExportPlan.SnapshotAsync(State, ct);
                var plan = await Task.Run(() => RenriRio.Infrastructure.Export.IndustrialQs.QsExportPlan.Create(snapshot, null, null, ct, null, null), ct);
                job.OutputPath = (await Task.Run(() => _reports.ExportQsBreakdown(plan, request.Destination, null, null, true, ct, null, true, null, null), ct)).WorkbookPath;
            }
            else
            {
                // A refused package lease returns without completing; the job then stays Processing.
                ExportWorkspaceOperationCompleted = false;
                // The completion flag is reset first, so a true left by an earlier export cannot
                // be read as this package's success.
                await AllFullTenderPackageAsync(request.Destination, ct);
                if (!ExportWorkspaceOperationCompleted) return;
                // Falls back to the destination when no completed folder was recorded.
                job.OutputPath = ExportWorkspaceCompletedFolder ?? request.Destination;
            }
            // A cancellation that arrives after the export still stops the job being marked
            // complete.
            ct.ThrowIfCancellationRequested();
            // Completion is set only after the import and the export succeeded; any failure leaves
            // the status Processing. The box reads the statuses PackageJobService sets: a QS or one
            // breakdown is BreakdownComplete, the full package ExportComplete.
            job.Percent = 100; job.Status = request.QuantitySurvey || single ? "BreakdownComplete" : "ExportComplete"; job.Stage = "Completed"; job.Detail = job.OutputPath;
        }, true);
        // Any job still Processing here did not complete. It becomes Cancelled only when the busy
        // runner left the "Cancelled safely" status, otherwise Failed, and the current progress
        // detail explains why.
        if (job.Status == "Processing") { job.Status = Status == "Cancelled safely" ? "Cancelled" : "Failed"; job.Detail = ProgressDetail; }
        job.Detail += $" ({clock.Elapsed.TotalSeconds:F2}s)";
        // The final record is written to the bridge for every outcome: completed, failed or
        // cancelled.
        await Task.Run(() => RenriRio.LocalBridge.BridgePaths.Save(job));
    }

    /// <summary>
    /// Returns the tracked job only if the id matches. While it runs, stage and percent are copied
    /// from live progress, clamped to 0–99, so 100 appears only once completion set it. For
    /// example, a ProgressValue of 100 reads as 99.
    /// </summary>
    internal RenriRio.LocalBridge.JobRecord? ReadQuickDropExportJob(Guid id)
    {
        var job = QuickDropExportJob;
        if (job is null || job.Id != id) return null;
        if (job.Status == "Processing")
        {
            job.Stage = _lastOperationProgressStage;
            job.Percent = (int)Math.Clamp(ProgressValue, 0, 99);
        }
        return job;
    }
    /// <summary>
    /// Cancels the shared operation token only for the matching job while it is still Processing.
    /// Stale or unknown ids are ignored.
    /// </summary>
    internal void CancelQuickDropExport(Guid id)
    {
        var job = QuickDropExportJob;
        if (job is not null && job.Status == "Processing" && job.Id == id) _operationCts?.Cancel();
    }

    public event EventHandler? ScopeStateChanged;

    /// <summary>
    /// Returns the latest scope preparation task. Callers that await it see the results of the most
    /// recent run.
    /// </summary>
    public Task EnsureScopeReadyAsync() => _scopePreparation;
    /// <summary>
    /// Cancels the previous run and starts a new one with a higher generation. The items are
    /// snapshotted here, on the calling thread, so the background work never reads live items.
    /// </summary>
    private void QueueScopePreparation()
    {
        _scopePreparationCancellation?.Cancel();
        _scopePreparationCancellation?.Dispose();
        _scopePreparationCancellation = new CancellationTokenSource();
        var project = State;
        var generation = ++_scopeGeneration;
        var snapshots = MechanicalItems.Concat(ElectricalItems).Select(ScopeSnapshot).ToArray();
        _scopePreparation = PrepareScopeAsync(project, generation, snapshots,
            _scopePreparationCancellation.Token);
    }

    private async Task PrepareScopeAsync(ProjectState project, int generation, BoqItem[] snapshots,
        CancellationToken cancellationToken)
    {
        try
        {
            // Yielding lets QueueScopePreparation return and store the task before any evaluation
            // work begins.
            await Task.Yield();
            var states = await Task.Run(() =>
            {
                // The coverage index is built from the same snapshots that are evaluated, so every
                // item is judged against one consistent view of the project.
                var coverage = new ScopeCoverageIndex(snapshots, cancellationToken);
                return snapshots.Select(item =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return (item, state: ScopeAddOnEngine.Evaluate(item, coverage));
                }).ToArray();
            }, cancellationToken);
            // Results from a replaced project or a newer generation are dropped without touching
            // any item.
            if (!ReferenceEquals(State, project) || generation != _scopeGeneration) return;
            var changed = false;
            foreach (var (snapshot, replacement) in states)
            {
                // A result is applied only to an item still indexed whose fields still match its
                // snapshot, and only when the add-ons are not already that same object. Items
                // edited during evaluation keep their current state.
                if (_breakdownItemIndex.TryGetValue(snapshot.Id, out var current) &&
                    ScopeSnapshotMatches(current, snapshot) && !ReferenceEquals(current.ScopeAddOns, replacement))
                {
                    ScopeAddOnService.ApplyState(current, replacement);
                    _engineeringDependencies.Register(current);
                    changed = true;
                }
            }
            // Listeners are told on every finished run, even when no item changed.
            ScopeStateChanged?.Invoke(this, EventArgs.Empty);
            // Also saves when a pending engineering-preparation save is waiting for this project,
            // and clears that marker only after the save succeeds.
            if (changed || ReferenceEquals(_pendingEngineeringPreparationSave, project))
            {
                await SaveStateAsync();
                if (ReferenceEquals(_pendingEngineeringPreparationSave, project))
                    _pendingEngineeringPreparationSave = null;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or ArithmeticException
            or IOException or UnauthorizedAccessException)
        {
            if (ReferenceEquals(State, project))
                State.Logs.Add(new(DateTimeOffset.UtcNow, "SCOPE_REVIEW", "REVIEW", ex.Message));
        }
    }

    /// <summary>
    /// Wraps the single decision in a one-entry dictionary keyed by its id.
    /// </summary>
    public Task ConfirmScopeDecisionAsync(BoqItem item, string id, ScopeEngineerDecision decision) =>
        // One decision goes through the same evidence-checked path as a set of decisions (.ScopeDecisions).
        ApplyScopeDecisionsAsync(item, new Dictionary<string, ScopeEngineerDecision> { [id] = decision });

    public async Task RefreshScopeAsync()
    {
        // Starts a fresh preparation run and waits for it, so scope state is current when the call
        // returns.
        RequireProductiveAccess();
        QueueScopePreparation();
        await _scopePreparation!;
    }

    /// <summary>
    /// Checks whether an item is unchanged since its snapshot. Plain fields are compared by value.
    /// Engineering, EngineeringAnalysis and ScopeAddOns are compared by reference, so a replaced
    /// object counts as a change. Source occurrences are compared element by element, in order.
    /// </summary>
    private static bool ScopeSnapshotMatches(BoqItem item, BoqItem snapshot) =>
        item.Id == snapshot.Id && item.CanonicalKey == snapshot.CanonicalKey &&
        item.Description == snapshot.Description && item.GeneralDescription == snapshot.GeneralDescription &&
        item.Specification == snapshot.Specification && item.Notes == snapshot.Notes &&
        item.SourceFile == snapshot.SourceFile && item.SourceSheet == snapshot.SourceSheet &&
        item.SourceRow == snapshot.SourceRow && item.Quantity == snapshot.Quantity && item.Unit == snapshot.Unit &&
        item.System == snapshot.System && item.Family == snapshot.Family && item.Discipline == snapshot.Discipline &&
        item.WorkStage == snapshot.WorkStage && item.Location == snapshot.Location &&
        item.RelatedEquipment == snapshot.RelatedEquipment && item.IsManual == snapshot.IsManual &&
        ReferenceEquals(item.Engineering, snapshot.Engineering) &&
        ReferenceEquals(item.EngineeringAnalysis, snapshot.EngineeringAnalysis) &&
        ReferenceEquals(item.ScopeAddOns, snapshot.ScopeAddOns) &&
        item.SourceOccurrences.SequenceEqual(snapshot.SourceOccurrences);

    /// <summary>
    /// Copies the fields that ScopeSnapshotMatches compares. The occurrence list is copied, so
    /// later changes to the item's list show up as a difference, while engineering objects share
    /// references for the reference comparison.
    /// </summary>
    private static BoqItem ScopeSnapshot(BoqItem item) => new()
    {
        Id = item.Id,
        CanonicalKey = item.CanonicalKey,
        Description = item.Description,
        GeneralDescription = item.GeneralDescription,
        Specification = item.Specification,
        Notes = item.Notes,
        SourceFile = item.SourceFile,
        SourceSheet = item.SourceSheet,
        SourceRow = item.SourceRow,
        Quantity = item.Quantity,
        Unit = item.Unit,
        Engineering = item.Engineering,
        EngineeringAnalysis = item.EngineeringAnalysis,
        ScopeAddOns = item.ScopeAddOns,
        System = item.System,
        Family = item.Family,
        Discipline = item.Discipline,
        WorkStage = item.WorkStage,
        Location = item.Location,
        RelatedEquipment = item.RelatedEquipment,
        IsManual = item.IsManual,
        SourceOccurrences = item.SourceOccurrences.ToList(),
    };

    /// <summary>
    /// Passes the document path and fingerprint to ScopeAddOnService, which decides which evidence
    /// on the item goes stale.
    /// </summary>
    private static void MarkScopeEvidenceStale(BoqItem item, string path, string fingerprint) =>
        ScopeAddOnService.InvalidateDocument(item, path, fingerprint);

    /// <summary>
    /// A counter raised after each visibility change, so bindings can refresh even though the
    /// exclusions change inside collections.
    /// </summary>
    public int SourceFolderVisibilityRevision { get; private set; }

    /// <summary>
    /// Applies exclusions and filters for one source folder and saves. If the save throws, both
    /// entries go back to what they were before, including removal when none existed, and the
    /// exception is rethrown.
    /// </summary>
    public async Task SetSourceVisibilityAsync(string folderId, IReadOnlyList<string> excluded,
        BreakdownSourceFilters filters)
    {
        RequireProductiveAccess();
        var project = State;
        // The exclusions are copied, so the backup is not changed by the update.
        var previous = project.BreakdownSourceExclusions.GetValueOrDefault(folderId)?.ToList();
        var previousFilters = project.BreakdownSourceFilters.GetValueOrDefault(folderId);
        SourceFolderVisibility.ApplySelection(project, folderId, excluded, filters);
        try { await SaveStateAsync(); }
        catch
        {
            if (previous is null) project.BreakdownSourceExclusions.Remove(folderId);
            else project.BreakdownSourceExclusions[folderId] = previous;
            if (previousFilters is null) project.BreakdownSourceFilters.Remove(folderId);
            else project.BreakdownSourceFilters[folderId] = previousFilters;
            throw;
        }
        // If another project was opened during the save, its views are left untouched.
        if (!ReferenceEquals(State, project)) return;
        SourceFolderVisibilityRevision++;
        OnPropertyChanged(nameof(SourceFolderVisibilityRevision));
        MechanicalView.Refresh();
        ElectricalView.Refresh();
        RefreshSourcePartitionPresentation();
        RaiseSummary();
    }

    public async Task SetSourceFolderVisibilityAsync(string folderId, IReadOnlyList<string> excluded)
    {
        RequireProductiveAccess();
        var project = State;
        var previous = project.BreakdownSourceExclusions.GetValueOrDefault(folderId)?.ToList();
        SourceFolderVisibility.SetExcluded(project, folderId, excluded);
        try { await SaveStateAsync(); }
        catch
        {
            if (previous is null) project.BreakdownSourceExclusions.Remove(folderId);
            else project.BreakdownSourceExclusions[folderId] = previous;
            throw;
        }
        if (!ReferenceEquals(State, project)) return;
        SourceFolderVisibilityRevision++;
        OnPropertyChanged(nameof(SourceFolderVisibilityRevision));
        MechanicalView.Refresh();
        ElectricalView.Refresh();
        RefreshSourcePartitionPresentation();
        RaiseSummary();
    }

    public IReadOnlyList<SourcePartition> MechanicalSourcePartitions =>
        PartitionsFor(MepDiscipline.Mechanical);

    public IReadOnlyList<SourcePartition> ElectricalSourcePartitions =>
        PartitionsFor(MepDiscipline.Electrical);

    public int HiddenSourcePartitionCount => State.SourcePartitions.Count(partition => partition.IsHidden);

    /// <summary>
    /// Keeps, in registry order, only the partitions that some item of the discipline refers to
    /// through its source occurrences. Ids are compared ordinally.
    /// </summary>
    private IReadOnlyList<SourcePartition> PartitionsFor(MepDiscipline discipline)
    {
        var items = discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems;
        var ids = items.SelectMany(item => item.SourceOccurrences)
            .Select(source => source.SourcePartitionId)
            .ToHashSet(StringComparer.Ordinal);
        return State.SourcePartitions.Where(partition => ids.Contains(partition.Id)).ToArray();
    }

    /// <summary>
    /// Hides or restores one partition, logs it, refreshes both item views and the partition lists,
    /// then saves.
    /// </summary>
    public async Task SetSourcePartitionHiddenAsync(string partitionId, bool hidden)
    {
        SourcePartitionRegistry.SetHidden(State, partitionId, hidden);
        State.Logs.Add(new(DateTimeOffset.UtcNow, "SOURCE_PARTITION", hidden ? "HIDDEN" : "RESTORED", partitionId));
        MechanicalView.Refresh();
        ElectricalView.Refresh();
        RefreshSourcePartitionPresentation();
        await SaveStateAsync();
    }

    /// <summary>
    /// The three partition properties are computed on each read, so bindings re-read them only when
    /// these change notifications are raised.
    /// </summary>
    private void RefreshSourcePartitionPresentation()
    {
        OnPropertyChanged(nameof(MechanicalSourcePartitions));
        OnPropertyChanged(nameof(ElectricalSourcePartitions));
        OnPropertyChanged(nameof(HiddenSourcePartitionCount));
    }
}
