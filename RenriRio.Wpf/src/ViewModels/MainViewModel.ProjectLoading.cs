/*
 * Turns the loaded project state into per-file import summary rows and a coverage line, and
 * restores, opens, prepares and saves project state through the shared `_store`. Opening or
 * restoring always loads state first, assigns it to `State`, then runs `PrepareLoadedStateAsync`.
 * That method does its heavy repair and breakdown work on background threads and stops if `State`
 * has been replaced meanwhile. Saving compares pricing-editor snapshots taken before and after the
 * write, so dirty flags clear only for an unchanged draft. Knowledge enrichment is queued for
 * items with no confirmed link once a matcher and a repository are both configured.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Import;
using RenriRio.LocalBridge;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Builds one row per candidate file, newest scan first. Items and review entries are matched
    /// to a candidate by its full path, ignoring case.
    /// </summary>
    private IReadOnlyList<ImportedFileRow> BuildImportedFiles(ProjectState sourceState, bool quantitySurvey)
    {
        // Each item is listed once under each distinct file it came from. An item with two
        // occurrences in the same file is therefore not duplicated in that file's group.
        var byFile = sourceState.MechanicalItems.Concat(sourceState.ElectricalItems)
            .SelectMany(item => item.SourceOccurrences.Select(source => source.SourceFile).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(file => (File: file, Item: item)))
            .ToLookup(entry => entry.File, entry => entry.Item, StringComparer.OrdinalIgnoreCase);
        var reviewByFile = sourceState.UnclassifiedItems.ToLookup(item => item.SourceFile, StringComparer.OrdinalIgnoreCase);
        return sourceState.Candidates
            .OrderByDescending(candidate => candidate.ScannedAtUtc)
            .Select(candidate =>
            {
                // A lookup returns an empty sequence for a missing key, so a file with no
                // extracted items gets zero counts rather than an error.
                var mechanicalItems = byFile[candidate.File.FullPath]
                    .Where(item => item.Discipline == MepDiscipline.Mechanical).ToArray();
                var electricalItems = byFile[candidate.File.FullPath]
                    .Where(item => item.Discipline == MepDiscipline.Electrical).ToArray();
                // Counts the item's occurrences in this file, with a floor of one. For example,
                // item A with two occurrences here and one elsewhere, plus item B with one here,
                // gives 2 + 1 = 3.
                var mechanicalItemCount = mechanicalItems.Sum(item => Math.Max(1, item.SourceOccurrences.Count(source =>
                    source.SourceFile.Equals(candidate.File.FullPath, StringComparison.OrdinalIgnoreCase))));
                var electricalItemCount = electricalItems.Sum(item => Math.Max(1, item.SourceOccurrences.Count(source =>
                    source.SourceFile.Equals(candidate.File.FullPath, StringComparison.OrdinalIgnoreCase))));
                var reviewCount = reviewByFile[candidate.File.FullPath].Count();
                var sheets = $"{candidate.Classification.AcceptedSheets.Count:N0} accepted sheet(s)";
                // Extracted items decide the label first. The classifier's discipline is used only
                // when the file produced no mechanical or electrical items.
                var discipline = mechanicalItemCount > 0 && electricalItemCount > 0
                    ? "Mixed MEP"
                    : mechanicalItemCount > 0 ? "Mechanical"
                    : electricalItemCount > 0 ? "Electrical"
                    : candidate.Classification.Discipline == MepDiscipline.Mixed ? "Mixed MEP"
                    : candidate.Classification.Discipline.ToString();
                var mode = mechanicalItemCount > 0 && electricalItemCount > 0
                    ? quantitySurvey ? "Mechanical + Electrical QS" : "Mechanical + Electrical"
                    : mechanicalItemCount > 0 ? quantitySurvey ? "Mechanical QS" : "Mechanical Breakdown"
                    : electricalItemCount > 0 ? quantitySurvey ? "Electrical QS" : "Electrical Breakdown"
                    : "Review queue";
                var packageItems = mechanicalItems.Concat(electricalItems).ToArray();
                // The same detector instance serves both the whole-file pricing method and each
                // breakdown group below.
                var pricingDetector = new TenderPricingMethodDetector();
                var pricing = pricingDetector.Detect(packageItems);
                // Stages are ordered by enum value and `Unclassified` is dropped. An empty result
                // is shown as "Unclassified" in the row.
                var workStages = packageItems.Select(item => item.WorkStage)
                    .Where(stage => stage != WorkStage.Unclassified)
                    .Distinct()
                    .OrderBy(stage => stage)
                    .Select(StageLabel)
                    .ToArray();
                // Groups this file's occurrences by sheet, discipline and stage. The group count
                // therefore counts occurrences, while pricing detection in each group sees each
                // item only once, by `Id`.
                var disciplineBreakdown = packageItems
                    .SelectMany(item => item.SourceOccurrences
                        .Where(source => source.SourceFile.Equals(candidate.File.FullPath, StringComparison.OrdinalIgnoreCase))
                        .Select(source => new
                        {
                            source.SourceSheet,
                            Item = item
                        }))
                    .GroupBy(entry => (entry.SourceSheet, entry.Item.Discipline, entry.Item.WorkStage))
                    .Select(group =>
                    {
                        var analysis = pricingDetector.Detect(group.Select(entry => entry.Item).DistinctBy(item => item.Id));
                        var pricingLabel = analysis.Method == TenderMode.Uncertain
                            ? "Needs Review"
                            : PricingLabel(analysis.Method);
                        // Any discipline other than Mechanical or Electrical, including Mixed, is
                        // labelled as the review queue.
                        var disciplineLabel = group.Key.Discipline == MepDiscipline.Mechanical
                            ? quantitySurvey ? "Mechanical QS" : "Mechanical Breakdown"
                            : group.Key.Discipline == MepDiscipline.Electrical
                                ? quantitySurvey ? "Electrical QS" : "Electrical Breakdown"
                                : "Review queue";
                        return $"{group.Key.SourceSheet} — {group.Key.Discipline} — {StageLabel(group.Key.WorkStage)} — {pricingLabel} — {disciplineLabel} — {group.Count():N0} source item(s)";
                    })
                    .ToArray();
                // The coverage text always reports the total against itself, for example "12 / 12
                // accounted for". Zero shows "Pending analysis" instead.
                var sourceItems = mechanicalItemCount + electricalItemCount + reviewCount;
                // `SessionKey` carries the full path so the row can be matched back to its
                // candidate.
                return new ImportedFileRow(
                    candidate.File.FileName,
                    candidate.File.RelativePath,
                    discipline,
                    sheets,
                    candidate.Classification.Decision.ToString(),
                    sourceItems,
                    mode,
                    mechanicalItemCount,
                    electricalItemCount,
                    reviewCount,
                    pricing.Method == TenderMode.Uncertain ? "Pending" : PricingLabel(pricing.Method),
                    workStages.Length == 0 ? "Unclassified" : string.Join(" + ", workStages),
                    sourceItems == 0 ? "Pending analysis" : $"{sourceItems:N0} / {sourceItems:N0} accounted for",
                    string.Join(Environment.NewLine, disciplineBreakdown)) { SessionKey = candidate.File.FullPath };
            })
            .ToArray();
    }

    public string ImportCoverageSummary
    {
        get
        {
            // Reads the view model's live discipline collections and `State`, not a passed-in
            // snapshot, so it reflects the currently displayed package.
            var counted = CanonicalItemConsolidator.SourceCount(MechanicalItems) + CanonicalItemConsolidator.SourceCount(ElectricalItems) + State.UnclassifiedItems.Count;
            return counted == 0 ? L("BOQ analysis pending", "تحليل المقايسات في انتظار الاستيراد")
                : L($"{counted:N0} / {counted:N0} MEP items accounted for", $"تم حصر {counted:N0} / {counted:N0} من بنود MEP");
        }
    }

    public async Task InitializeAsync()
    {
        // `State` is assigned before preparation because `PrepareLoadedStateAsync` works on
        // `State` and abandons its work if `State` changes during it.
        var loadedState = await _store.LoadAsync();
        State = loadedState;
        await PrepareLoadedStateAsync();
        Status = "Project restored";
        ProgressDetail = File.Exists(_store.CurrentStatePath) ? "Previous project state restored safely." : "Ready for a new MEP package.";
    }

    public async Task OpenRegisteredProjectAsync(RegisteredProject project)
    {
        // Demo access is routed to the new-processing prompt and returns whatever that prompt
        // yields.
        if (IsDemoCommercialAccess)
        {
            RequestCommercialFeature(Wpf.CommercialAccess.CommercialFeature.NewProcessing);
            return;
        }
        if (!RequestCommercialFeature(Wpf.CommercialAccess.CommercialFeature.ReviewExistingProjects))
            return;
        // Fails before taking the gate, so a missing folder leaves the current project untouched.
        if (project.Availability != ProjectAvailability.Available || !Directory.Exists(project.RootPath))
            throw new DirectoryNotFoundException("Project folder is not available: " + project.RootPath);
        await _knowledgeGate.WaitAsync();
        try
        {
            // The current project is synced and saved before `UseProject` switches the store.
            // Swapping this order would write the old state under the new project.
            SyncState(notifySummary: true);
            await _store.SaveAsync(State);
            _store.UseProject(project.ProjectId);
            var loadedState = await _store.LoadAsync();
            State = loadedState;
            // Opening another project is a context switch. Never inherit the
            // process-start demo identity or another project's external root.
            State.ProjectId = project.ProjectId;
            State.ProjectName = project.DisplayName;
            State.RootFolder = project.RootPath;
            // An existing original root is kept; only an empty one is seeded from the registered
            // path.
            if (string.IsNullOrWhiteSpace(State.OriginalProjectRoot))
                State.OriginalProjectRoot = project.RootPath;
            await PrepareLoadedStateAsync();
            await _store.SaveAsync(State);
        }
        finally
        {
            // Released in `finally` so a failed load or save cannot leave the gate held.
            _knowledgeGate.Release();
        }
        // Queued after the gate is released. It selects items still marked Enriching or NoMatch,
        // or with no knowledge id.
        QueueKnowledgeEnrichment(State.MechanicalItems.Concat(State.ElectricalItems)
            .Where(item => item.KnowledgeStatus is KnowledgeLinkStatus.Enriching or KnowledgeLinkStatus.NoMatch
                || string.IsNullOrWhiteSpace(item.KnowledgeItemId)));
        Status = "Project opened";
        ProgressDetail = project.DisplayName + " is now the active project workspace.";
        OnPropertyChanged(nameof(ProjectName));
        OnPropertyChanged(nameof(RootFolder));
        WorkspaceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ReportProjectDiscovery(string status, string detail, double progress)
    {
        Status = status;
        ProgressDetail = detail;
        // Out-of-range progress is clamped, so 120 becomes 100 and -5 becomes 0.
        ProgressValue = Math.Clamp(progress, 0d, 100d);
    }

    private async Task PrepareLoadedStateAsync()
    {
        // `_quantityPresentationProject` is set to the project id only when a latest import
        // session exists and no batch with that id remains undone. Otherwise it is null.
        var latest = ImportSessionRollback.Latest(State);
        _quantityPresentationProject = latest is null || State.ImportBatches.Any(b => !b.Undone && b.Id == latest.Id)
            ? null : State.ProjectId;
        // Captures the state being prepared. After each background step, a reference check drops
        // the work if another load or open has replaced `State`.
        var loadingState = State;
        var previousEngineeringVersion = loadingState.EngineeringPipelineVersion;
        // Existing users may have actual mechanical items that older versions
        // accidentally saved under the electrical workspace. Repair them before
        // any table or pricing editor is bound; the repository commit below
        // persists the corrected discipline with the rebuilt package.
        var disciplineRepair = await Task.Run(() =>
        {
            // The evaluation scope is disposed when the lambda returns, so it covers only this
            // preparation call.
            using var suppressHistoricalFirewallCorrections = ItemDisciplineFirewall.BeginImportEvaluation();
            return EngineeringProjectPreparation.Prepare(loadingState);
        });
        if (!ReferenceEquals(State, loadingState)) return;
        await Task.Run(async () =>
        {
            using var suppressHistoricalFirewallCorrections = ItemDisciplineFirewall.BeginImportEvaluation();
            UniquePackagePricing.Apply(loadingState);
            // The planner runs on both disciplines together with no cancellation, so a slow plan
            // cannot be aborted here.
            await new BreakdownHierarchyPlanner(null).PrepareAsync(loadingState.MechanicalItems.Concat(loadingState.ElectricalItems).ToArray(), CancellationToken.None);
            CanonicalBreakdownOrganization.Prepare(loadingState);
        });
        if (!ReferenceEquals(State, loadingState)) return;
        // A migration log entry is added only when at least one item changed discipline.
        if (disciplineRepair.TotalCorrected > 0)
        {
            State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "DISCIPLINE_MIGRATION", "AUTO_CORRECTED",
                $"CLASSIFIER={disciplineRepair.ClassifierVersion}; TO_MECHANICAL={disciplineRepair.CorrectedToMechanical}; TO_ELECTRICAL={disciplineRepair.CorrectedToElectrical}; UNSAFE_COMMITS=0"));
        }
        // `??=` derives defaults from existing items only when the project has none, so saved
        // defaults are never overwritten.
        State.MechanicalPricingDefaults ??= DisciplinePricingDefaults.FromExistingItems(State.MechanicalItems);
        State.ElectricalPricingDefaults ??= DisciplinePricingDefaults.FromExistingItems(State.ElectricalItems);
        State.PricingCurrency = ProjectCurrencyCatalog.Normalize(State.PricingCurrency);
        _importWorkStageScope = State.ImportWorkStageScope;
        _mechanicalWorkStageFilter = State.MechanicalWorkStageFilter;
        _electricalWorkStageFilter = State.ElectricalWorkStageFilter;
        // Backing fields were set directly above, so each bound property is raised by hand to
        // refresh the UI.
        OnPropertyChanged(nameof(ImportWorkStageScope));
        OnPropertyChanged(nameof(ImportAllStagesSelected));
        OnPropertyChanged(nameof(ImportFirstFixSelected));
        OnPropertyChanged(nameof(ImportSecondFixSelected));
        OnPropertyChanged(nameof(MechanicalWorkStageFilter));
        OnPropertyChanged(nameof(ElectricalWorkStageFilter));
        // Only a discipline repair triggers an immediate save. A pipeline-version change alone is
        // deferred through `_pendingEngineeringPreparationSave`.
        if (disciplineRepair.TotalCorrected > 0)
            await _store.SaveAsync(State);
        ConfigurePricingEditors();
        // Holds the prepared state when preparation advanced the pipeline version; otherwise it is
        // null.
        _pendingEngineeringPreparationSave = previousEngineeringVersion != State.EngineeringPipelineVersion ? State : null;
        PublishBreakdownCollections();
    }

    public Task SaveStateAsync() => SaveStateAsync(notifySummary: true);

    private async Task SaveStateAsync(bool notifySummary)
    {
        SyncState(notifySummary, false);
        var draftDuringSave = State;
        var mechanicalEditor = MechanicalPricing;
        var electricalEditor = ElectricalPricing;
        // Editor models are serialized before the save so that the comparison after it can detect
        // edits made while the write was in flight.
        var mechanicalDraft = JsonSerializer.Serialize(mechanicalEditor.Model);
        var electricalDraft = JsonSerializer.Serialize(electricalEditor.Model);
        try
        {
            await _store.SaveAsync(draftDuringSave);
        }
        catch
        {
            // Each alert subscriber is invoked separately and its exceptions are swallowed. This
            // lets every subscriber run and keeps the store's exception as the one rethrown.
            foreach (Delegate subscriber in SettingsCriticalAlert?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try { ((Action)subscriber)(); } catch (Exception) { }
            }
            throw;
        }
        // Async editing or import may replace/edit State while this save is in
        // flight. Preserve the explicit user save, but clear editor dirty flags
        // only when disk and State still contain the exact same draft. Never
        // reuse the disk snapshot as live ViewModel state.
        if (!ReferenceEquals(State, draftDuringSave)) return;
        // `MarkSaved` runs only if the same editor is still bound and its model serializes exactly
        // as it did before the save.
        if (ReferenceEquals(mechanicalEditor, MechanicalPricing) &&
            mechanicalDraft == JsonSerializer.Serialize(mechanicalEditor.Model)) mechanicalEditor.MarkSaved();
        if (ReferenceEquals(electricalEditor, ElectricalPricing) &&
            electricalDraft == JsonSerializer.Serialize(electricalEditor.Model)) electricalEditor.MarkSaved();
        Status = "Project saved";
        ProgressDetail = string.Empty;
    }

    /// <summary>
    /// Raised only when writing project state fails, before the failure is rethrown.
    /// </summary>
    internal event Action? SettingsCriticalAlert;

    public void ConfigureKnowledgeEngine(KnowledgeMatcher matcher, IKnowledgeV2Repository repository)
    {
        _knowledgeMatcher = matcher;
        _knowledgeRepository = repository;
        // Configuring the engine immediately queues every item still lacking a settled knowledge
        // link.
        QueueKnowledgeEnrichment(State.MechanicalItems.Concat(State.ElectricalItems)
            .Where(item => item.KnowledgeStatus is KnowledgeLinkStatus.Enriching or KnowledgeLinkStatus.NoMatch
                || string.IsNullOrWhiteSpace(item.KnowledgeItemId)));
    }

    public async Task ConfirmKnowledgeMatchAsync(BoqItem item, string knowledgeId)
    {
        RequireProductiveAccess();
        // Keeps at most one override per BOQ item id; the new choice replaces any earlier one.
        State.KnowledgeMatchOverrides.RemoveAll(value => value.BoqItemId == item.Id);
        State.KnowledgeMatchOverrides.Add(new KnowledgeMatchOverride(item.Id, knowledgeId, DateTimeOffset.UtcNow));
        if (_knowledgeRepository is not null)
        {
            // The correction is keyed by the item's matcher signature and is persisted only when a
            // repository is configured.
            var correction = new KnowledgeCorrection(KnowledgeMatcher.Signature(item), item.Discipline, knowledgeId,
                item.Description, DateTimeOffset.UtcNow);
            await _knowledgeRepository.SaveCorrectionAsync(correction);
        }
        // The matcher cache is cleared before re-enriching, so the new correction can be seen by
        // the lookup that follows.
        _knowledgeMatcher?.ClearCache();
        await EnrichKnowledgeItemAsync(item, CancellationToken.None);
        await SaveStateAsync();
    }

    private void QueueKnowledgeEnrichment(IEnumerable<BoqItem> source)
    {
        // Does nothing until both a matcher and a repository are set.
        if (_knowledgeMatcher is null || _knowledgeRepository is null) return;
        var items = source.DistinctBy(item => item.Id).ToArray();
        if (items.Length == 0) return;
        // Items are marked Enriching synchronously, before the background task is started and
        // discarded without awaiting.
        foreach (var item in items) item.KnowledgeStatus = KnowledgeLinkStatus.Enriching;
        _ = EnrichKnowledgeInBackgroundAsync(items);
    }

}
