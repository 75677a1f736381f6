/*
 * Applies user edits to the tender pricing values of BOQ items, from spreadsheet pastes and fills,
 * direct field edits and scope price confirmations, and keeps a per-discipline pricing filter for
 * the item views. Each edit path captures a TenderItemEditState for every item it will touch,
 * mutates the items through SetTenderValue, reads FinalAmount, and restores every snapshot if
 * anything throws. Successful edits go to CommitTenderChanges, which reruns cell-bound spreadsheet
 * inputs through RecalculateSpreadsheetDependents and drops changes that end where they began. It
 * then records one BreakdownEditTransaction, adjusts the discipline total, notifies, logs and
 * marks the project unsaved. Two nested helpers supply a repository whose scan save does no work
 * and a file enumerator over an explicit path list.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RenriRio.Core.Abstractions;
using RenriRio.Core.Analysis;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.Domain;
using RenriRio.Core.PricingIntelligence;
using RenriRio.Infrastructure.Persistence;
using RenriRio.LocalBridge;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf.ViewModels;


public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Applies a batch of cell edits to one discipline's items as a single step: either every edit
    /// lands and is committed under the reason, or every touched item is restored and the exception
    /// propagates.
    /// </summary>
    internal void ApplySpreadsheetValues(
        IReadOnlyList<BreakdownCellEdit> edits, string reason)
    {
        // Refuses while another operation runs, so edits are never applied over a mutation that is
        // still in progress.
        if (IsBusy || IsBreakdownEditBusy)
            throw new InvalidOperationException("Wait for the current operation before editing.");
        if (edits.Count == 0) return;
        // The first edit's discipline picks the item list, and the next check requires every other
        // edit to match it.
        var discipline = edits[0].Item.Discipline;
        var items = discipline == MepDiscipline.Mechanical ? MechanicalItems : ElectricalItems;
        if (edits.Any(e => e.Item.Discipline != discipline))
            throw new ArgumentException("A paste/fill cannot cross disciplines.");
        // Prepare receives the whole discipline list, and its results, not the raw edits, decide
        // which items get snapshots and setters.
        var results = BreakdownSpreadsheet.Prepare(items.ToArray(), edits);
        // Snapshots are taken before any setter runs; Distinct gives an item hit by several
        // results exactly one before-state.
        var states = results.Select(r => r.Item).Distinct()
            .ToDictionary(i => i, TenderItemEditState.Capture);
        try
        {
            foreach (var result in results)
            {
                SetTenderValue(result.Item, result.Property, result.Value);
                // A result carrying an input keeps it as that property's manual input; one without
                // it clears any stored input, so stale expressions do not survive a plain value.
                if (result.Input is { } input)
                    result.Item.ManualNumericInputs[result.Property] = input;
                else result.Item.ManualNumericInputs.Remove(result.Property);
            }
            // FinalAmount is read inside the try, so an exception from evaluating it rolls back
            // the batch like a failed setter.
            foreach (var key in states.Keys) _ = key.FinalAmount;
            CommitTenderChanges(states.Select(p =>
                new TenderItemChange(p.Key, p.Value, TenderItemEditState.Capture(p.Key)))
                .ToArray(), reason);
        }
        catch
        {
            foreach (var pair in states) pair.Value.Restore(pair.Key);
            throw;
        }
    }

    /// <summary>
    /// Re-evaluates cell-bound manual inputs across the whole discipline after a change and returns
    /// an extended change list whose before-states are the earliest known ones.
    /// </summary>
    private IReadOnlyList<TenderItemChange> RecalculateSpreadsheetDependents(
        IReadOnlyList<TenderItemChange> changes)
    {
        // Returns the list unchanged when empty or when no item in the discipline has an input
        // with cell bindings, so ordinary edits skip the recalculation.
        if (changes.Count == 0) return changes;
        var allItems = changes[0].Item.Discipline == MepDiscipline.Mechanical
            ? MechanicalItems : ElectricalItems;
        if (!allItems.Any(item => item.ManualNumericInputs.Values.Any(
            value => value.CellBindings is { Count: > 0 }))) return changes;
        // ToDictionary throws on a repeated item, so each item may appear once in the incoming
        // changes.
        var before = changes.ToDictionary(c => c.Item, c => c.Before);
        try
        {
            // A bound input whose stored ModelValue differs from the item's current value was
            // overwritten directly, so its binding is dropped rather than letting the formula
            // overwrite the new value.
            foreach (var change in changes)
                foreach (var property in change.Item.ManualNumericInputs.Keys.ToArray())
                    if (BreakdownSpreadsheet.InputProperties.Contains(property)
                        && change.Item.ManualNumericInputs[property] is
                        { CellBindings.Count: > 0 } input
                        && input.ModelValue != BreakdownSpreadsheet.Read(change.Item, property))
                        change.Item.ManualNumericInputs.Remove(property);
            // Prepare with no edits recomputes the remaining bound inputs from the current item
            // values.
            foreach (var result in BreakdownSpreadsheet.Prepare(
                allItems.ToArray(), Array.Empty<BreakdownCellEdit>()))
            {
                // TryAdd keeps the earlier before-state of items already in the change list; items
                // touched only by recalculation are captured here, before their setter runs.
                before.TryAdd(result.Item, TenderItemEditState.Capture(result.Item));
                // The setter runs only when the value differs, leaving unchanged properties
                // untouched.
                if (BreakdownSpreadsheet.Read(result.Item, result.Property) != result.Value)
                    SetTenderValue(result.Item, result.Property, result.Value);
                result.Item.ManualNumericInputs[result.Property] = result.Input;
            }
            foreach (var key in before.Keys) _ = key.FinalAmount;
            return before.Select(p => new TenderItemChange(p.Key, p.Value,
                TenderItemEditState.Capture(p.Key))).ToArray();
        }
        catch
        {
            // Restoring from the merged map reverts both the caller's items and those pulled in by
            // recalculation.
            foreach (var pair in before) pair.Value.Restore(pair.Key);
            throw;
        }
    }

    /// <summary>The breakdown editor's scope pricing: the recommended scope confirmed and priced on its evidence.</summary>
    internal Task ConfirmTenderScopePriceAsync(
        BoqItem item, ScopeAddOn original, EngineeringCostKind kind,
        decimal quantity, string unit, decimal rate,
        EngineeringEvidenceReference? evidence, string reason)
    {
        // A negative rate or missing evidence is rejected before anything is passed on to
        // ConfirmRecommendedScopeAsync.
        if (rate < 0) throw new ArgumentException("Rate must be non-negative.");
        if (evidence is null) throw new InvalidOperationException(
            "Source-backed scope item can no longer be priced safely. Review the Result item instead.");
        return ConfirmRecommendedScopeAsync(item, original, quantity, unit, reason, evidence, kind, rate);
    }

    /// <summary>
    /// With no filter stored for the discipline, "All" is returned.
    /// </summary>
    internal string TenderPricingFilter(MepDiscipline discipline)
        => _tenderPricingFilters.GetValueOrDefault(discipline, "All");

    internal void SetTenderPricingFilter(MepDiscipline discipline, string filter)
    {
        // Only the view of the filtered discipline is refreshed; the other keeps its current
        // filter.
        _tenderPricingFilters[discipline] = filter;
        (discipline == MepDiscipline.Mechanical ? MechanicalView : ElectricalView).Refresh();
        ScopeStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Any string other than the four listed, including "All", matches every item.
    /// </summary>
    private bool MatchesTenderPricingFilter(BoqItem item)
      => TenderPricingFilter(item.Discipline) switch
        {
            "Priced" => item.TenderPricingStatus == TenderPricingState.Priced,
            "Unpriced" => item.TenderPricingStatus == TenderPricingState.Unpriced,
            "NeedsReview" => item.TenderPricingStatus == TenderPricingState.NeedsReview,
            "AddOns" => item.PendingTenderAddOns > 0,
            _ => true
        };

    internal void ApplyTenderValues(
        IReadOnlyList<TenderValueEdit> edits, string reason)
    {
        // Access is checked before any item is touched.
        RequireProductiveAccess();
        if (edits.Count == 0) return;
        var discipline = edits[0].Item.Discipline;
        var items = edits.Select(edit => edit.Item).Distinct().ToArray();
        foreach (var item in items)
        {
            // Each item must be the exact instance indexed under its Id, not just an equal one, so
            // edits to items from another loaded project are refused.
            if (item.Discipline != discipline
                || !_breakdownItemIndex.TryGetValue(item.Id, out var current)
                || !ReferenceEquals(current, item))
                throw new InvalidOperationException(
                    "Tender edits must belong to the current project and one discipline.");
        }

        var before = items.ToDictionary(item => item, TenderItemEditState.Capture);
        try
        {
            foreach (var edit in edits)
            {
                SetTenderValue(edit.Item, edit.Property, edit.Value);
                // An edit typed as an expression is evaluated and remembered with the value;
                // TargetProfitMarginRate passes 0.01 as the final argument and every other
                // property passes 1.
                if (edit.Expression is { } expression)
                {
                    edit.Item.RememberNumericInput(edit.Property,
                        NumericInputExpression.Evaluate(expression),
                        edit.Property == nameof(BoqItem.TargetProfitMarginRate)
                            ? .01m : 1m);
                }
                else edit.Item.ManualNumericInputs.Remove(edit.Property);
            }
            foreach (var item in items) _ = item.FinalAmount;
        }
        catch
        {
            foreach (var pair in before) pair.Value.Restore(pair.Key);
            throw;
        }
        // The commit runs after the try block, so the snapshots are restored here only when
        // applying the values fails.
        CommitTenderChanges(items.Select(item => new TenderItemChange(
            item, before[item], TenderItemEditState.Capture(item))).ToArray(), reason);
    }

    // Commits pre-validated process-edit snapshots as one project mutation. Caller
    // supplies before-states captured before a single ordered domain mutation.
    internal void CommitTenderChanges(
        IReadOnlyList<TenderItemChange> changes, string reason,
        CostRateApplication? application = null, QsAnalysisEditChange? qsAnalysis = null)
    {
        // Callers pass items already mutated, with before-states captured ahead of that mutation.
        if (changes.Count == 0) return;
        // Without the NewProcessing feature the mutated items are reverted before
        // RequireProductiveAccess is called.
        if (!AllowsCommercialFeature(CommercialFeature.NewProcessing))
        {
            foreach (var change in changes) change.Before.Restore(change.Item);
            RequireProductiveAccess();
        }
        var discipline = changes[0].Item.Discipline;
        if (changes.Any(change => change.Item.Discipline != discipline
            || !_breakdownItemIndex.TryGetValue(change.Item.Id, out var current)
            || !ReferenceEquals(current, change.Item)))
            throw new InvalidOperationException("A tender edit cannot cross project or discipline boundaries.");
        // Recalculation may add dependent items, so the discipline and identity checks above cover
        // only the caller's items.
        changes = RecalculateSpreadsheetDependents(changes);
        // Changes whose after-state equals their before-state are dropped; if none remain, nothing
        // is recorded or logged.
        changes = changes.Where(change => change.Before != change.After).ToArray();
        if (changes.Count == 0) return;
        RecordBreakdownEdit(new BreakdownEditTransaction(
            discipline, BreakdownEditKind.TenderChanged, [], null, null, null, changes,
                application, qsAnalysis));
        // Only base tender scope items move the discipline total: an item going from 100 to 130
        // adds 30, while a non-base item adds 0.
        var totalDelta = changes.Sum(change => change.Item.IsBaseTenderScope
            ? change.After.Amount(change.Item) - change.Before.Amount(change.Item) : 0m);
        ApplyBreakdownTotalDelta(discipline, totalDelta);
        foreach (var change in changes) change.Item.NotifyEngineeringChanged();
        NotifyQsItemsChanged(changes.Select(change => change.Item).ToArray());
        // The log detail packs discipline, change count, reason and the OS user name, separated by
        // pipes.
        State.Logs.Add(new OperationLog(DateTimeOffset.UtcNow, "TENDER_EDIT",
            "CHANGED", $"{discipline}|{changes.Count}|{reason}|{Environment.UserName}"));
        Status = L("Unsaved changes", "تغييرات غير محفوظة");
        ProgressDetail = L("Tender edit recorded. Save Project to persist it.",
            "تم تسجيل تعديل التسعير. احفظ المشروع لتثبيته.");
        ScopeStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Routes one named property to its BoqItem setter: text and object fields first, then
    /// non-negative decimals, throwing ArgumentException for anything unknown.
    /// </summary>
    private static void SetTenderValue(BoqItem item, string property, object? value)
    {
        // Any string value longer than 16,000 characters is rejected, whichever property it
        // targets.
        if (value is string text && text.Length > 16_000)
            throw new ArgumentException("Text must be at most 16,000 characters.");
        if (property == "WorkingFamilyTitle")
        {
            item.WorkingFamilyTitle = value?.ToString();
            return;
        }
        if (property == "WorkingFamilyScope")
        {
            item.WorkingFamilyScope = value?.ToString();
            return;
        }
        // Both "WorkingVariant" and "TenderVariant" write the same WorkingVariant property.
        if (property is "WorkingVariant" or "TenderVariant")
        {
            item.WorkingVariant = value?.ToString();
            return;
        }
        if (property == nameof(BoqItem.Location))
        {
            item.Location = value?.ToString()?.Trim() ?? "";
            return;
        }
        if (property == nameof(BoqItem.TenderDescription))
        {
            item.TenderDescription = value?.ToString() ?? "";
            return;
        }
        if (property == nameof(BoqItem.TenderNotes))
        {
            item.TenderNotes = value?.ToString() ?? "";
            return;
        }
        if (property == nameof(BoqItem.Supplier))
        {
            item.Supplier = value?.ToString()?.Trim() ?? "";
            // Editing the supplier also marks it as manually approved, even when the new text is
            // empty.
            item.SupplierManuallyApproved = true;
            return;
        }
        if (property == nameof(BoqItem.EnteredRate))
        {
            // The "as" cast turns a null or wrongly typed value into null, which clears the
            // override.
            item.EnteredRate = value as TenderRateOverride;
            return;
        }
        if (property == nameof(BoqItem.CommercialTcConfiguration))
        {
            item.CommercialTcConfiguration = value as CommercialTcConfiguration;
            return;
        }
        if (property == nameof(BoqItem.EngineeringCompletenessReviews))
        {
            // A null or wrongly typed value becomes an empty list rather than null.
            item.EngineeringCompletenessReviews = value as List<EngineeringCompletenessReview>
                ?? new List<EngineeringCompletenessReview>();
            return;
        }
        if (property == nameof(BoqItem.PricingContextOverrides))
        {
            item.PricingContextOverrides = value as List<EngineerContextOverride>
                ?? new List<EngineerContextOverride>();
            return;
        }
        // Only a boxed decimal passes here; a boxed int or double is rejected as well as a
        // negative amount.
        if (value is not decimal amount || amount < 0)
            throw new ArgumentException("Enter a non-negative number.");
        // Properties the factor service recognises are set through it and never reach the switch
        // below.
        if (RenriRio.Core.UseCases.TenderItemFactorService.IsFactor(property))
        {
            RenriRio.Core.UseCases.TenderItemFactorService.Set(
                item, property, amount);
            return;
        }
        switch (property)
        {
            case nameof(BoqItem.Quantity): item.Quantity = amount; break;
            case nameof(BoqItem.EditableFinalUnitRate): item.EditableFinalUnitRate = amount; break;
            case nameof(BoqItem.MaterialSupplyRate): item.MaterialSupplyRate = amount; break;
            case nameof(BoqItem.Accessories): item.Accessories = amount; break;
            case nameof(BoqItem.InstallationLabour): item.InstallationLabour = amount; break;
            case nameof(BoqItem.PlantAndEquipment): item.PlantAndEquipment = amount; break;
            case nameof(BoqItem.CivilWorks): item.CivilWorks = amount; break;
            case nameof(BoqItem.Excavation): item.Excavation = amount; break;
            case nameof(BoqItem.Backfilling): item.Backfilling = amount; break;
            default: throw new ArgumentException("This field is not an editable tender value.");
        }
    }

    /// <summary>
    /// Satisfies IProjectRepository without storing anything: SaveScanAsync only checks for
    /// cancellation.
    /// </summary>
    private sealed class NonCommittingScanRepository : IProjectRepository
    {
        public Task InitializeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task SaveScanAsync(PackageScanResult result, CancellationToken cancellationToken = default)
        { cancellationToken.ThrowIfCancellationRequested(); return Task.CompletedTask; }
    }

    /// <summary>
    /// Yields the given file paths as scan candidates instead of walking a folder, always reporting
    /// one folder scanned and the path count as Excel files found.
    /// </summary>
    private sealed class ExplicitBoqFiles(string[] paths) : IPackageFileEnumerator
    {
        public int LastFoldersScanned => 1;
        public int LastExcelFilesFound => paths.Length;
        public async IAsyncEnumerable<PackageFileCandidate> EnumerateAsync(string rootFolder,
            PackageScanOptions options, IProgress<ScanProgress>? progress,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Completes at once; it is there only so the async iterator has an await.
            await Task.CompletedTask;
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reading Length throws FileNotFoundException for a missing path, which ends the
                // enumeration.
                var info = new FileInfo(path);
                yield return new PackageFileCandidate(info.FullName,
                    Path.GetRelativePath(rootFolder, info.FullName),
                    info.Name, info.Extension, info.Length, new DateTimeOffset(info.LastWriteTimeUtc));
            }
        }
    }
}
