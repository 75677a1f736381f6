/*
 * Moves breakdown data between the project State and the bound Mechanical and Electrical
 * collections, filters the breakdown views, and applies discipline percentage pricing to items.
 * PublishBreakdownCollections pushes State into the collections and views, and SyncState copies
 * the collections back into State. FilterItem applies the visibility, partition, pricing, field
 * and search checks in that order. Each pricing editor raises Changed, and PricingEditor_Changed
 * turns that into per-item recalculation. Discipline review turns an unclassified source row into
 * a consolidated BoqItem, or records it as excluded, and then saves the project.
 */
using System.Runtime.CompilerServices;
using RenriRio.Core.Analysis;
using RenriRio.Core.Classification;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using System.Windows.Data;
using System.Windows.Threading;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Runs Reconcile on State before anything reads it. It also resets the engineering dependency
    /// project to Guid.Empty and clears undo and redo history, so no stored breakdown edit survives
    /// a republish.
    /// </summary>
    private void PublishBreakdownCollections()
    {
        RenriRio.Core.UseCases.SourcePartitionRegistry.Reconcile(State);
        _engineeringDependencyProject = Guid.Empty;
        _undoBreakdownEdits.Clear();
        _redoBreakdownEdits.Clear();
        // DeferRefresh holds the view's refresh until the using block ends, so the bulk
        // replacement regroups and refilters once instead of once per item.
        using (MechanicalView.DeferRefresh())
            MechanicalItems.ReplaceWith(State.MechanicalItems);
        using (ElectricalView.DeferRefresh())
            ElectricalItems.ReplaceWith(State.ElectricalItems);
        // Exact maps to "Matched", Review to "Review", and any other state to "Available". A match
        // whose BoqId finds no item is skipped.
        foreach (var match in State.QsAnalysisMatches)
        {
            var item = FindQsItem(match.BoqId);
            if (item is not null)
                item.QsAnalysisStatus = match.State == AnalysisMatchState.Exact ? "Matched" : match.State == AnalysisMatchState.Review ? "Review" : "Available";
        }
        // This pass runs after the match pass, so "Linked" overwrites "Matched" or "Available" but
        // never "Review". For example, an item with an Exact match that is also listed in an
        // analysis's SourceBoqIds ends as "Linked".
        foreach (var analysis in State.QsAnalyses)
            foreach (var id in analysis.SourceBoqIds)
            {
                var item = FindQsItem(id);
                if (item is not null && item.QsAnalysisStatus != "Review") item.QsAnalysisStatus = "Linked";
            }
        Candidates.ReplaceWith(State.Candidates);
        // The status changes above happen after the deferred refreshes have finished, so both
        // views are refreshed again before the summary and filter-option bindings are notified.
        MechanicalView.Refresh(); ElectricalView.Refresh(); RaiseSummary();
        OnPropertyChanged(nameof(MechanicalFilterOptions)); OnPropertyChanged(nameof(ElectricalFilterOptions)); RefreshSourcePartitionPresentation();
        WorkspaceChanged?.Invoke(this, EventArgs.Empty);
        RaiseCommandStates(); QueueScopePreparation();
    }

    /// <summary>
    /// Takes ToList snapshots of the collections, so State holds lists separate from the observable
    /// collections. Validation runs on those snapshots before they are written to State. Passing
    /// notifySummary false skips RaiseSummary, for callers that raise it themselves.
    /// </summary>
    private void SyncState(bool notifySummary = true, bool validateDiscipline = true)
    {
        var mechanical = MechanicalItems.ToList();
        var electrical = ElectricalItems.ToList();
        if (validateDiscipline)
        {
            // The using declaration disposes the timing scope at the end of the if block, so only
            // the two validation calls are measured.
            using var stopwatch = PipelineTiming.Measure("SyncState discipline validation");
            DisciplineIntegrityGuard.ValidateCollection(mechanical, MepDiscipline.Mechanical);
            DisciplineIntegrityGuard.ValidateCollection(electrical, MepDiscipline.Electrical);
        }
        State.MechanicalItems = mechanical;
        State.ElectricalItems = electrical;
        State.Candidates = Candidates.ToList();
        State.ImportWorkStageScope = ImportWorkStageScope;
        State.MechanicalWorkStageFilter = MechanicalWorkStageFilter;
        State.ElectricalWorkStageFilter = ElectricalWorkStageFilter;
        if (notifySummary) RaiseSummary();
    }

    /// <summary>
    /// Anything that is not a BoqItem passes. For items, the cheaper structural checks run first
    /// and the multi-field text search runs last.
    /// </summary>
    private bool FilterItem(object candidate)
    {
        if (candidate is not BoqItem item)
            return true;

        // The hidden partition ids are passed only when HasSettings reports settings for this
        // item; otherwise null is passed.
        var visibility = SourceFolderVisibility.Evaluate(
            State,
            item,
            SourceFolderVisibility.HasSettings(State, item) ? SourcePartitionRegistry.HiddenIds(State) : null);
        if (!visibility.IsVisible)
            return false;

        // Hides an item only when it has at least one occurrence and every occurrence points at a
        // hidden partition. An occurrence whose partition id matches no partition keeps the item
        // visible. For example, one occurrence in hidden partition A and one in visible partition
        // B leaves the item shown. Items with no occurrences pass this check.
        if (item.SourceOccurrences.Count > 0 && item.SourceOccurrences.All(source => State.SourcePartitions.Any(partition => partition.Id == source.SourcePartitionId && partition.IsHidden)))
            return false;

        if (!MatchesTenderPricingFilter(item)) return false;

        // Each filter is chosen by discipline. Any discipline other than Mechanical reads the
        // electrical filters.
        var search = item.Discipline == MepDiscipline.Mechanical ? MechanicalSearchText : ElectricalSearchText;
        var systemFilter = item.Discipline == MepDiscipline.Mechanical ? MechanicalSystemFilter : ElectricalSystemFilter;
        var locationFilter = item.Discipline == MepDiscipline.Mechanical ? _mechanicalLocationFilter : _electricalLocationFilter;
        var buildingTypeFilter = item.Discipline == MepDiscipline.Mechanical ? _mechanicalBuildingTypeFilter : _electricalBuildingTypeFilter;
        var unitFilter = item.Discipline == MepDiscipline.Mechanical ? _mechanicalUnitFilter : _electricalUnitFilter;
        var rfqFilter = item.Discipline == MepDiscipline.Mechanical ? _mechanicalRfqFilter : _electricalRfqFilter;
        var stageFilter = item.Discipline == MepDiscipline.Mechanical ? MechanicalWorkStageFilter : ElectricalWorkStageFilter;

        // An empty system filter disables this check. Otherwise the item passes if either System
        // or Section equals the filter as a whole value, ignoring case.
        if (systemFilter.Length > 0 && !item.System.Equals(systemFilter, StringComparison.OrdinalIgnoreCase) && !item.Section.Equals(systemFilter, StringComparison.OrdinalIgnoreCase))
            return false;

        if (locationFilter.Length > 0 && !EngineeringLocationBreakdown.Matches(item, locationFilter))
            return false;

        if (buildingTypeFilter.Length > 0 && !item.DisplayBuildingType.Equals(buildingTypeFilter, StringComparison.OrdinalIgnoreCase))
            return false;

        if (unitFilter.Length > 0 && !item.Unit.Equals(unitFilter, StringComparison.OrdinalIgnoreCase))
            return false;

        // Only "Selected" and "Not Selected" restrict rows. Any other value, including empty, lets
        // both kinds through.
        if (rfqFilter.Equals("Selected", StringComparison.OrdinalIgnoreCase) && !item.SelectedForRfq)
            return false;
        if (rfqFilter.Equals("Not Selected", StringComparison.OrdinalIgnoreCase) && item.SelectedForRfq)
            return false;

        // A null stage filter admits every work stage.
        if (stageFilter != null && item.WorkStage != stageFilter)
            return false;
        // With no search text the item passes. Otherwise a case-insensitive substring hit in any
        // one of the listed fields is enough.
        if (search.Length == 0)
            return true;

        return item.ItemNumber.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.Division.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.Section.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.Group.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.GeneralDescription.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.Description.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.TenderDescription.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.TenderNotes.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.Specification.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.Unit.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.System.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.SizeOrCapacity.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.Supplier.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.DisplayLocation.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.DisplayBuildingType.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.SourceSheet.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.SourceRelativePath.Contains(search, StringComparison.OrdinalIgnoreCase)
               || item.WorkStageDisplay.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates a default configuration when none exists and normalizes it in place, so calling this
    /// changes State. It returns an empty set when the selection covers every stage in
    /// AutomationWorkStageCatalog.All, and the selected stages otherwise.
    /// </summary>
    private HashSet<WorkStage> SelectedImportStages()
    {
        State.AutomationConfiguration ??= TenderAutomationConfiguration.CreateDefault();
        State.AutomationConfiguration.Normalize();
        var selected = State.AutomationConfiguration.SelectedWorkStages.ToHashSet();
        return AutomationWorkStageCatalog.All.All(selected.Contains) ? [] : selected;
    }

    /// <summary>
    /// Raises change notifications for the six automation and import summary properties, so their
    /// bindings read them again.
    /// </summary>
    public void RefreshAutomationPresentation()
    {
        OnPropertyChanged(nameof(AutomationPricingSummary));
        OnPropertyChanged(nameof(AutomationScopeSummary));
        OnPropertyChanged(nameof(AutomationStagesSummary));
        OnPropertyChanged(nameof(AutomationSystemsSummary));
        OnPropertyChanged(nameof(AutomationSetupStatus));
        OnPropertyChanged(nameof(ImportCoverageSummary));
    }

    /// <summary>
    /// Only a collection holding exactly one stage maps to a narrower scope. For example,
    /// {FirstFix} gives FirstFix, while {FirstFix, SecondFix}, an empty collection, or any other
    /// single stage gives AllStages.
    /// </summary>
    private static WorkStageScope LegacyScope(IReadOnlyCollection<WorkStage> stages) =>
        stages.Count == 1 && stages.Contains(WorkStage.FirstFix) ? WorkStageScope.FirstFix :
        stages.Count == 1 && stages.Contains(WorkStage.SecondFix) ? WorkStageScope.SecondFix : WorkStageScope.AllStages;

    /// <summary>
    /// Passes both an English and an Arabic label to L. Any stage not listed, including
    /// Unclassified, falls back to the "Unclassified" pair.
    /// </summary>
    private string StageLabel(WorkStage stage) => stage switch
    {
        WorkStage.FirstFix => L("First Fix", "المرحلة الأولى"),
        WorkStage.SecondFix => L("Second Fix", "المرحلة الثانية"),
        WorkStage.FinalFix => L("Final Fix", "المرحلة النهائية"),
        WorkStage.Equipment => L("Equipment", "المعدات"),
        WorkStage.TestingCommissioning => L("Testing & Commissioning", "الاختبار والتشغيل"),
        WorkStage.Mixed => L("Mixed", "مختلط"),
        _ => L("Unclassified", "غير مصنف")
    };

    /// <summary>
    /// English-only labels. Any mode not listed shows "Uncertain".
    /// </summary>
    private static string PricingLabel(TenderMode mode) => mode switch
    {
        TenderMode.LumpSum => "Lump Sum",
        TenderMode.UnitPrice => "BOQ / Unit Rate",
        TenderMode.Mixed => "Mixed Pricing",
        _ => "Uncertain"
    };
    /// <summary>
    /// Each editor is seeded from the matching State pricing defaults, and both share one Changed
    /// handler that tells them apart by sender.
    /// </summary>
    private void ConfigurePricingEditors()
    {
        MechanicalPricing = new BreakdownPercentageEditor(MepDiscipline.Mechanical, State.MechanicalPricingDefaults);
        ElectricalPricing = new BreakdownPercentageEditor(MepDiscipline.Electrical, State.ElectricalPricingDefaults);
        MechanicalPricing.Changed += PricingEditor_Changed;
        ElectricalPricing.Changed += PricingEditor_Changed;
    }
    /// <summary>
    /// Ignored while _factorBatchActive is set. Otherwise the discipline's items, selected ids and
    /// system filter are passed to Apply together with the editor's scope, and the count Apply
    /// returns goes into the progress message. Only the affected discipline's view is refreshed.
    /// </summary>
    private void PricingEditor_Changed(object? sender, BreakdownPricingChangedEventArgs e)
    {
        if (_factorBatchActive || sender is not BreakdownPercentageEditor editor) return;

        var items = editor.Discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        var selected = editor.Discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds;
        var systemFilter = editor.Discipline == MepDiscipline.Mechanical ? MechanicalSystemFilter : ElectricalSystemFilter;
        var changed = BreakdownCostFactorApplicator.Apply(
            items,
            editor.Discipline,
            e.Factor,
            e.PreviousRate,
            e.NewRate,
            editor.ApplyScope,
            selected,
            systemFilter,
            e.NumericInput);

        if (editor.Discipline == MepDiscipline.Mechanical) MechanicalView.Refresh(); else ElectricalView.Refresh();
        Status = "Unsaved changes";
        ProgressDetail = $"{editor.DisciplineName}: {e.Factor} recalculated live for {changed:N0} item(s). No BOQ data was re-imported.";
        RaiseSummary();
    }

    /// <summary>
    /// Returns silently when the discipline has no items. It asks for confirmation only when at
    /// least one item differs from the editor model; if all items already match, it applies without
    /// asking. For example, with 120 items of which 5 differ, the prompt names 120 and 5, and
    /// declining changes nothing.
    /// </summary>
    private void ApplyPricingDefaults(MepDiscipline discipline)
    {
        RequireProductiveAccess();
        var items = discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        var editor = discipline == MepDiscipline.Mechanical ? MechanicalPricing : ElectricalPricing;
        if (items.Count == 0) return;

        var changed = items.Count(item => !editor.Model.Matches(item));
        if (changed > 0 && !_ui.Confirm(
                $"Apply the displayed {discipline} percentages to all {items.Count:N0} {discipline} items?\n\nThis will replace percentage overrides on {changed:N0} item(s). Values in the other discipline will not change.",
                $"Apply {discipline} defaults"))
        {
            return;
        }

        // ApplyTo runs on every item of the discipline, not just the ones that differed, and only
        // the editor for the chosen discipline is used.
        foreach (var item in items) editor.Model.ApplyTo(item);
        if (discipline == MepDiscipline.Mechanical) MechanicalView.Refresh(); else ElectricalView.Refresh();
        Status = "Unsaved changes";
        ProgressDetail = $"{discipline} percentages applied to {items.Count:N0} item(s). Save Project to persist them.";
        RaiseSummary();
    }

    /// <summary>
    /// Totals are recalculated before the three total properties are raised, so bindings read the
    /// updated values.
    /// </summary>
    public void MarkPricingItemChanged(MepDiscipline discipline)
    {
        Status = "Unsaved changes";
        ProgressDetail = $"A {discipline} item pricing value changed. Save Project to persist it.";
        RecalculateBreakdownTotals();
        OnPropertyChanged(nameof(MechanicalTotal));
        OnPropertyChanged(nameof(ElectricalTotal));
        OnPropertyChanged(nameof(GrandTotal));
    }

    /// <summary>
    /// An item that already matches the editor model returns without a prompt. Otherwise the reset
    /// happens only after confirmation, and then totals are recalculated through
    /// MarkPricingItemChanged.
    /// </summary>
    public void ResetPricingItemToDisciplineDefaults(BoqItem item)
    {
        RequireProductiveAccess();
        var editor = item.Discipline == MepDiscipline.Mechanical ? MechanicalPricing : ElectricalPricing;
        if (editor.Model.Matches(item)) return;
        if (!_ui.Confirm(
                $"Reset this item to the saved {item.Discipline} project percentages?\n\n{item.Description}",
                $"Reset to {item.Discipline} defaults"))
        {
            return;
        }
        editor.Model.ApplyTo(item);
        MarkPricingItemChanged(item.Discipline);
    }

    /// <summary>
    /// A source that is no longer in UnclassifiedItems is ignored, so a repeated call does nothing.
    /// A null discipline records the row's source key as engineer-excluded, removes it, logs it and
    /// saves. A non-null discipline must be Mechanical or Electrical, or the method throws before
    /// any state changes.
    /// </summary>
    public async Task ResolveDisciplineReviewAsync(UnclassifiedSourceItem source, MepDiscipline? discipline)
    {
        RequireProductiveAccess();
        if (!State.UnclassifiedItems.Contains(source)) return;
        if (discipline == null)
        {
            State.EngineerExcludedSources.Add(ProjectEligibilityReevaluation.SourceKey(source.SourceFile, source.SourceSheet, source.SourceRow));
            State.UnclassifiedItems.Remove(source);
            State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "DISCIPLINE_REVIEW", "EXPLICITLY_IGNORED",
                $"{source.SourceFile}|{source.SourceSheet}|{source.SourceRow}|{source.Description}"));
            await SaveStateAsync();
            RaiseSummary();
            return;
        }
        var selected = discipline!.Value;
        if (selected is not MepDiscipline.Mechanical and not MepDiscipline.Electrical)
            throw new ArgumentOutOfRangeException(nameof(discipline));
        // The parent section and description are joined so that FamilyKeyBuilder sees the section
        // context along with the row text.
        var familyContext = source.ParentSection + " " + source.Description;
        var descriptor = RenriRio.Core.Classification.FamilyKeyBuilder.Build(familyContext, selected);
        // The session id falls back to the batch id when it is Guid.Empty, and the normalized
        // description is computed when the source has none. Division is fixed by discipline, and
        // Section falls back to "Engineer Reviewed" when the parent section is empty. Confidence
        // is set to 1.0 and the rule score to 100, while the source's own confidence is kept as
        // the AI score.
        var item = new BoqItem
        {
            ImportBatchId = source.ImportBatchId,
            ImportSessionId = source.ImportSessionId == Guid.Empty ? source.ImportBatchId : source.ImportSessionId,
            Discipline = selected,
            WorkStage = source.WorkStage,
            SourceFile = source.SourceFile,
            SourceRelativePath = source.SourceRelativePath,
            SourceSheet = source.SourceSheet,
            SourceRow = source.SourceRow,
            ItemNumber = source.ItemNumber,
            Description = source.Description,
            NormalizedDescription = source.NormalizedDescription.Length > 0
                ? source.NormalizedDescription
                : RenriRio.Core.Classification.TextNormalizer.Normalize(source.Description),
            Unit = source.Unit,
            Quantity = source.Quantity,
            OriginalUnitRate = source.OriginalUnitRate,
            OriginalAmount = source.OriginalAmount,
            Division = selected == MepDiscipline.Electrical ? "Division 26 — Electrical" : "Division 23 — HVAC",
            Section = source.ParentSection.Length > 0 ? source.ParentSection : "Engineer Reviewed",
            Group = source.ParentSection,
            FamilyKey = descriptor.FamilyKey,
            SizeOrCapacity = descriptor.SizeOrCapacity,
            PressureOrRating = descriptor.Rating,
            Material = descriptor.Material,
            ClassificationSubdiscipline = selected.ToString(),
            ClassificationFamily = "Engineer Reviewed",
            ClassificationConfidence = 1.0,
            ClassificationRuleScore = 100,
            ClassificationAiScore = source.Confidence,
            ClassificationReason = "Engineer-confirmed discipline review",
            ClassifierVersion = "4.2.1-source-context-safe",
            FinalResolvedDiscipline = selected
        };
        // The single occurrence records the original row. Its fingerprint uses item.Section, so
        // the "Engineer Reviewed" fallback feeds into the fingerprint when the parent section is
        // empty.
        item.SourceOccurrences =
        [
            new SourceOccurrence(
                source.SourceFile,
                source.SourceRelativePath,
                source.SourceSheet,
                source.SourceRow,
                source.Quantity,
                source.ItemNumber,
                source.ImportBatchId,
                SourceIdentity: CanonicalMepItemEngine.SourceIdentity(source.SourceFile, source.SourceSheet, source.SourceRow),
                ContentFingerprint: CanonicalMepItemEngine.ContentFingerprint(
                    source.Description,
                    source.Unit,
                    source.Quantity,
                    source.OriginalUnitRate,
                    source.OriginalAmount,
                    item.Section),
                OriginalDescription: source.Description,
                OriginalUnit: source.Unit,
                OriginalUnitRate: source.OriginalUnitRate,
                OriginalAmount: source.OriginalAmount,
                SourceSection: item.Section,
                SourceDiscipline: selected,
                SourceWorkStage: source.WorkStage,
                QuantityUnresolved: source.QuantityUnresolved)
        ];
        // Identity must be applied before consolidation, because ReconcileForDiscipline merges
        // items by their canonical identity. The engineer's choice is the discipline override the
        // integrity guard accepts for a row the firewall left unresolved.
        EngineeringOverrideService.Set(item, EngineeringOverrideField.Discipline, selected.ToString(), "Engineer-confirmed discipline review", Environment.UserName);
        CanonicalMepItemEngine.ApplyIdentity(item);
        // The destination check runs after the discipline override and identity are set, so it
        // sees the item as it will be stored.
        DisciplineIntegrityGuard.ValidateDestination(item, selected);
        // Pricing comes from the State defaults, not from the editor model, and is applied before
        // consolidation. The consolidated list then replaces the discipline's list in State.
        if (selected == MepDiscipline.Mechanical)
        {
            State.MechanicalPricingDefaults.ApplyTo(item);
            State.MechanicalItems = CanonicalItemConsolidator.ReconcileForDiscipline(selected, State.MechanicalItems, [item]);
        }
        else
        {
            State.ElectricalPricingDefaults.ApplyTo(item);
            State.ElectricalItems = CanonicalItemConsolidator.ReconcileForDiscipline(selected, State.ElectricalItems, [item]);
        }
        State.UnclassifiedItems.Remove(source);
        // Any earlier pattern with the same normalized description is removed first, so the
        // correction memory keeps at most one pattern per description, and the latest choice wins.
        State.DisciplineCorrections.RemoveAll(value => value.NormalizedPattern == item.NormalizedDescription);
        State.DisciplineCorrections.Add(new DisciplineCorrectionPattern(item.NormalizedDescription, selected, item.ClassificationSubdiscipline, item.ClassificationFamily, DateTimeOffset.UtcNow));
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "DISCIPLINE_REVIEW", "ENGINEER_CONFIRMED",
            $"{selected}|{source.SourceFile}|{source.SourceSheet}|{source.SourceRow}|{source.Description}"));
        // State was edited directly above, so ReloadCollections runs before saving.
        ReloadCollections();
        await SaveStateAsync();
    }

    /// <summary>
    /// The count is captured before Clear so the log entry can report how many patterns were
    /// removed.
    /// </summary>
    public async Task ResetDisciplineCorrectionsAsync()
    {
        RequireProductiveAccess();
        var count = State.DisciplineCorrections.Count;
        State.DisciplineCorrections.Clear();
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "DISCIPLINE_MEMORY", "RESET", $"Removed {count} local correction pattern(s)."));
        await SaveStateAsync();
    }

    /// <summary>
    /// Takes up to seven distinct non-blank System values, compared ignoring case, in sorted order.
    /// If fewer than two exist it uses Section values instead; for example, a single system
    /// "Chilled_Water" switches to sections. Labels show underscores as spaces but keep the raw
    /// value. "All Items" is appended last with an empty value, which FilterItem treats as no
    /// system filter.
    /// </summary>
    private static IReadOnlyList<BreakdownFilterOption> ActualFilterOptions(IEnumerable<BoqItem> source)
    {
        var items = source.ToArray();
        var systems = items.Select(item => item.System).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value).Take(7).ToList();
        if (systems.Count < 2) systems = items.Select(item => item.Section).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value).Take(7).ToList();
        return [.. systems.Select(value => new BreakdownFilterOption(value.Replace('_', ' '), value)), new BreakdownFilterOption("All Items", string.Empty)];
    }
    /// <summary>
    /// Grouping nests scope package, then engineering system, then family, in that order. Deferring
    /// the refresh makes the view regroup once after all three levels are added.
    /// </summary>
    private static void ConfigureBreakdownView(ICollectionView view)
    {
        using (view.DeferRefresh())
        {
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(BoqItem.ScopePackageGroup)));
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(BoqItem.EngineeringSystemGroup)));
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(BoqItem.EngineeringFamilyGroup)));
        }
    }
}
