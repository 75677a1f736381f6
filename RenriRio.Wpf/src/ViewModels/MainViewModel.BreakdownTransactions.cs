/*
 * Replays Breakdown undo/redo transactions, keeps the Mechanical and Electrical running totals in
 * step, runs the Breakdown, vendor and lump-sum exports, and wraps long operations in a shared
 * busy/progress/error pipeline. ApplyBreakdownTransaction restores whichever change a transaction
 * carries into State or the item collections. It then uses ApplyBreakdownTotalDelta to adjust
 * totals incrementally rather than re-summing them. RunBusyAsync owns the operation fields
 * (_operationCts, _execution, _importCompletion, IsBusy) for one run and resets them in its
 * finally block. IndexBreakdownItems keeps _breakdownItemIndex, which value-edit replay reads,
 * matched to the collections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RenriRio.Core;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Domain;
using RenriRio.Core.Procurement;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Wpf.CommercialAccess;
using RenriRio.Wpf.Services;
using RenriRio.Wpf.Views;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One transaction object serves both directions: undo applies its Before side and redo its
    /// After side. Payloads are tested in a fixed order and only the first one present is handled,
    /// except that a TenderChanges transaction also replays its QsAnalysis and CostApplication
    /// parts. A transaction with none of these payloads falls through to value edits or item
    /// insert/delete.
    /// </summary>
    private void ApplyBreakdownTransaction(BreakdownEditTransaction transaction, bool undo)
    {
        if (transaction.ManualManagement is { } management)
        {
            ManualItemManagement.Restore(State, management, undo);
            // Manual management changes carry no transfer selection, so the refresh is given null.
            RefreshDisciplineTransfer(null, undo);
            return;
        }
        if (transaction.PresentationOrder is { } presentation)
        {
            State.BreakdownPresentation = undo ? presentation.Before : presentation.After;
            BreakdownPresentationChanged?.Invoke();
            return;
        }
        if (transaction.DisciplineTransfer is { } transfer)
        {
            BreakdownDisciplineTransfer.Restore(State, transfer, undo);
            RefreshDisciplineTransfer(transaction.TransferSelection, undo);
            return;
        }
        if (transaction.PricingCombination is { } pricingCombination)
        {
            // On redo the target state is InitiallyCombined and on undo its opposite; for example
            // InitiallyCombined true with undo gives false, which takes the Uncombine branch.
            var resultingState = undo ? !pricingCombination.InitiallyCombined : pricingCombination.InitiallyCombined;
            // The single bulk call is used only when every group carries BulkPositions; one group
            // without them sends the whole set through per-group reapply or uncombine.
            if (pricingCombination.Groups.All(g => g.BulkPositions is not null))
            {
                PricingCombinationService.ApplyBulk(State, pricingCombination.Groups, resultingState);
                RefreshPricingProjection();
                return;
            }
            if (resultingState)
                foreach (var combination in pricingCombination.Groups)
                    PricingCombinationService.Reapply(State, combination, Environment.UserName);
            else
                foreach (var combination in pricingCombination.Groups.Reverse())
                    PricingCombinationService.Uncombine(State, combination.Id);
            RefreshPricingProjection();
            return;
        }
        if (transaction.TenderChanges is { } tenderChanges)
        {
            if (transaction.QsAnalysis is { } qsAnalysis)
            {
                var target = undo ? qsAnalysis.Before : qsAnalysis.After;
                // Two or more item ids go through the multi-item restore; otherwise only
                // qsAnalysis.ItemId is restored.
                if (qsAnalysis.ItemIds is { Count: > 1 } itemIds)
                {
                    QsProjectAnalysisService.RestoreOccurrences(State, itemIds, target, Environment.UserName);
                }
                else
                {
                    QsProjectAnalysisService.RestoreOccurrence(
                        State,
                        qsAnalysis.ItemId,
                        target,
                        Environment.UserName);
                }

                // Only the status of ItemId is updated, even when several ids were restored; a
                // non-empty target means "Linked", an empty one "Matched".
                var changedQsItem = FindQsItem(qsAnalysis.ItemId);
                if (changedQsItem is not null)
                    changedQsItem.QsAnalysisStatus = target.Count > 0 ? "Linked" : "Matched";
            }
            if (transaction.CostApplication is { } appliedCost)
            {
                // Redo adds the application only if it is absent, so replaying redo twice does not
                // duplicate it; undo removes it.
                if (undo) State.CostRateApplications.Remove(appliedCost);
                else if (!State.CostRateApplications.Contains(appliedCost)) State.CostRateApplications.Add(appliedCost);
                State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "COST_RATE", undo ? "UNDONE" : "REDONE",
                    $"{appliedCost.BoqItemId}|{appliedCost.SourceRecordId}|{Environment.UserName}"));
            }
            // The delta is measured from each item's BaseTenderAmount before and after its
            // snapshot is restored: items going 100→120 and 50→40 give a delta of +10.
            var totalDelta = 0m;
            foreach (var change in tenderChanges)
            {
                var before = change.Item.BaseTenderAmount;
                (undo ? change.Before : change.After).Restore(change.Item);
                totalDelta += change.Item.BaseTenderAmount - before;
            }
            ApplyBreakdownTotalDelta(transaction.Discipline, totalDelta);
            NotifyQsItemsChanged([.. tenderChanges.Select(change => change.Item)]);
            ScopeStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (transaction.AnalysisChange is { } analysisChange)
        {
            // The old amount is captured before the analysis and scope change, and the new amount
            // is read only after NotifyEngineeringChanged, so the delta reflects the recalculated
            // item.
            var oldAmount = analysisChange.Item.BaseTenderAmount;
            analysisChange.Item.EngineeringAnalysis = undo
                ? analysisChange.Before
                : analysisChange.After;
            analysisChange.Item.ScopeAddOns = undo
                ? analysisChange.ScopeBefore
                : analysisChange.ScopeAfter;
            ScopeStateChanged?.Invoke(this, EventArgs.Empty);
            // The dependency index must exist before the item is registered in it.
            EnsureEngineeringDependencyIndex();
            _engineeringDependencies.Register(analysisChange.Item);
            analysisChange.Item.NotifyEngineeringChanged();
            ApplyBreakdownTotalDelta(
                analysisChange.Item.Discipline,
                analysisChange.Item.BaseTenderAmount - oldAmount);
            return;
        }
        if (transaction.EngineeringChange is { } engineeringChange)
        {
            EngineeringOverrideService.RestoreSnapshot(
                engineeringChange.Item,
                undo ? engineeringChange.Before : engineeringChange.After);
            engineeringChange.Item.WorkingVariant = undo
                ? engineeringChange.VariantBefore
                : engineeringChange.VariantAfter;
            // The item is repositioned after both the override snapshot and the working variant
            // are restored.
            RepositionEngineeringItem(engineeringChange.Item);
            return;
        }

        // Any discipline other than Mechanical resolves to the Electrical collection.
        var source = transaction.Discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        if (transaction.Kind == BreakdownEditKind.ValueChanged)
        {
            var edits = transaction.ValueEdits ?? [];
            // Items are looked up through the id index kept by IndexBreakdownItems, not by
            // scanning source.
            var itemsById = _breakdownItemIndex;
            foreach (var edit in edits)
            {
                if (itemsById.TryGetValue(edit.ItemId, out var item))
                    SetBreakdownCellValue(item, edit.PropertyName, undo ? edit.PreviousValue : edit.NewValue);
            }
            // The total change comes from the recorded final amounts rather than a recalculation:
            // undoing an edit whose final amount went 200→250 gives -50.
            var beforeDelta = edits.Sum(edit => undo
                ? edit.PreviousFinalAmount - edit.NewFinalAmount
                : edit.NewFinalAmount - edit.PreviousFinalAmount);
            ApplyBreakdownTotalDelta(transaction.Discipline, beforeDelta);
            RenriRio.Core.UseCases.DisciplineIntegrityGuard.ValidateCollection(source,
                transaction.Discipline);
            return;
        }

        // Items are inserted back when undoing a delete or redoing any non-delete kind, and
        // removed when redoing a delete or undoing an add.
        var restoreItems = undo == (transaction.Kind == BreakdownEditKind.Deleted);
        if (restoreItems)
        {
            // Inserting in ascending original index lets each earlier insert restore the positions
            // the later indices expect, and the clamp keeps an index in 0..Count when the
            // collection has since shrunk.
            foreach (var entry in transaction.Items.OrderBy(entry => entry.Index))
            {
                // An item that is already present is not inserted a second time.
                if (!source.Any(item => item.Id == entry.Item.Id))
                {
                    source.Insert(Math.Clamp(entry.Index, 0, source.Count), entry.Item);
                    ProjectEligibilityReevaluation.SetExcluded(State, entry.Item, false);
                }
            }
        }
        else
        {
            foreach (var entry in transaction.Items)
            {
                var item = source.FirstOrDefault(item => item.Id == entry.Item.Id);
                if (item is not null) source.Remove(item);
                // The item is marked excluded even when it was no longer in the collection.
                ProjectEligibilityReevaluation.SetExcluded(State, entry.Item, true);
            }
        }
        RenriRio.Core.UseCases.DisciplineIntegrityGuard.ValidateCollection(source,
            transaction.Discipline);
        if (transaction.Discipline == MepDiscipline.Mechanical)
        {
            // The discipline's selected ids are cleared and its view refreshed after items are
            // inserted or removed.
            _mechanicalSelectedIds.Clear();
            MechanicalView.Refresh();
        }
        else
        {
            _electricalSelectedIds.Clear();
            ElectricalView.Refresh();
        }
        RaiseSummary();
    }

    /// <summary>
    /// Only Quantity, MaterialSupplyRate, InstallationLabour and PlantAndEquipment can be set,
    /// matched by their nameof names; any other property name throws InvalidOperationException.
    /// </summary>
    private static void SetBreakdownCellValue(BoqItem item, string propertyName, decimal value)
    {
        switch (propertyName)
        {
            case nameof(BoqItem.Quantity):
                item.Quantity = value;
                break;
            case nameof(BoqItem.MaterialSupplyRate):
                item.MaterialSupplyRate = value;
                break;
            case nameof(BoqItem.InstallationLabour):
                item.InstallationLabour = value;
                break;
            case nameof(BoqItem.PlantAndEquipment):
                item.PlantAndEquipment = value;
                break;
            default:
                throw new InvalidOperationException(propertyName + " is not an editable Breakdown numeric field.");
        }
    }

    /// <summary>
    /// If any item in either discipline has ScopePackageIncludedInExport false, the delta is
    /// ignored and all totals are recalculated. Otherwise the delta is added to the cached total of
    /// that discipline, with non-Mechanical going to Electrical, and GrandTotal is raised in both
    /// paths.
    /// </summary>
    private void ApplyBreakdownTotalDelta(MepDiscipline discipline, decimal delta)
    {
        if (MechanicalItems.Concat(ElectricalItems).Any(item => !item.ScopePackageIncludedInExport))
        {
            RecalculateBreakdownTotals();
            OnPropertyChanged(nameof(MechanicalTotal));
            OnPropertyChanged(nameof(ElectricalTotal));
            OnPropertyChanged(nameof(GrandTotal));
            return;
        }
        if (discipline == MepDiscipline.Mechanical)
        {
            _mechanicalTotal += delta;
            OnPropertyChanged(nameof(MechanicalTotal));
        }
        else
        {
            _electricalTotal += delta;
            OnPropertyChanged(nameof(ElectricalTotal));
        }
        OnPropertyChanged(nameof(GrandTotal));
    }

    /// <summary>
    /// Raises both history flags and refreshes command states after the undo or redo stacks change.
    /// </summary>
    private void RaiseBreakdownHistoryState()
    {
        OnPropertyChanged(nameof(CanUndoBreakdownEdit));
        OnPropertyChanged(nameof(CanRedoBreakdownEdit));
        RaiseCommandStates();
    }

    /// <summary>
    /// The flags come straight from the stack counts, so they hold only if
    /// RaiseBreakdownHistoryState is called after each push or pop.
    /// </summary>
    public bool CanUndoBreakdownEdit => _undoBreakdownEdits.Count > 0;
    public bool CanRedoBreakdownEdit => _redoBreakdownEdits.Count > 0;

    /// <summary>
    /// The export is gated by the BasicExport feature. The stage suffix is empty with no stage
    /// filter, giving a title such as "Export Mechanical Breakdown"; with a filter it becomes " - "
    /// plus the stage's English name. A null path from the save dialog ends the export.
    /// </summary>
    public async Task ExportDisciplineBreakdownAsync(MepDiscipline discipline)
    {
        if (!RequestCommercialFeature(CommercialFeature.BasicExport)) return;
        var stage = discipline == MepDiscipline.Mechanical
            ? MechanicalWorkStageFilter
            : ElectricalWorkStageFilter;
        var stageName = stage is null
            ? string.Empty
            : " - " + WorkStageDisplayNames.English(stage.Value);
        var path = _ui.SaveIndependentBreakdown(
            $"Export {discipline}{stageName} Breakdown",
            $"{SafeName(State.ProjectName)} - {discipline}{stageName} Breakdown.xlsx",
            State.LastExportFolder);
        if (path is null) return;
        await ExportQsWorkbookAsync(path, discipline, stage);
    }

    /// <summary>
    /// Re-raises summary and command-state notifications without changing any data.
    /// </summary>
    public void RefreshWorkspaceSummary()
    {
        RaiseSummary();
        RaiseCommandStates();
    }

    /// <summary>
    /// Does nothing without a current RFQ. Items marked SelectedForRfq in both State lists are
    /// handed off one discipline group at a time, then a single RFQ workspace context is started
    /// with all selected ids.
    /// </summary>
    private void SynchronizeCommittedRfqSelection()
    {
        if (State.Procurement.CurrentRfq is null) return;
        var selected = State.MechanicalItems.Concat(State.ElectricalItems).Where(i => i.SelectedForRfq).ToArray();
        var handoff = new QuotationCenterHandoffService();
        foreach (var group in selected.GroupBy(i => i.Discipline))
        {
            handoff.Transfer(State, group.Key, group.Select(i => i.Id));
        }
        RfqWorkspaceContext.Start(State, selected.Select(i => i.Id));
        OnPropertyChanged(nameof(ActiveRfqSelection));
    }

    private void RaiseRfqSelectionState()
    {
        OnPropertyChanged(nameof(RfqSelectedCount));
        OnPropertyChanged(nameof(MechanicalRfqSelectedCount));
        OnPropertyChanged(nameof(ElectricalRfqSelectedCount));
        RaiseCommandStates();
    }

    private async Task ExportVendorsAsync()
    {
        if (!RequestCommercialFeature(CommercialFeature.RfqMailCenter)) return;
        // An empty vendor list shows a message and ends before any save dialog.
        if (State.Vendors.Count == 0) { _ui.Info("Add actual records to the Vendor Database before exporting a vendor list.", "MEP RalviNo"); return; }
        var path = _ui.SaveXlsx("Export Vendors List", SafeName(State.ProjectName) + " - Vendors List.xlsx", State.LastExportFolder);
        if (path is null) return;
        // The workbook is written on the thread pool through RunExportAsync, which supplies the
        // token.
        await RunExportAsync("Exporting vendors", token => Task.Run(() => _quotationTemplates.ExportVendorList(State, State.Vendors, path), token));
    }

    /// <summary>
    /// Collects pdf/doc/docx/txt files under root, searched recursively, whose file name contains
    /// "spec" in any case. If none are found and the user declines continuing with BOQ only, a
    /// folder is picked instead. In that folder every file with those extensions is used, without
    /// the name filter. Cancelling the folder picker ends without a report, while agreeing to
    /// continue runs the report with an empty file list.
    /// </summary>
    private async Task BuildLumpSumReviewAsync(string root, CancellationToken token)
    {
        var files = Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
            .Where(file => new[] { ".pdf", ".doc", ".docx", ".txt" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)
                            && Path.GetFileName(file).Contains("spec", StringComparison.OrdinalIgnoreCase)).ToList();
        if (files.Count == 0 && !_ui.Confirm("No Specifications were detected. Continue with BOQ only? Choose No to select a specifications folder.", "MEP RalviNo"))
        {
            var manual = _ui.SelectFolder("Select Specifications Manually", root);
            if (manual is null) return;
            files = Directory.EnumerateFiles(manual, "*.*", SearchOption.AllDirectories)
                .Where(file => new[] { ".pdf", ".doc", ".docx", ".txt" }.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)).ToList();
        }
        // The report always goes under root in "Price Analysis\Lump Sum Review"; CreateDirectory
        // leaves an existing folder as it is.
        var folder = Path.Combine(root, "Price Analysis", "Lump Sum Review");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, SafeName(State.ProjectName) + " - Lump Sum Scope Risk.xlsx");
        await Task.Run(() => _reports.ExportLumpSumRisk(State, path, files), token);
        // The completion is logged before the state is saved, so the save includes the log entry.
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "LUMP_SUM_SCOPE_REVIEW", "COMPLETED", path));
        await SaveStateAsync();
    }

    /// <summary>
    /// Returns at once if another operation is busy, so a second call is dropped rather than
    /// queued. The NewProcessing feature check is skipped only when a lease with OutputDelivery
    /// true is passed in. Failures are turned into Status and ProgressDetail; with isolated set, no
    /// dialog is shown.
    /// </summary>
    private async Task RunBusyAsync(string operation, Func<CancellationToken, Task> action, bool isolated = false, CommercialUsageLease? authorizedOutput = null, bool importOperation = false)
    {
        if (IsBusy) return;
        if (authorizedOutput is not { OutputDelivery: true } && !RequestCommercialFeature(CommercialFeature.NewProcessing)) return;
        var cancellation = new CancellationTokenSource();
        // The source is published so other code can cancel the run; the finally block clears it
        // only if it was not replaced meanwhile.
        _operationCts = cancellation;
        // RunContinuationsAsynchronously keeps code awaiting the import completion from running
        // inline inside this method's finally block.
        TaskCompletionSource? importCompletion = importOperation ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        _importCompletion = importCompletion;
        using var progress = new BufferedJobProgress(ConsumeOperationProgress);
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // Pause changes are marshalled to the UI dispatcher, so they may arrive after the
        // execution has finished.
        using var execution = new OperationExecution(progress.Report, paused =>
        {
            // A pause change is only shown while an execution is active.
            dispatcher.BeginInvoke(() =>
            {
                if (_execution is not null)
                {
                    _paused = paused;
                    NotifyPause();
                }
            });
        }, cancellation.Token);
        _execution = execution;
        try
        {
            IsBusy = true;
            BeginOperationProgress(operation);
            // Let WPF present the initial progress state before the work starts.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Render);
#pragma warning disable CA2007
            // Yielding once more lets the UI thread process pending work before the operation
            // starts.
            await Task.Yield();
#pragma warning restore CA2007
            // The action starts only after the execution's wait completes.
            await execution.WaitAsync();
            await action(cancellation.Token);
            // 100% is forced for non-import runs, and for export runs only once the export
            // workspace reports completion.
            if (!importOperation && (!IsExportOperationActive || ExportWorkspaceOperationCompleted))
                ReportOperationProgress(Status, ProgressDetail, 100, force: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation only sets the status text; no dialog or log entry is produced.
            Status = "Cancelled safely";
            ProgressDetail = operation + " was cancelled; committed state remains consistent.";
        }
        catch (ProjectDataMismatchException exception)
        {
            // The Arabic flag chooses which language the exception's description and title are
            // shown in.
            var ar = _ui.Language == AppLanguage.Arabic;
            State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, operation, "PROJECT_MISMATCH", exception.Message));
            Status = "Needs attention";
            ProgressDetail = exception.Description(ar);
            if (!isolated) _ui.Info(ProgressDetail, exception.Title(ar));
        }
        catch (PackagePreflightException exception)
        {
            State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, operation, "EXPORT_PREFLIGHT", exception.Message));
            Status = "Needs attention";
            ProgressDetail = exception.Description(_ui.Language == AppLanguage.Arabic);
            if (!isolated) _ui.Info(ProgressDetail, L("Export needs attention", "تصدير الحزمة يحتاج إلى مراجعة"));
        }
        catch (Exception exception) when (_exportOperationActive && (IsExportMemoryFailure(exception) || exception is RegexMatchTimeoutException))
        {
            // Only memory failures and regex timeouts during an active export reach this handler;
            // the message depends on which of the two occurred.
            ExportWorkspaceFailure = IsExportMemoryFailure(exception) ? ExportMemoryMessage : ExportRuleTimeoutMessage;
            Status = "Needs attention";
            ProgressDetail = ExportWorkspaceFailure;
            if (!isolated) _ui.Info(ProgressDetail, L("Export needs attention", "التصدير يتطلب المراجعة"));
        }
        catch (Exception exception) when (importOperation)
        {
            App.WriteCrashLog(exception, "Import");
            Status = L("Import needs attention", "الاستيراد يحتاج إلى مراجعة");
            // File and directory not-found cases are tested before the general IOException checks
            // because both derive from IOException. The disk-space branch matches the Win32
            // disk-full codes 39 and 112 in the low 16 bits of HResult. Anything unmatched shows
            // the raw exception message.
            ProgressDetail = exception is OutOfMemoryException
                ? L("There is not enough available memory to finish this import. Close other applications and retry. Your saved workspace is available.", "الذاكرة المتاحة لا تكفي لإتمام الاستيراد. أغلق بعض التطبيقات ثم أعد المحاولة. مساحة العمل المحفوظة متاحة.")
                : exception is FileNotFoundException or DirectoryNotFoundException
                    ? L("Reconnect the source or select its new location and retry.", "أعد توصيل المصدر أو اختر مساره الجديد ثم أعد المحاولة.")
                    : exception is UnauthorizedAccessException
                        ? L("Check access to the source and workspace folders, then retry.", "تحقق من صلاحيات مجلدي المصدر ومساحة العمل ثم أعد المحاولة.")
                        : exception is IOException ioException && (ioException.HResult & 0xffff) is 39 or 112
                            ? L("Free disk space on the workspace drive and retry.", "وفّر مساحة على قرص المشروع ثم أعد المحاولة.")
                            : exception is IOException && TransientFileOperation.IsTemporary(exception)
                                ? L("File access is still unavailable. Close any lock or reconnect the drive, then retry.", "تعذّر الوصول إلى الملف. أغلق البرنامج الذي يستخدمه أو أعد توصيل القرص ثم أعد المحاولة.")
                                : exception.Message;
            if (!isolated) _ui.Info(ProgressDetail, Status);
        }
        catch (Exception exception)
        {
            // Isolated runs skip the failure log, the save and the dialog, but still set the
            // status.
            if (!isolated)
            {
                State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, operation, "FAILED",
                    exception.Message));
                // The failure log entry is saved before the dialog, so it persists even if the
                // dialog is left open.
                await _store.SaveAsync(State);
                _ui.Info(exception.Message, "MEP RalviNo — Operation failed");
            }
            Status = "Needs attention";
            ProgressDetail = exception.Message;
        }
        finally
        {
            // Every exit path resets the shared operation state so the next RunBusyAsync call
            // starts clean.
            _activeImportSessionId = Guid.Empty;
            if (ReferenceEquals(_operationCts, cancellation)) _operationCts = null;
            cancellation.Dispose();
            _execution = null;
            _paused = _pauseRequested = false; NotifyPause();
            ProgressValue = Math.Max(ProgressValue, 0);
            IsProgressIndeterminate = false;
            IsCancellationRequested = false;
            _importCompletion = null;
            // IsBusy is cleared before the import completion is signalled, so anything awaiting
            // the import sees the view model as idle.
            IsBusy = false;
            importCompletion?.TrySetResult();
        }
    }

    /// <summary>
    /// Every collection change bumps qsEditRevision. A Reset rebuilds the index from both
    /// collections, where an Electrical item overwrites a Mechanical one with the same Id. Other
    /// actions remove old ids and then add new ones, so a Move keeps the item indexed.
    /// </summary>
    private void IndexBreakdownItems(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        qsEditRevision++;
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            _breakdownItemIndex.Clear();
            foreach (var item in MechanicalItems.Concat(ElectricalItems)) _breakdownItemIndex[item.Id] = item;
            return;
        }
        if (e.OldItems is not null) foreach (BoqItem item in e.OldItems) _breakdownItemIndex.Remove(item.Id);
        if (e.NewItems is not null) foreach (BoqItem item in e.NewItems) _breakdownItemIndex[item.Id] = item;
    }

    /// <summary>
    /// Without prepared collections, unique package pricing is reapplied to State; otherwise the
    /// prepared data is applied. Either way, the collections are republished.
    /// </summary>
    private void ReloadCollections(PreparedImportedCollections? prepared = null)
    {
        if (prepared is null) UniquePackagePricing.Apply(State);
        else prepared.Apply(State);
        PublishBreakdownCollections();
    }
}
