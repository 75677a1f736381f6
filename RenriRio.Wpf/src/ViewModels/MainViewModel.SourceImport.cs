/*
 * Imports dropped files or folders into a staged copy of the project state. The flow is: capture a
 * snapshot, validate the disciplines of the staged items, scan the paths on a worker thread, then
 * obtain a processing lease. After that it extracts the BOQs, optionally prepares priced
 * collections, and commits. Finally it either completes or aborts the lease and publishes the
 * result. In pricing mode the staged state replaces State as a whole. Otherwise only selected
 * fields are copied back into the existing workspace. A helper writes the QS breakdown workbook
 * under a fixed name inside a staging folder.
 */
using System.IO;
using System.ComponentModel;
using RenriRio.Core.Classification;
using RenriRio.Core.Diagnostics;
using RenriRio.Core.Domain;
using RenriRio.Core.UseCases;
using RenriRio.Infrastructure.Export;
using RenriRio.Infrastructure.Export.IndustrialQs;
using RenriRio.Infrastructure.Packaging;
using RenriRio.Wpf.CommercialAccess;

namespace RenriRio.Wpf.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The output path is always the staging folder plus a fixed workbook name. Every other
    /// optional argument is passed as null or false, except one flag that is passed as true.
    /// </summary>
    private BreakdownExportResult ExportStagedQsBreakdown(QsExportPlan plan, string staging, CancellationToken token) =>
        _reports.ExportQsBreakdown(plan, Path.Combine(staging, "MEP Breakdown.xlsx"), null, null, false, token, null, true, null, null);

    private async Task<bool> ImportSourcePathsAsync(string[] paths, bool qs, bool quickDrop, ImportWorkflowMode mode, bool pricing, CancellationToken token)
    {
        SyncState(true, false);
        // The non-pricing branch later writes staged fields back into this same object.
        var preImportState = State;
        // These are using declarations, so the firewall evaluation and the progress reporter stay
        // alive until the method returns, UI projection included.
        using var firewall = ItemDisciplineFirewall.BeginImportEvaluation();
        using var progress = CreateScanProgress(token);
        ProjectState staged;
        using (PipelineTiming.Measure("Import snapshot capture"))
            staged = ExportWorkspaceInventory.Capture(preImportState, true);
        // BOQ identity is a domain invariant, not display logic. Validate every
        // staged item before async persistence so drag/drop and folder-scan
        // imports get identical dataset integrity before any UI publication.
        await Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            using (PipelineTiming.Measure("Import snapshot discipline validation"))
            {
                DisciplineIntegrityGuard.ValidateCollection(staged.MechanicalItems, MepDiscipline.Mechanical);
                DisciplineIntegrityGuard.ValidateCollection(staged.ElectricalItems, MepDiscipline.Electrical);
            }
        }, token);

        // Heavy package/source scanning is off the UI thread.
        PackageScanResult scan;
        using (PipelineTiming.Measure("FolderScan and WorkbookProbe"))
            scan = await Task.Run(() =>
                qs
                    ? QuantitySurveyInput.ScanAsync(paths, token)
                    : DropSourceDiscovery.ScanAsync(paths, token), token);
        // For a QS scan of a project that already has a root folder, the scan's root and name are
        // overridden. Extraction and commit then stay anchored to the existing project instead of
        // to the scanned paths.
        if (qs &&
            !string.IsNullOrWhiteSpace(preImportState.RootFolder))
            scan = scan with { RootFolder = preImportState.RootFolder, ProjectName = preImportState.ProjectName };
        // A staged state with no root takes the scan root as both its current and original root.
        // The project name is replaced only when the user has not defined one.
        if (string.IsNullOrWhiteSpace(staged.RootFolder))
        {
            staged.RootFolder = scan.RootFolder;
            staged.OriginalProjectRoot = scan.RootFolder;
            if (!staged.ProjectNameIsUserDefined) staged.ProjectName = scan.ProjectName;
        }

        var (accepted, lease) = await TryBeginProcessingAsync(scan, token, quickDrop);
        // A refused processing request returns false before any extraction, and State is left
        // untouched.
        if (!accepted) return false;
        // This flag records whether commit has returned with the lease. Both catch blocks abort
        // only when it is still false, so a failure inside CommitImportAsync still aborts the
        // lease.
        var leaseCommitted = false;
        try
        {
            var extraction = new PackageImportService(_workbooks, _taxonomy, semanticContext: _semanticContext);
            var imported = await Task.Run(() => extraction.ExtractAsync(
                staged,
                scan,
                scan.RootFolder,
                PackageMode.AutoScanBoq,
                staged.AutomationConfiguration.UserPricingMethod,
                null,
                false,
                token,
                null,
                progress,
                null,
                null,
                mode), token);
            // Prepared collections exist only in pricing mode; otherwise commit receives null.
            var prepared = pricing ? await PrepareImportedCollectionsAsync(staged, token) : null;
            // Both counts must be positive. For example, 3 workbooks with 0 source items counts as
            // no import: commit receives no lease, and the lease is aborted below.
            var sourceItemsImported = imported.Workbooks > 0 && imported.SourceItems > 0;
            progress.Dispose();
            await CommitImportAsync(
                preImportState,
                staged,
                prepared,
                sourceItemsImported ? lease : null,
                token);
            leaseCommitted = sourceItemsImported;
            if (sourceItemsImported)
            {
                // CancellationToken.None keeps a late cancellation from interrupting completion of
                // a lease whose import is already committed.
                await (lease?.CompleteAsync(CancellationToken.None) ?? Task.CompletedTask);
            }
            else if (lease is not null)
            {
                // A completely unreadable archive is not a cached import and
                // must not consume an entitlement slot.
                await lease.AbortAsync(false, CancellationToken.None);
            }
            using (PipelineTiming.Measure("UIProjection"))
            {
                // In non-pricing mode the existing workspace object is kept. It receives only the
                // commercial markers, quantity survey, logs and workflow version, so its breakdown
                // items stay as they were.
                if (pricing)
                {
                    State = staged;
                    PublishBreakdownCollections();
                    RefreshAutomationPresentation();
                    StartImportPresentationSession(false);
                }
                else
                {
                    var workspace = preImportState;
                    workspace.CommercialUsageCommitMarkers =
                        staged.CommercialUsageCommitMarkers;
                    workspace.QuantitySurvey = staged.QuantitySurvey;
                    workspace.Logs = staged.Logs;
                    workspace.ImportWorkflowVersion = staged.ImportWorkflowVersion;
                    // Root folder and project name are copied only when the workspace has none.
                    // The summary is raised only in that case.
                    if (string.IsNullOrWhiteSpace(workspace.RootFolder))
                    {
                        workspace.RootFolder = staged.RootFolder;
                        workspace.OriginalProjectRoot =
                            staged.OriginalProjectRoot;
                        workspace.ProjectName = staged.ProjectName;
                        RaiseSummary();
                    }
                    StartImportPresentationSession(true);
                }
                if (qs)
                    QuantitySurveyChanged?.Invoke(this, EventArgs.Empty);
            }
            var completedSuccessfully = true;
            Status = qs
                ? "Quantity Survey ready for review — use Generate Quantity Survey to export"
                : "Breakdown BOQs imported with source package identity";
            // A partial import overrides both success messages and changes the progress title to
            // mention unread sources.
            if (imported.Partial) Status = "Partial import: accessible BOQs imported; unread archive content is listed in the import log.";
            ReportOperationProgress(imported.Partial ? "Import completed with unread sources" : "Import completed successfully", Status, 100, true);
            return completedSuccessfully;
        }
        catch (OperationCanceledException)
        {
            // Cancellation aborts the lease with true and any other exception aborts with false.
            // In both cases the exception is rethrown.
            if (!leaseCommitted && lease is not null)
                await lease.AbortAsync(true, CancellationToken.None);
            throw;
        }
        catch (Exception)
        {
            if (!leaseCommitted && lease is not null)
                await lease.AbortAsync(false, CancellationToken.None);
            throw;
        }
    }
}
