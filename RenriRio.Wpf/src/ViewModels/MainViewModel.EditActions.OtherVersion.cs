/*
 * Applies a manual item batch to the breakdown. Duplicating a selection builds a copy batch and
 * hands it to the batch step, which indexes the rows the grid shows, applies the batch to State on
 * the thread pool, saves, and records an undoable edit. If a cancel or the save fails after the
 * batch is applied, the transaction is restored and the exception rethrown, so no edit is
 * recorded.
 */
using System.Text.Json;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

// Another version's "duplicate selected extract" (ManualItemManagement.CopyItemsAfter and
// BoqItem.QuantityRowIndex exist nowhere), called by nothing. Kept out of the build; manual items are
// added through ApplyManualItemBatchAsync.
public sealed partial class MainViewModel
{
    /// <summary>
    /// The returned task is discarded, so callers never await the copy; the smallest
    /// QuantityRowIndex in the selection is the position passed to CopyItemsAfter.
    /// </summary>
    private void DuplicateManualExtract(IReadOnlyList<BoqItem> selected, MepDiscipline discipline) =>
        _ = RunBusyAsync(
            discipline == MepDiscipline.Mechanical
                ? L("Duplicating selected mechanical extract", "جاري تكرار البند الميكانيكي")
                : L("Duplicating selected electrical extract", "جاري تكرار البند الكهربائي"),
            async token => await ApplyManualBatchAsync(ManualItemManagement.CopyItemsAfter(
                selected.Select(item => item.Id), discipline,
                selected.Min(item => item.QuantityRowIndex),
                L($"{(discipline==MepDiscipline.Mechanical?"Mechanical":"Electrical")} copy after selected",$"نسخة {(discipline==MepDiscipline.Mechanical?"ميكانيكية":"كهربائية")}"), "manual"), token), false);

    // From MainViewModel.EditActions.cs ApplyManualBatchAsync: that version's index, built from the grid's row wrappers
    // (_pricingMode, PricingItems, BoqPricingItem and the CopyDependencyOnlyWithoutSource/CopyForAnalysisWithoutSource
    // copies exist nowhere). The built ApplyManualBatchAsync takes the caller's index or BuildManualSourceIndexAsync's.
    private async Task ApplyManualBatchAsync(ManualItemBatch batch, CancellationToken token)
    {
        // Reads each row wrapper's "Item" property by reflection and copies it without its source;
        // null rows, rows without Item and rows of any other type are dropped.
        var index = new ManualSourceIndex((_pricingMode ? (IEnumerable<object>)PricingItems : BreakdownItems)
            .Select(v => null == v ? null! : v.GetType().GetProperty("Item")?.GetValue(v) switch
            {
                BoqPricingItem pricing => pricing.CopyDependencyOnlyWithoutSource(),
                BoqItem item => item.CopyForAnalysisWithoutSource(),
                _ => null!
            }).Where(v => null != v));
        // Synced as a topology change only, not a financial one.
        SyncState(financialMutation: false, topologyMutation: true);
        // The token goes to Apply, not to Task.Run, so the work always starts.
        var transaction = await Task.Run(() => ManualItemManagement.Apply(State, index, batch, token));
        try
        {
            // A cancel that arrives during Apply surfaces here, after State has changed, and so
            // goes through the restore path.
            token.ThrowIfCancellationRequested();
            RefreshDisciplineTransfer(null, false);
            await SaveStateAsync();
        }
        catch
        {
            // Rolls State back to before the batch, then refreshes the transfer view and rethrows
            // the original exception.
            ManualItemManagement.Restore(State, transaction, true);
            RefreshDisciplineTransfer(null, true);
            throw;
        }
        // Reached only after a successful save; the manual transaction travels with the edit so
        // undo can reverse it.
        RecordBreakdownEdit(new BreakdownEditTransaction(
            batch.Discipline,
            BreakdownEditKind.Added,
            Array.Empty<IndexedBreakdownItem>(), manual: transaction));
        Status = L($"{transaction.AffectedIds.Length} BOQ items applied. Original workbooks are unchanged. Undo is available.", $"تم تطبيق {transaction.AffectedIds.Length} بند. ملفات المقايسة الأصلية دون تغيير. التراجع متاح.");
    }
}
