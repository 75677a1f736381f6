/*
 * Applies a batch of manual BOQ items to the current project state on a worker thread, then saves.
 * If saving fails, the change is rolled back. If it succeeds, one undo entry is recorded that
 * holds the apply transaction.
 */
using System.Text.Json;
using RenriRio.Core.Classification;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.Services;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel
{
    private async Task ApplyManualBatchAsync(ManualItemBatch batch, CancellationToken token, ManualSourceIndex? index = null)
    {
        // Without the caller's index, one is built from a detached snapshot of the current rows.
        index ??= await BuildManualSourceIndexAsync(token);
        SyncState(false, true);
        // Apply returns a transaction. The same object is used to restore State on failure and is
        // stored in the undo record below.
        var transaction = await Task.Run(() => ManualItemManagement.Apply(State, index, batch, token));
        try
        {
            token.ThrowIfCancellationRequested();
            RefreshDisciplineTransfer(null, false);
            await SaveStateAsync();
        }
        catch
        {
            // Any failure after apply, including cancellation, restores State from the transaction
            // before rethrowing. No undo entry is recorded in that case.
            ManualItemManagement.Restore(State, transaction, true);
            RefreshDisciplineTransfer(null, true);
            throw;
        }
        RecordBreakdownEdit(new BreakdownEditTransaction(
            batch.Discipline,
            BreakdownEditKind.Added,
            Array.Empty<IndexedBreakdownItem>(), ManualManagement: transaction));
        Status = L($"{transaction.AffectedIds.Length} BOQ items applied. Original workbooks are unchanged. Undo is available.", $"تم تطبيق {transaction.AffectedIds.Length} بند. ملفات المقايسة الأصلية دون تغيير. التراجع متاح.");
    }
}
