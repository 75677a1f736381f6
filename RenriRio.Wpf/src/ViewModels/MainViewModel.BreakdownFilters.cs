/*
 * Exports priced building BOQs, undoes the last import, maintains RFQ selection, drives the
 * per-discipline breakdown filters and manual items, and tracks the engineering evidence those
 * items depend on. Commercial operations are gated by RequestCommercialFeature or
 * RequireProductiveAccess before anything changes, and most mutating paths end with SaveStateAsync
 * and a Status message. Engineering reads and fingerprints run through _engineeringEvidenceCache,
 * and their results feed a dependency index that flags affected items as stale. Any method that
 * awaits captures the current State reference first, so results that arrive after the project has
 * been switched are not applied to the new project's items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Security.Principal;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using RenriRio.Core.Domain;
using RenriRio.Core.Classification;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Persistence;
using Microsoft.Win32;
using RenriRio.Wpf.CommercialAccess;
using System.ComponentModel.Design;
using System.Windows.Controls;

namespace RenriRio.Wpf.ViewModels;


public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// A null folder means the chooser was cancelled, so nothing is exported.
    /// </summary>
    private async Task ExportBuildingBoqsAsync()
    {
        if (!RequestCommercialFeature(CommercialFeature.BasicExport))
            return;
        var folder = ChooseExportDestination("Choose destination for priced building BOQs");
        if (folder is null) return;
        await ExportBuildingBoqsToAsync(folder);
    }
    /// <summary>
    /// Repeats the feature check because this internal entry point can be called without going
    /// through the folder chooser.
    /// </summary>
    internal async Task ExportBuildingBoqsToAsync(string folder)
    {
        if (!RequestCommercialFeature(CommercialFeature.BasicExport))
            return;
        // Order matters inside the export. SyncState runs before the snapshot is taken, and the
        // exporter then works on that snapshot on the thread pool. Priced outputs are registered
        // only once the files exist, and the completion flags are set only after the state has
        // saved. If an earlier step throws, LastExportFolder and the completion flags keep their
        // previous values.
        await RunExportAsync("Exporting building BOQs", async token =>
        {
            SyncState(true, false);
            var snapshot = await QsExportPlan.SnapshotAsync(State, token);
            var files = await Task.Run(
                () => _buildingExporter.ExportAsync(snapshot, folder, token),
                token);
            await RegisterPricedOutputsAsync(snapshot, folder, files);
            State.LastExportFolder = folder;
            await SaveStateAsync();
            ExportWorkspaceCompletedFolder = folder; ExportWorkspaceOperationCompleted = true;
            // The count is formatted with N0; for example, 1234 workbooks shows as "1,234" under
            // an English culture.
            Status = $"Exported {files.Count:N0} copied BOQ workbooks";
            ProgressDetail = "Source files were not modified.";
        });
    }
    private async Task UndoLastImportAsync()
    {
        // Latest returns null when there is no batch to undo, and the method then returns without
        // prompting. Declining the bilingual confirmation also returns without changes.
        var batch = RenriRio.Core.UseCases.ImportSessionRollback.Latest(State);
        if (batch is null || !_ui.Confirm(L(
            "Undo the last import batch? Earlier workbooks and original Excel files will be kept.",
            "هل تريد التراجع عن آخر دفعة استيراد؟ ستبقى المصنفات السابقة وملفات Excel الأصلية محفوظة."),
            L("Undo Last Import", "تراجع عن آخر استيراد"))) return;
        await ChangeImportSessionAsync(batch.Id);
    }
    private void OpenRfqFolder() => _ui.OpenFolder(State.LastRfqFolder);
    public async Task ClearRfqSelectionAsync()
    {
        if (!RequestCommercialFeature(CommercialFeature.RfqMailCenter))
            return;
        // The items selected before clearing are captured first, because after the clear the
        // filter on SelectedForRfq would no longer find them to send change notifications.
        var previous = State.MechanicalItems.Concat(State.ElectricalItems)
            .Where(item => item.SelectedForRfq).ToArray();
        // An empty id set combined with ClearDiscipline is applied to each discipline list in
        // turn.
        RfqSelectionManager.Apply(State.MechanicalItems, new HashSet<Guid>(), RfqSelectionAction.ClearDiscipline);
        RfqSelectionManager.Apply(State.ElectricalItems, new HashSet<Guid>(), RfqSelectionAction.ClearDiscipline);
        SynchronizeCommittedRfqSelection();
        NotifyQsItemsChanged(previous); RaiseRfqSelectionState(); await SaveStateAsync(); Status = "RFQ selection cleared";
    }
    public async Task ApplyRfqSelectionAsync(MepDiscipline discipline, RfqSelectionAction action)
    {
        if (!RequestCommercialFeature(CommercialFeature.RfqMailCenter))
            return;
        var items = discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems;
        // The ids come from the discipline's view, so only rows that currently pass its filters
        // are passed to Apply together with the action.
        var visibleIds = ((discipline == MepDiscipline.Mechanical ? MechanicalView : ElectricalView)
            .Cast<BoqItem>().Select(item => item.Id)).ToHashSet();
        var changed = RfqSelectionManager.Apply(items, visibleIds, action);
        SynchronizeCommittedRfqSelection();
        RaiseRfqSelectionState(); NotifyQsItemsChanged(items); await SaveStateAsync();
        // A changed count of zero is reported as a cleared selection; any other count is reported
        // as the number of items selected.
        Status = changed == 0 ? $"{discipline} RFQ selection cleared" : $"{changed:N0} {discipline} item(s) selected for RFQ";
    }
    public async Task CommitRfqItemSelectionAsync(BoqItem item)
    {
        // On denial the flag is inverted back, so this method expects the caller to have already
        // toggled SelectedForRfq on the item.
        if (!RequestCommercialFeature(CommercialFeature.RfqMailCenter))
        {
            item.SelectedForRfq = !item.SelectedForRfq;
            RaiseRfqSelectionState();
            return;
        }
        // Items that are not in their own discipline's list are ignored without saving.
        if (!(item.Discipline == MepDiscipline.Mechanical ? State.MechanicalItems : State.ElectricalItems).Contains(item))
            return;
        SynchronizeCommittedRfqSelection(); RaiseRfqSelectionState(); NotifyQsItemsChanged(new[] { item });
        await SaveStateAsync(); Status = item.SelectedForRfq ? "Item added to RFQ selection" : "Item removed from RFQ selection";
    }
    public void UpdateBreakdownSelection(MepDiscipline discipline, IEnumerable<BoqItem> selection)
    {
        // The previous selection is replaced rather than merged. Items from the other discipline
        // are skipped, and an empty result sets Status to "Ready".
        var target = discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds;
        target.Clear();
        foreach (var item in selection.Where(item => item.Discipline == discipline)) target.Add(item.Id);
        Status = target.Count == 0 ? "Ready" : $"{target.Count:N0} {discipline} breakdown item(s) selected";
        // Command availability depends on these id sets, so the commands are re-evaluated after
        // every change.
        RaiseCommandStates();
    }
    public void SetSystemFilter(MepDiscipline discipline, string value)
    {
        // Null is stored as an empty string, which is the value that means no system filter.
        if (discipline == MepDiscipline.Mechanical) MechanicalSystemFilter = value ?? string.Empty;
        else ElectricalSystemFilter = value ?? string.Empty;
    }
    public void ClearBreakdownFilters(MepDiscipline discipline)
    {
        // Clearing also drops the stored tender pricing filter for the discipline and resets the
        // search text and work stage, none of which ApplyBreakdownFilters touches.
        _tenderPricingFilters.Remove(discipline);
        if (discipline == MepDiscipline.Mechanical)
        {
            MechanicalSystemFilter = string.Empty;
            MechanicalSearchText = string.Empty;
            MechanicalWorkStageFilter = null;
            // The chained assignment sets all four private filter fields to empty. These fields
            // raise no notification, so the view is refreshed explicitly afterward.
            _mechanicalLocationFilter = _mechanicalBuildingTypeFilter =
                _mechanicalUnitFilter = _mechanicalRfqFilter = string.Empty;
            MechanicalView.Refresh();
        }
        else
        {
            ElectricalSystemFilter = string.Empty;
            ElectricalSearchText = string.Empty;
            ElectricalWorkStageFilter = null;
            _electricalLocationFilter = _electricalBuildingTypeFilter =
                _electricalUnitFilter = _electricalRfqFilter = string.Empty;
            ElectricalView.Refresh();
        }
    }
    /// <summary>
    /// Returns the stored values, in which an empty string stands for "All", so callers see an
    /// empty string rather than the word "All".
    /// </summary>
    public BreakdownFilterSelection CurrentBreakdownFilters(MepDiscipline discipline) => discipline == MepDiscipline.Mechanical
        ? new(MechanicalSystemFilter, _mechanicalLocationFilter, _mechanicalBuildingTypeFilter, _mechanicalUnitFilter, _mechanicalRfqFilter)
        : new(ElectricalSystemFilter, _electricalLocationFilter, _electricalBuildingTypeFilter, _electricalUnitFilter, _electricalRfqFilter);
    public BreakdownFilterLists BreakdownFilterOptions(MepDiscipline discipline)
    {
        // Blank values are dropped, duplicates are merged ignoring case with the first spelling
        // kept, the rest are sorted, and "All" is put in front. For example, "Duct", "duct", " "
        // and "Pipe" become "All", "Duct", "Pipe".
        static string[] Values(IEnumerable<string> source) => source
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value)
            .Prepend("All")
            .ToArray();
        var items = (discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems).ToArray();
        return new BreakdownFilterLists(
            Values(items.Select(item => item.System)),
            Values(items.SelectMany(EngineeringLocationBreakdown.FilterLocations)),
            Values(items.Select(item => item.DisplayBuildingType)),
            Values(items.Select(item => item.Unit)),
            new[] { "All", "Selected", "Not Selected" });
    }
    public void ApplyBreakdownFilters(MepDiscipline discipline, BreakdownFilterSelection filters)
    {
        // Maps "All" in any letter case to an empty string, meaning no filter. A null value would
        // throw on Equals, so each field of the selection must be non-null.
        static string Normalize(string value) => value.Equals("All", StringComparison.OrdinalIgnoreCase)
            ? string.Empty : value;
        if (discipline == MepDiscipline.Mechanical)
        {
            MechanicalSystemFilter = Normalize(filters.System);
            _mechanicalLocationFilter = Normalize(filters.Location);
            _mechanicalBuildingTypeFilter = Normalize(filters.BuildingType);
            _mechanicalUnitFilter = Normalize(filters.Unit);
            _mechanicalRfqFilter = Normalize(filters.RfqStatus);
            MechanicalView.Refresh();
        }
        else
        {
            ElectricalSystemFilter = Normalize(filters.System);
            _electricalLocationFilter = Normalize(filters.Location);
            _electricalBuildingTypeFilter = Normalize(filters.BuildingType);
            _electricalUnitFilter = Normalize(filters.Unit);
            _electricalRfqFilter = Normalize(filters.RfqStatus);
            ElectricalView.Refresh();
        }
    }
    public async Task AddManualBreakdownItemAsync(ManualBreakdownItemRequest request)
    {
        // The access check runs before argument validation. A zero quantity is accepted, and every
        // text field of the request is trimmed, so none of them may be null.
        RequireProductiveAccess();
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.Description) || request.Quantity < 0)
            throw new ArgumentException("Description and a non-negative quantity are required.", nameof(request));
        // ItemNumber carries a UTC timestamp to the second, so two manual items added within the
        // same second share the same number.
        var item = new BoqItem
        {
            Discipline = request.Discipline,
            FinalResolvedDiscipline = request.Discipline,
            WorkStage = request.WorkStage, IsManual = true,
            Section = request.Package.Trim(), System = request.System.Trim(),
            Group = request.GeneralDescription.Trim(),
            GeneralDescription = request.GeneralDescription.Trim(), Description = request.Description.Trim(),
            Specification = request.Specification.Trim(), Location = request.Location.Trim(),
            BuildingType = request.BuildingType.Trim(), Quantity = request.Quantity,
            Unit = request.Unit.Trim(), MaterialSupplyRate = request.MaterialRate,
            InstallationLabour = request.LabourRate, PlantAndEquipment = request.PlantEquipmentRate,
            ItemNumber = $"MAN-{DateTime.UtcNow:yyyyMMddHHmmss}", Notes = "Manual breakdown item"
        };
        (request.Discipline == MepDiscipline.Mechanical ? MechanicalPricing.Model : ElectricalPricing.Model).ApplyTo(item);
        // Identity is applied after the pricing model has filled in the item. When a system was
        // supplied, it is also recorded as an engineering override attributed to the current
        // Windows user.
        RenriRio.Core.Classification.CanonicalMepItemEngine.ApplyIdentity(item);
        if (request.System.Trim().Length > 0)
            EngineeringOverrideService.Set(item, EngineeringOverrideField.System,
                request.System.Trim(), "Manual item system supplied by engineer", Environment.UserName);
        var list = request.Discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        list.Add(item);
        // The item has just been appended, so Count - 1 is its index. The edit transaction records
        // that index so the addition can be located later.
        RecordBreakdownEdit(new BreakdownEditTransaction(request.Discipline, BreakdownEditKind.Added,
            new[] { new IndexedBreakdownItem(list.Count - 1, item) }));
        // Validation runs after the insert, so a discipline mismatch is detected with the new item
        // already in the list.
        DisciplineIntegrityGuard.ValidateCollection(list, request.Discipline);
        if (request.Discipline == MepDiscipline.Mechanical) MechanicalView.Refresh(); else ElectricalView.Refresh();
        await SaveStateAsync(); Status = $"Manual {request.Discipline} item added";
        // Scope preparation is queued only after the state has been saved.
        QueueScopePreparation();
    }
    public IReadOnlyList<EngineeringScaleCalibration> EngineeringCalibrations => State.EngineeringScaleCalibrations;
    /// <summary>
    /// Delegates directly to the cache and, unlike the read methods below, performs no access
    /// check.
    /// </summary>
    public Task<EngineeringEvidenceDiscoveryResult> FindEngineeringEvidenceAsync(
        BoqItem item, bool refresh, CancellationToken token) =>
        _engineeringEvidenceCache.FindRelevantAsync(State, item, refresh, token);
    public async Task<EngineeringDrawingSnapshot> ReadEngineeringDrawingAsync(
        EngineeringDrawingReadRequest request, bool raster, bool refresh, CancellationToken token)
    {
        RequireProductiveAccess();
        // The project is captured before the background read. If State is replaced while the read
        // runs, the result is still returned but no dependencies are marked on the new project.
        var project=State;
        var result=await Task.Run(() => _engineeringEvidenceCache.ReadDrawingAsync(
            request,raster,refresh,token),token);
        if(ReferenceEquals(State,project) && result.Succeeded)
            MarkEngineeringDependencies(result.FilePath,result.ContentFingerprint);
        return result;
    }
    public async Task<EngineeringTextSnapshot> ReadEngineeringTextAsync(string path, bool refresh, CancellationToken token)
    {
        RequireProductiveAccess();
        // Follows the same capture-and-compare pattern as the drawing read, for a plain text
        // document.
        var project=State;
        var result=await Task.Run(() =>
            _engineeringEvidenceCache.ReadTextAsync(path,refresh,token),token);
        if(ReferenceEquals(State,project) && result.Succeeded)
            MarkEngineeringDependencies(result.FilePath,result.ContentFingerprint);
        return result;
    }
    public async Task SaveEngineeringCalibrationAsync(EngineeringScaleCalibration calibration)
    {
        RequireProductiveAccess();
        // Both reference values must be positive and finite. NaN passes the <= 0 tests, so it is
        // the IsFinite checks that reject NaN and infinity. The engineer name must not be blank.
        if (calibration.ReferenceDrawingLength<=0 || calibration.ReferenceMetres<=0
            || !double.IsFinite(calibration.ReferenceDrawingLength)
            || !double.IsFinite(calibration.ReferenceMetres) || string.IsNullOrWhiteSpace(calibration.Engineer))
            throw new ArgumentException("A valid physical reference and engineer identity are required.");
        // Keeps at most one calibration per document fingerprint and page by removing any existing
        // one before the new calibration is added.
        State.EngineeringScaleCalibrations.RemoveAll(value =>
            value.DocumentFingerprint==calibration.DocumentFingerprint && value.Page==calibration.Page);
        State.EngineeringScaleCalibrations.Add(calibration);
        EnsureEngineeringDependencyIndex();
        // Items that depend on the recalibrated document are flagged for recalculation. Ids that
        // are missing from the item index are skipped, and items without an analysis are left
        // unchanged.
        foreach (var id in _engineeringDependencies.AffectedByCalibration(calibration.DocumentFingerprint))
        {
            if (!_breakdownItemIndex.TryGetValue(id, out var owner)) continue;
            var analysis=owner.EngineeringAnalysis;
            if (analysis is not null)
            {
                owner.EngineeringAnalysis=analysis with{NeedsRecalculation=true,RecommendationIsStale=true};
                owner.NotifyEngineeringChanged();
            }
        }
        // The log detail joins the document fingerprint, the page,
        // ReferenceMetres/ReferenceDrawingLength and the engineer, separated by pipes.
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow,"ENGINEERING_SCALE","APPROVED",
            $"{calibration.DocumentFingerprint}|page {calibration.Page}|{calibration.ReferenceMetres}/{calibration.ReferenceDrawingLength}|{calibration.Engineer}"));
        await SaveStateAsync();
    }
    public async Task ValidateEngineeringEvidenceAsync(BoqItem item,CancellationToken token=default)
    {
        RequireProductiveAccess();
        var project=State;
        var analysis=item.EngineeringAnalysis;
        // There is nothing to check when an item has neither an analysis nor scope add-ons. With
        // only add-ons present, an empty analysis is used in place of the missing one.
        if(analysis is null && item.ScopeAddOns is null) return;
        analysis??=new();
        var classification=PricingBasisDetector.Detect(item);
        var context=new EngineeringRuleContext(item,classification,analysis.Inputs,
            EngineeringGeometryProfile.Empty,item.BuildingType);
        var recommendation=analysis.Recommendation;
        // The recommendation is stale when the fingerprint of the current inputs and preferred
        // rule no longer matches the one it was computed from.
        if(recommendation is not null &&
            recommendation.InputFingerprint!=EngineeringRecommendationService.Fingerprint(context,analysis.PreferredRuleId))
        {
            item.EngineeringAnalysis=analysis with{NeedsRecalculation=true,RecommendationIsStale=true};
            item.NotifyEngineeringChanged();
        }
        // Sources with an empty scale fingerprint are skipped. Each remaining source's scale
        // fingerprint is recomputed against the current calibrations for its pages, and any
        // mismatch marks the item stale.
        if((analysis.Recommendation?.EvidenceSources ?? Array.Empty<EngineeringEvidenceReference>())
            .Any(source=>source.ScaleFingerprint.Length>0 &&
                source.ScaleFingerprint!=EngineeringEvidenceRevision.ScaleFingerprint(
                    source.DocumentFingerprint,source.GeometryPages ?? Array.Empty<int>(),
                    State.EngineeringScaleCalibrations)))
        {
            item.EngineeringAnalysis=analysis with{NeedsRecalculation=true,RecommendationIsStale=true};
            item.NotifyEngineeringChanged();
        }
        // Paths are gathered from the recommendation, the applied recommendation, the evidence
        // statements and the scope references. Inferred evidence and relative paths are excluded,
        // duplicates are merged ignoring case, and the list is capped at 32.
        var sources=(analysis.Recommendation?.EvidenceSources ?? Array.Empty<EngineeringEvidenceReference>())
            .Concat(analysis.AppliedRecommendation?.EvidenceSources ?? Array.Empty<EngineeringEvidenceReference>())
            .Concat(analysis.EvidenceStatements.Select(statement=>statement.Evidence))
            .Concat(EngineeringDependencyIndex.ScopeReferences(item))
            .Where(source=>source.Level!=EngineeringEvidenceLevel.InferredNeedsReview &&
                Path.IsPathRooted(source.DocumentPath))
            .Select(source=>source.DocumentPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(32).ToArray();
        foreach(var path in sources)
        {
            token.ThrowIfCancellationRequested();
            string fingerprint;
            // Missing or unreadable files are fingerprinted as "unavailable", which is then marked
            // like any other fingerprint change.
            try{fingerprint=await Task.Run(()=>_engineeringEvidenceCache.FingerprintAsync(path,false,token),token);}
            catch(Exception ex) when(ex is FileNotFoundException or DirectoryNotFoundException or IOException or UnauthorizedAccessException)
            {fingerprint="unavailable";}
            // Stops as soon as the project has been switched, so later paths are not marked
            // against the wrong items.
            if(!ReferenceEquals(State,project)) return;
            MarkEngineeringDependencies(path,fingerprint);
        }
    }
    private void EngineeringDocumentChanged(string path)
    {
        // Change events are marshalled onto the UI dispatcher. They are dropped when there is no
        // application or when shutdown has begun.
        var dispatcher=System.Windows.Application.Current?.Dispatcher;
        if(dispatcher is null || dispatcher.HasShutdownStarted) return;
        dispatcher.BeginInvoke(new Action(async()=>
        {
            // A path that already has a pending check is ignored, so repeated events during the
            // 180 ms wait lead to only one fingerprint.
            if(!_pendingEngineeringDocuments.Add(path)) return;
            var project=State;
            try
            {
                await Task.Delay(180);
                EnsureEngineeringDependencyIndex();
                // Documents that no item depends on are not fingerprinted at all.
                if(_engineeringDependencies.Affected(path,"changed").Count==0) return;
                var fingerprint=await Task.Run(()=>_engineeringEvidenceCache.FingerprintAsync(path,true));
                if(ReferenceEquals(State,project)) MarkEngineeringDependencies(path,fingerprint);
            }
            catch(FileNotFoundException)
            {
                if(ReferenceEquals(State,project)) MarkEngineeringDependencies(path,"unavailable");
            }
            catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ObjectDisposedException) {}
            finally{_pendingEngineeringDocuments.Remove(path);}
        }));
    }
    private void EnsureEngineeringDependencyIndex()
    {
        // The change handler is attached only once. The index is rebuilt from _breakdownItemIndex
        // only when the current project id differs from the one it was last built for.
        if(!_engineeringWatching)
        {
            _engineeringEvidenceCache.DocumentChanged+=EngineeringDocumentChanged;
            _engineeringWatching=true;
        }
        if(_engineeringDependencyProject==State.ProjectId) return;
        _engineeringDependencies.Rebuild(_breakdownItemIndex.Values);
        _engineeringDependencyProject=State.ProjectId;
    }
    private void MarkEngineeringDependencies(string path,string fingerprint)
    {
        EnsureEngineeringDependencyIndex();
        // Each affected item has its analysis flagged, if present, and its scope evidence marked
        // stale. ScopeStateChanged fires once after the loop, even when no items were affected.
        foreach(var id in _engineeringDependencies.Affected(path,fingerprint))
        {
            if(!_breakdownItemIndex.TryGetValue(id,out var owner)) continue;
            var analysis=owner.EngineeringAnalysis;
            if(analysis is not null)
                owner.EngineeringAnalysis=analysis with{NeedsRecalculation=true,RecommendationIsStale=true};
            MarkScopeEvidenceStale(owner,path,fingerprint);
            owner.NotifyEngineeringChanged();
        }
        ScopeStateChanged?.Invoke(this,EventArgs.Empty);
    }
    public void DisposeEngineeringEvidence() => _engineeringEvidenceCache.Dispose();
}
