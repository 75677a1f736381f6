/*
 * Runs engineering analysis and engineer overrides on Bill of Quantities (BoQ) items, deletes
 * selected breakdown rows, applies cell-value edits and starts undo and redo for the Mechanical
 * and Electrical breakdowns. An evaluation copies the item, checks the fingerprints of linked
 * documents and drawing scales on a background task, then hands the result to
 * ApplyEngineeringAnalysisAsync. That method rolls the item back on failure, records an undoable
 * transaction, adjusts the discipline total and saves. Deletions and overrides also capture the
 * state before the change, change the discipline collection and pass a BreakdownEditTransaction to
 * RecordBreakdownEdit. Project State, the item index and the two selection sets are shared by all
 * these paths.
 */
using RenriRio.Core.Abstractions;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Engineering;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Services;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public async Task<EngineeringRecommendation> EvaluateEngineeringAnalysisAsync(BoqItem item, IReadOnlyList<EngineeringInput> inputs, string? preferredRuleId = null)
    {
        RequireProductiveAccess();
        // The project reference is captured so that code after the await can tell, by reference,
        // whether a different project was loaded meanwhile.
        var project = State;
        // Copies the listed properties into a separate item, so the background evaluation reads
        // fixed values while the live item stays editable on the UI thread.
        var targetSnapshot = new BoqItem { Id = item.Id, Description = item.Description, Specification = item.Specification, GeneralDescription = item.GeneralDescription, Section = item.Section, Discipline = item.Discipline, WorkStage = item.WorkStage, Unit = item.Unit, Quantity = item.Quantity, CanonicalKey = item.CanonicalKey, Engineering = item.Engineering };
        var context = new EngineeringRuleContext(targetSnapshot, PricingBasisDetector.Detect(targetSnapshot), inputs.ToArray(), EngineeringGeometryProfile.Empty, item.BuildingType);
        // Calibrations are copied to an array before leaving the UI thread, so the background work
        // reads a fixed set.
        var calibrations = State.EngineeringScaleCalibrations.ToArray();
        EngineeringRecommendation recommendation;
        try
        {
            recommendation = await Task.Run(async () =>
            {
                // Only evidence not entered by an engineer and pointing at a rooted document path
                // is checked; Distinct drops repeated evidence values, so a shared source is
                // fingerprinted once.
                foreach (var source in inputs.Select(input => input.Evidence).Where(e => e.Level != EngineeringEvidenceLevel.EngineerInput && Path.IsPathRooted(e.DocumentPath)).Distinct())
                {
                    if (await _engineeringEvidenceCache.FingerprintAsync(source.DocumentPath) != source.DocumentFingerprint)
                        throw new InvalidDataException("A linked document changed. Inspect the current revision and relink the affected input.");
                    // An empty scale fingerprint skips the scale check; otherwise it is recomputed
                    // from the document fingerprint, geometry pages and current calibrations and
                    // must match.
                    if (source.ScaleFingerprint.Length > 0 && source.ScaleFingerprint != EngineeringEvidenceRevision.ScaleFingerprint(source.DocumentFingerprint, source.GeometryPages ?? [], calibrations))
                        throw new InvalidDataException("A drawing scale changed. Relink the measured input using the current calibration.");
                }
                return _engineeringRecommendations.Evaluate(context, preferredRuleId);
            });
        }
        catch
        {
            // On any failure, and only while the same project is loaded, the existing analysis is
            // kept but flagged for recalculation and as stale, so the UI shows it is out of date.
            if (ReferenceEquals(State, project) && item.EngineeringAnalysis is { } current)
            {
                item.EngineeringAnalysis = current with { NeedsRecalculation = true, RecommendationIsStale = true };
                item.NotifyEngineeringChanged();
            }
            throw;
        }
        // After the await, the result is rejected if the project was replaced or the index no
        // longer holds this exact item instance.
        if (!ReferenceEquals(State, project) || !_breakdownItemIndex.TryGetValue(item.Id, out var currentTarget) || !ReferenceEquals(currentTarget, item))
            throw new InvalidOperationException("The project or item changed while analysis was running.");
        await ApplyEngineeringAnalysisAsync(item, target => EngineeringPriceAnalysisService.UpdateRecommendation(target, recommendation, inputs, preferredRuleId), "Recalculate engineering basis");
        return recommendation;
    }

    public async Task ApplyEngineeringAnalysisAsync(BoqItem item, Action<BoqItem> change, string action)
    {
        RequireProductiveAccess();
        // The item must still be the indexed instance; a reloaded or removed item fails here
        // before any change.
        if (!_breakdownItemIndex.TryGetValue(item.Id, out var current) || !ReferenceEquals(current, item)) throw new InvalidOperationException("The item is no longer in this project.");
        var before = item.EngineeringAnalysis;
        var beforeScopeAddOns = item.ScopeAddOns;
        var beforeAmount = item.BaseTenderAmount;
        // Reading FinalAmount forces the totals to compute inside the try, so a change that breaks
        // pricing is caught; the analysis and scope add-ons are then restored before rethrowing.
        try { change(item); _ = item.FinalAmount; } catch { item.EngineeringAnalysis = before; item.ScopeAddOns = beforeScopeAddOns; item.NotifyEngineeringChanged(); throw; }
        // The dependency index is built if needed before this item is registered in it.
        EnsureEngineeringDependencyIndex();
        _engineeringDependencies.Register(item);
        RecordBreakdownEdit(new BreakdownEditTransaction(item.Discipline, BreakdownEditKind.AnalysisChanged, Array.Empty<IndexedBreakdownItem>(), AnalysisChange: new EngineeringAnalysisChange(item, before, item.EngineeringAnalysis, beforeScopeAddOns, item.ScopeAddOns)));
        // Only the difference is applied: for example, a base amount going from 1,000 to 1,250
        // adds 250 to the discipline total.
        ApplyBreakdownTotalDelta(item.Discipline, item.BaseTenderAmount - beforeAmount);
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "ENGINEERING_ANALYSIS", "SAVED", $"{item.Id}|{action}"));
        await SaveStateAsync(); Status = L("Price Analysis saved", "تم حفظ تحليل السعر"); ScopeStateChanged?.Invoke(this, EventArgs.Empty);
        // Evidence statements are compared by reference, so any new statements instance queues
        // scope preparation again.
        if (!ReferenceEquals(before?.EvidenceStatements, item.EngineeringAnalysis?.EvidenceStatements)) QueueScopePreparation();
    }

    public async Task ApplyEngineeringOverrideAsync(BoqItem item, EngineeringOverrideField field, string value, string reason, bool reset)
    {
        RequireProductiveAccess();
        // Membership is checked in the visible collections rather than the item index.
        if (!MechanicalItems.Contains(item) && !ElectricalItems.Contains(item)) throw new InvalidOperationException("The item is no longer in this project.");
        // Overrides are copied to an array before the change, so the transaction keeps the old
        // list even if the service changes it in place.
        var before = item.EngineeringOverrides.ToArray();
        var beforeVariant = item.WorkingVariant;
        var itemDiscipline = item.Discipline;
        if (reset) EngineeringOverrideService.Reset(item, field); else EngineeringOverrideService.Set(item, field, value, reason, Environment.UserName);
        // Setting an override on the working variant clears the item's own WorkingVariant; a reset
        // leaves it as it is.
        if (field == EngineeringOverrideField.WorkingVariant && !reset) item.WorkingVariant = null;
        // An override can change the item's discipline or sequencing key, so the item is moved to
        // its sorted place.
        RepositionEngineeringItem(item);
        RecordBreakdownEdit(new BreakdownEditTransaction(
            itemDiscipline,
            BreakdownEditKind.EngineeringChanged,
            Array.Empty<IndexedBreakdownItem>(),
            EngineeringChange: new EngineeringOverrideChange(item, before, item.EngineeringOverrides.ToArray(), beforeVariant, item.WorkingVariant)));
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "ENGINEER_OVERRIDE", reset ? "RESET" : "APPROVED", $"{item.Id}|{field}|{reason}"));
        await SaveStateAsync(); Status = L("Engineer decision saved", "تم حفظ القرار الهندسي");
    }

    /// <summary>
    /// Removes the item from both collections and inserts it after the last row whose key compares
    /// ordinally less than or equal to its key. For example, with keys A, B, B, C, a new B goes in
    /// at index 3.
    /// </summary>
    private void RepositionEngineeringItem(BoqItem item)
    {
        MechanicalItems.Remove(item); ElectricalItems.Remove(item);
        var target = item.Discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        var key = EngineeringSequencingEngine.Key(item); var insert = 0;
        while (insert < target.Count && StringComparer.Ordinal.Compare(EngineeringSequencingEngine.Key(target[insert]), key) <= 0) insert++;
        target.Insert(insert, item);
        // The item is dropped from both selection sets, because its row may have moved.
        _mechanicalSelectedIds.Remove(item.Id); _electricalSelectedIds.Remove(item.Id);
        DisciplineIntegrityGuard.ValidateCollection(target, item.Discipline);
        MechanicalView.Refresh(); ElectricalView.Refresh(); RaiseSummary();
    }
    public async Task DeleteSelectedBreakdownItemsAsync(MepDiscipline discipline)
    {
        RequireProductiveAccess();
        // Works from the live selection set of the chosen discipline.
        var selectedIds = discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds;
        if (selectedIds.Count == 0)
        {
            _ui.Info(L("Select one or more detail rows first.", "اختر صفًا تفصيليًا واحدًا أو أكثر أولًا."), "MEP RalviNo");
            return;
        }

        if (!_ui.Confirm(L($"Delete {selectedIds.Count:N0} selected {discipline} breakdown item(s)?\n\nThe source BOQ files, imported files, cost database and other discipline will remain untouched.", $"هل تريد حذف {selectedIds.Count:N0} بند محدد من تحليل أسعار {discipline}؟\n\nلن تتغير ملفات المقايسات المصدرية أو الملفات المستوردة أو قاعدة التكلفة أو التخصص الآخر."), L("Delete selected breakdown items", "حذف البنود المحددة من تحليل الأسعار")))
            return;

        await DeleteConfirmedBreakdownItemsAsync(discipline);
    }

    /// <summary>
    /// Runs the deletion through RunBreakdownEditAsync with a progress message.
    /// </summary>
    internal async Task DeleteConfirmedBreakdownItemsAsync(MepDiscipline discipline)
        => await RunBreakdownEditAsync(L("Deleting selected Breakdown items...", "جارٍ حذف بنود تحليل الأسعار المحددة..."), () => DeleteConfirmedBreakdownItemsCoreAsync(discipline));

    private async Task DeleteConfirmedBreakdownItemsCoreAsync(MepDiscipline discipline)
    {
        var selectedIds = discipline == MepDiscipline.Mechanical ? _mechanicalSelectedIds : _electricalSelectedIds;
        var items = discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;

        // Original indices are kept with each item so that undo can put the rows back at their old
        // positions.
        var removed = items.Select((item, index) => new IndexedBreakdownItem(index, item))
            .Where(entry => selectedIds.Contains(entry.Item.Id))
            .ToArray();
        if (removed.Length == 0) return;

        var before = items.ToArray();
        var selectedBefore = selectedIds.ToArray();
        try
        {
            // Items are marked excluded in project state before they leave the collection.
            foreach (var entry in removed)
                ProjectEligibilityReevaluation.SetExcluded(State, entry.Item, true);
            // Rebuilds the collection from the snapshot minus the selected IDs, keeping the order
            // of the rows that remain.
            items.ReplaceWith(before.Where(item => !selectedIds.Contains(item.Id)));
            selectedIds.Clear();
            DisciplineIntegrityGuard.ValidateCollection(items, discipline);
            if (discipline == MepDiscipline.Mechanical) MechanicalView.Refresh(); else ElectricalView.Refresh();
            await SaveStateAsync();
        }
        catch
        {
            // On failure, the rows and their order come back from the snapshot, the exclusions are
            // undone and the old selection is restored before rethrowing.
            items.ReplaceWith(before);
            foreach (var entry in removed)
                ProjectEligibilityReevaluation.SetExcluded(State, entry.Item, false);
            selectedIds.Clear();
            foreach (var id in selectedBefore) selectedIds.Add(id);
            if (discipline == MepDiscipline.Mechanical) MechanicalView.Refresh(); else ElectricalView.Refresh();
            throw;
        }
        // The deletion enters undo history only after the save succeeds.
        RecordBreakdownEdit(new BreakdownEditTransaction(discipline, BreakdownEditKind.Deleted, removed));
        Status = $"Deleted {removed.Length:N0} selected {discipline} breakdown item(s) only";
        BreakdownEditFeedback = L($"Deleted {removed.Length:N0} item(s) · Undo is available.", $"تم حذف {removed.Length:N0} بند · التراجع متاح.");
    }

    private void RecordBreakdownEdit(BreakdownEditTransaction transaction)
    {
        // Once the history passes BreakdownEditHistoryLimit, the oldest entry is dropped, and any
        // new edit clears redo because the redo chain no longer applies.
        _undoBreakdownEdits.Add(transaction);
        if (_undoBreakdownEdits.Count > BreakdownEditHistoryLimit)
            _undoBreakdownEdits.RemoveAt(0);
        _redoBreakdownEdits.Clear();
        RaiseBreakdownHistoryState();
    }

    internal void CommitBreakdownCellEdits(MepDiscipline discipline, IReadOnlyList<BreakdownCellValueEdit> edits)
    {
        RequireProductiveAccess();
        if (edits.Count == 0) return;
        _ = discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        // Every edit must name an indexed item of this discipline; a single stray or unknown ID
        // rejects the whole batch before anything is recorded.
        if (edits.Any(edit => !_breakdownItemIndex.TryGetValue(edit.ItemId, out var item) || item.Discipline != discipline))
            throw new InvalidOperationException("A cell edit cannot cross the Mechanical/Electrical dataset boundary.");
        // Edits on items outside the base tender scope have their amounts set to zero, so they
        // never move the total: an edit from 500 to 800 on such an item adds 0.
        edits = edits.Select(edit => !_breakdownItemIndex[edit.ItemId].IsBaseTenderScope
            ? edit with { PreviousFinalAmount = 0m, NewFinalAmount = 0m }
            : edit).ToArray();
        RecordBreakdownEdit(new BreakdownEditTransaction(discipline, BreakdownEditKind.ValueChanged, Array.Empty<IndexedBreakdownItem>(), edits));
        // The discipline total moves by the summed deltas; nothing is saved here, so the status
        // asks the user to save.
        ApplyBreakdownTotalDelta(discipline, edits.Sum(edit => edit.NewFinalAmount - edit.PreviousFinalAmount));
        Status = "Unsaved changes";
        ProgressDetail = edits.Count == 1
            ? $"A {discipline} breakdown value changed. Save Project to persist it."
            : $"{edits.Count:N0} {discipline} breakdown values changed. Save Project to persist them.";
    }

    /// <summary>
    /// Reports a breakdown input problem through the status and progress text only.
    /// </summary>
    internal void ReportBreakdownInputIssue(string detail)
    {
        Status = "Breakdown input needs attention";
        ProgressDetail = detail;
    }

    /// <summary>
    /// Undo and redo run through the same busy wrapper as deletion.
    /// </summary>
    private Task UndoBreakdownEditAsync()
        => RunBreakdownEditAsync(L("Undoing Breakdown action...", "جارٍ التراجع عن إجراء تحليل الأسعار..."), UndoBreakdownEditCoreAsync);

    private Task RedoBreakdownEditAsync()
        => RunBreakdownEditAsync(L("Redoing Breakdown action...", "جارٍ إعادة إجراء تحليل الأسعار..."), RedoBreakdownChangeAsync);
}
