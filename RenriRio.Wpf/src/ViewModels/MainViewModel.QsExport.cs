/*
 * Handles exports and discipline moves for the main view model. The vendor list export and the QS
 * export build files off the UI thread. Moving breakdown items between the mechanical and
 * electrical disciplines saves state first, rolls back if that save fails, and otherwise records
 * an undo step. The QS export writes its workbooks into a hidden staging folder under the
 * destination. It then renames that folder to a unique final name and completes the delivery
 * lease, or aborts the lease if the rename was never reached.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using RenriRio.Core.Domain;
using RenriRio.Core.Analysis.Dynamic;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Persistence;
using RenriRio.Wpf.CommercialAccess;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    public async Task ExportAllVendorsListAsync(string path)
    {
        // The vendor list is written on a worker thread; the export folder is only remembered and
        // saved after the file has been written.
        await Task.Run(() => _quotationTemplates.ExportVendorList(State, State.Vendors, path, "All Vendors"));
        State.LastExportFolder = Path.GetDirectoryName(path); await SaveStateAsync();
    }

    /// <summary>
    /// Uses the stored amount when the item has no folder visibility settings. Otherwise an
    /// in-scope item is priced on its visible quantity, so 4 visible units at a rate of 12.5 give
    /// 50. Items outside base tender scope give zero.
    /// </summary>
    private decimal VisibleBaseTenderAmount(BoqItem item, IReadOnlySet<string> hidden)
    {
        if (!SourceFolderVisibility.HasSettings(State, item)) return item.BaseTenderAmount;
        try { return item.IsBaseTenderScope ? SourceFolderVisibility.Evaluate(State, item, hidden).Quantity * item.FinalUnitRate : 0m; }
        catch (InvalidOperationException) { return item.BaseTenderAmount; }
    }

    private async Task TransferBreakdownDisciplineAsync(BoqItem[] requested, MepDiscipline from)
    {
        SyncState(false, true);
        var mechanical = _mechanicalSelectedIds.ToArray();
        var electrical = _electricalSelectedIds.ToArray();
        var ids = requested.Select(i => i.Id).ToHashSet();
        // Picks out the requested items that are currently selected in either discipline,
        // mechanical ones first.
        var moved = mechanical.Concat(electrical).Where(ids.Contains).ToArray();
        // Removes the requested ids from both selections and appends the moved ids to the target
        // discipline. For example, mechanical {A,B}, electrical {C}, requested {A}, from
        // Mechanical gives mechanical {B} and electrical {C,A}.
        var selection = new DisciplineTransferSelection(mechanical, electrical,
            mechanical.Where(id => !ids.Contains(id)).Concat(from == MepDiscipline.Electrical ? moved : Array.Empty<Guid>()).ToArray(),
            electrical.Where(id => !ids.Contains(id)).Concat(from == MepDiscipline.Mechanical ? moved : Array.Empty<Guid>()).ToArray());
        var transaction = BreakdownDisciplineTransfer.Apply(State, requested, from, Environment.UserName);
        try
        {
            RefreshDisciplineTransfer(selection, false);
            await SaveStateAsync();
        }
        catch
        {
            // If the refresh or the save throws, the transfer is restored, the earlier selection
            // is shown again, and the error is rethrown.
            BreakdownDisciplineTransfer.Restore(State, transaction, true);
            RefreshDisciplineTransfer(selection, true);
            throw;
        }
        // The undo entry is recorded only after the save has succeeded.
        RecordBreakdownEdit(new BreakdownEditTransaction(from, BreakdownEditKind.DisciplineTransferred, Array.Empty<IndexedBreakdownItem>(), null, null, null, null, null, null, null, transaction, null, selection, null));
        // Counts moved items that the current filter hides or that sit in a collapsed or excluded
        // folder, so the message can explain why they are not visible.
        var hiddenCount = transaction.Changes.Count(change => !FilterItem(change.Item) || change.Item.ScopePackageCollapsed || !change.Item.ScopePackageIncludedInExport);
        var folderCount = transaction.Changes.Select(change => SourceFolderVisibility.FolderId(change.Item)).Distinct().Count();
        BreakdownEditFeedback = L($"Moved {transaction.Count} item(s) into {folderCount} source folder(s). Undo is available.", $"تم نقل {transaction.Count} بند إلى {folderCount} مجلد مصدر. التراجع متاح.");
        if (hiddenCount > 0)
            BreakdownEditFeedback += L($" {hiddenCount} item(s) are hidden by current filters or collapsed/excluded folders; visibility preferences were retained.", $" {hiddenCount} بند مخفي بالتصفية الحالية أو المجلدات المطوية/المستبعدة؛ تم الحفاظ على تفضيلات الظهور.");
        else
            BreakdownEditFeedback += L(" If items are not visible, check the destination source selection and collapsed folders.", " إذا لم تظهر البنود، راجع تحديد مصادر التخصص المستهدف والمجلدات المطوية.");
        Status = BreakdownEditFeedback;
    }

    public async Task GenerateQsExportAsync(string destination, CommercialEarnedOutput delivery, CancellationToken token)
    {
        // The staging folder sits inside the destination, so the final Directory.Move stays within
        // the same parent folder.
        var staging = Path.Combine(destination, $".mepx-staging-{Guid.NewGuid():N}");
        var exportCommitStarted = false;
        try
        {
            var snapshot = delivery.Snapshot;
            // The lease is armed before any file is written.
            await delivery.Lease.ArmExportCompletionAsync(snapshot, destination, token);
            Directory.CreateDirectory(staging);
            var workbookExported = false;
            if (snapshot.MechanicalItems.Count + snapshot.ElectricalItems.Count > 0)
            {
                var plan = await Task.Run(() => QsExportPlan.Create(snapshot, null, null, token, null, null), token);
                await Task.Run(() => _reports.ExportQsBreakdown(plan, Path.Combine(staging, "MEP_RalviNo_BOQ.xlsx"), null, null, false, token, null, true, null, null), token); workbookExported = true;
            }
            if (snapshot.QuantitySurvey is { Packages.Count: > 0 } survey)
            {
                await Task.Run(() => QuickDropOutput.ExportQuantitySurvey(snapshot, survey.Packages, staging, false, _ui.Language == AppLanguage.Arabic, token), token); workbookExported = true;
            }
            // The run must produce at least one of the two workbooks.
            if (!workbookExported) throw new InvalidDataException(L("The saved run has no workbook result to deliver.", "لا تحتوي العملية المحفوظة على نتيجة مصنف للتسليم."));
            token.ThrowIfCancellationRequested();
            // Invalid file name characters are dropped and the name is capped at 80 characters. A
            // name left empty or whitespace falls back to "MEP RalviNo".
            var safeName = string.Concat(snapshot.ProjectName.Where(character => !Path.GetInvalidFileNameChars().Contains(character))); if (safeName.Length > 80) safeName = safeName[..80]; if (string.IsNullOrWhiteSpace(safeName)) safeName = "MEP RalviNo";
            // Adds a numeric suffix until the name is free. If "X - Final Result" exists, the next
            // try is "X - Final Result (2)", then (3).
            var finalFolder = Path.Combine(destination, safeName + " - Final Result"); for (var n = 2; Directory.Exists(finalFolder) || File.Exists(finalFolder); n++) finalFolder = Path.Combine(destination, safeName + $" - Final Result ({n})");
            // Commit evidence is placed in the staging folder only when a commit marker exists,
            // and before the folder is moved.
            if (snapshot.PendingCommercialExportCommitMarker.Length > 0)
                ExportCommitEvidence.Prepare(snapshot.PendingCommercialEvidenceRoot, snapshot.PendingCommercialExportCommitMarker, staging, finalFolder);
            // After the move, a later failure no longer aborts the lease.
            Directory.Move(staging, finalFolder); exportCommitStarted = true;
            // Passes CancellationToken.None, so cancellation cannot interrupt completion once the
            // folder is in place.
            await delivery.Lease.CompleteAsync(CancellationToken.None);
            ExportWorkspaceCompletedFolder = finalFolder;
            ExportWorkspaceOperationCompleted = true;
            Status = L("Authorized result exported", "تم تصدير النتيجة المعتمدة");
            ProgressDetail = finalFolder;
            _ui.OpenFolder(finalFolder);
        }
        catch (Exception failure)
        {
            // Tells the lease whether the abort was caused by cancellation.
            if (!exportCommitStarted)
                await delivery.Lease.AbortAsync(token.IsCancellationRequested,
                    CancellationToken.None);
            // Rethrows with the original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
